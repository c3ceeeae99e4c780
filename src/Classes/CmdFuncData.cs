using IrcDotNet;

namespace BF3Bot
{
    //Class to store data relevant to an IRC command
    class CmdFuncData
    {
        //Delegates are like interfaces but less enterprisey!
        public delegate void CmdFunc(IrcClient.IrcMessage Msg, string[] Arguments, bool BotSpecific, CmdFuncData FuncData);

        public string Tag;
        public string Usage;
        public CmdFunc Handler;
        public bool Disabled;
        public bool AdminOnly;
        public IrcOutMsg.EMsgType MsgType;

        public CmdFuncData(CmdFunc H, IrcOutMsg.EMsgType MT, bool A, string T, string U)
        {
            Handler = H;
            MsgType = MT;
            AdminOnly = A;
            Tag = T;
            Usage = "Usage: " + U;
            Disabled = true;
        }
    }
}
