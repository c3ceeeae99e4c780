using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using IrcDotNet;

namespace BF3Bot
{
    class IrcThread
    {
        #region "Members"

        //Choose what channels to join
        List<Tuple<string, string>> Channels;
        IrcUserRegistrationInfo RegInfo;

        public bool Active;
        bool Connected;
        int CloneCounter;

        #endregion

        #region "Constructor"

        public IrcThread()
        {
            Active = true;
            CloneCounter = 0;

            //Generate channels lists
            Channels = new List<Tuple<string, string>>();

            //Set up reg info and other misc. shit
            RegInfo = new IrcUserRegistrationInfo();
            RegInfo.NickName = Bot.Cfg.NickName + Bot.Cfg.BotID;
            RegInfo.RealName = Bot.Cfg.RealName;
            RegInfo.UserName = Bot.Cfg.UserName;

            Channels.Add(Tuple.Create(Bot.Cfg.AdminChan, Bot.Cfg.AdminChanPass == "" ? "dummypass" : Bot.Cfg.AdminChanPass));
            Channels.Add(Tuple.Create(Bot.Cfg.PubChan, Bot.Cfg.PubChanPass == "" ? "dummypass" : Bot.Cfg.PubChanPass));

            //Connect to the server
            if (Bot.Cfg.MaxMsgBurst != 0 && Bot.Cfg.MsgDelay != 0)
                Bot.Irc.FloodPreventer = new IrcStandardFloodPreventer(Bot.Cfg.MaxMsgBurst, Bot.Cfg.MsgDelay * 1000);

            Bot.Irc.ProtocolError += ProtocolError;
            Bot.Irc.ConnectFailed += ConnectFailed;
            Bot.Irc.Disconnected += Reconnect;
            Bot.Irc.RawMessageReceived += RecvIrcMsg;
            Bot.Irc.NetworkInformationReceived += SignalConnect;
            Bot.Irc.Connect(Bot.Cfg.IrcServer, Bot.Cfg.IrcPort, RegInfo);
        }

        #endregion

        #region "Methods"

        //Main loop for polling messages from outputstream and sending them to irc
        public void IrcLoop()
        {
            lock (this)
                //Block until we connect
                while (Active && !Connected)
                    Monitor.Wait(this);

            if (Active)
                PerformAndJoinChans();

            //Event listener and loop for outputting events
            while (Active)
            {
                //Grab oldest item from front, can block if there are no items.
                IrcOutMsg IrcMessage = Bot.MsgsToIrc.Take();

                //If we have a message to send
                if (IrcMessage != null)
                {
                    //If we closed the connection externally from GUI, just kill this thread
                    //Don't wait for WT thread to signal when we close connection externally
                    if (!Bot.Irc.IsConnected)
                        break;

                    //Send it to the proper place, all the messages to output will have already been formated into IrcOutMsg class. This just outputs to proper place.
                    foreach (string Msg in IrcMessage.Msgs)
                        if (Msg != "")
                        {
                            if (IrcMessage.MsgType == IrcOutMsg.EMsgType.Privmsg)
                                Bot.Irc.LocalUser.SendMessage(IrcMessage.GetDest(), Msg);
                            else if (IrcMessage.MsgType == IrcOutMsg.EMsgType.Notice)
                                Bot.Irc.LocalUser.SendNotice(IrcMessage.GetDest(), Msg);
                        }
                }
                else
                    break;
            }
        }

        //Handle protocol warnings
        public void ProtocolError(object Sender, IrcProtocolErrorEventArgs E)
        {
            Console.WriteLine("IRC protocol warning " + E.Code + ": " + E.Message);

            //Handle nickname in use error
            if (E.Code == 433)
                Bot.Irc.LocalUser.SetNickName("C" + ++CloneCounter + RegInfo.NickName);
        }

        //Handle connect failed event
        public void ConnectFailed(object Sender, IrcErrorEventArgs E)
        {
            Console.WriteLine("Failed to connect to IRC server '" + Bot.Cfg.IrcServer + "' at port " + Bot.Cfg.IrcPort + ". Trying again in 60 seconds");

            //Wait 60 seconds then restart the bot
            Thread.Sleep(60000);

            Active = false;
            // Notify outptut thread that we are closed.
            lock (this)
                Monitor.Pulse(this);

            //Notify BF thread that we want to shutdown and shutdown
            lock (Bot.RestartObj)
                Monitor.Pulse(Bot.RestartObj);
        }

        //Reconnect bot to irc
        public void Reconnect(object Sender, EventArgs E)
        {
            Console.WriteLine("Disconnected from IRC server, attempting to reconnect.");

            Active = false;
            //Notify BF thread that we want to shutdown and shutdown
            lock (Bot.RestartObj)
                Monitor.Pulse(Bot.RestartObj);
        }

        // Whenver admins kick bot, they can let them back in
        public void RejoinChan(object Sender, EventArgs E)
        {
            IrcChannelEventArgs T = (IrcChannelEventArgs)E;

            //Rejoin the right channel
            for (int i = 0; i < Channels.Count; i++)
                if (string.Compare(Channels[i].Item1, T.Channel.Name, true) == 0)
                {
                    Bot.Irc.Channels.Join(Channels[i]);
                    return;
                }
        }

        //Perform on connect and join relevant channels
        public void PerformAndJoinChans()
        {
            foreach (string NextLine in Bot.Cfg.PerformLines)
            {
                //Convert /msg nick message to /privmsg nick :message
                //That way the split at spaces works. Then convert it back.
                string fixedNextLine = NextLine;
                List<string> NextLineWords = new List<string>(NextLine.Split(' '));
                if (NextLineWords.Count() > 2 && NextLineWords[0].ToLower() == "/msg")
                {
                    NextLineWords[0] = "/privmsg";
                    NextLineWords[2] = ":" + NextLineWords[2];
                    fixedNextLine = string.Join(" ", NextLineWords);
                }
                else if (NextLineWords[0].ToLower() == "/quote")
                {
                    NextLineWords.RemoveAt(0);
                    fixedNextLine = string.Join(" ", NextLineWords);
                }
                //Trim off the /'s on all messages to be safe
                Bot.Irc.SendRawMessage(fixedNextLine.TrimStart('/'));
            }

            //Make list of all channels we need to join and join them
            Bot.Irc.Channels.Join(Channels);

            //Enable whenever we join a channel to know if kicked by admins
            Bot.Irc.LocalUser.LeftChannel += RejoinChan;
        }

        //Allow waiting for connection to be established
        public void SignalConnect(object Sender, EventArgs E)
        {
            Connected = true;
            lock (this)
                Monitor.Pulse(this);
        }

        //Log all events
        public void RecvIrcMsg(object Sender, EventArgs E)
        {
            IrcDotNet.IrcClient.IrcMessage msg = ((IrcRawMessageEventArgs)E).Message;

            string Dest = msg.Parameters[0].ToLower();
            
            //Log all incoming traffic
            Bot.Logger.LogIrcMsg(msg);

            //Recieved PM
            if (msg.Command == "PRIVMSG" && Bot.Cfg.Channels.Contains(Dest))
            {
                string Command = msg.Parameters[1];

                string BotId = Bot.Cfg.BotID;
                bool HasBotId = BotId != "";

                //If it is a message that was prefixed with !help or @botid !* then we need to handle this message
                if (Command == "!help" ||
                    (HasBotId ? Command.IndexOf("@" + BotId + " !") == 0 : Command.IndexOf('!') == 0))
                    Bot.MsgsFromIrc.Add(msg);
            }
        }

        #endregion
    }
}
