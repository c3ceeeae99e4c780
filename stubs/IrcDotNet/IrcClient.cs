// Replaces the IrcDotNet package, which this machine can't get: a small IRC client written
// from BF3Bot's calls alone, with only the members it uses, speaking RFC 1459/2812 lines over TCP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IrcDotNet.Common.Collections;

namespace IrcDotNet
{
    public class IrcClient
    {
        public struct IrcMessage
        {
            public IrcMessageSource Source;
            public string Prefix;
            public string Command;
            public IList<string> Parameters;

            internal static IrcMessage Parse(string Line)
            {
                IrcMessage Msg = new IrcMessage();
                if (Line.StartsWith(":"))
                {
                    int End = Line.IndexOf(' ');
                    Msg.Prefix = End < 0 ? Line.Substring(1) : Line.Substring(1, End - 1);
                    Msg.Source = new IrcMessageSource(Msg.Prefix.Split('!', '@')[0]);
                    Line = End < 0 ? "" : Line.Substring(End + 1);
                }
                string Trailing = null;
                int TrailStart = Line.IndexOf(" :");
                if (TrailStart >= 0)
                {
                    Trailing = Line.Substring(TrailStart + 2);
                    Line = Line.Substring(0, TrailStart);
                }
                List<string> Words = Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (Trailing != null)
                    Words.Add(Trailing);
                Msg.Command = Words.Count > 0 ? Words[0].ToUpperInvariant() : "";
                string[] Params = new string[15];
                for (int i = 1; i < Words.Count && i <= Params.Length; i++)
                    Params[i - 1] = Words[i];
                Msg.Parameters = Params;
                return Msg;
            }
        }

        private readonly object WriteLock = new object();
        private TextWriter Writer;
        private readonly Dictionary<string, IrcUser> UserList = new Dictionary<string, IrcUser>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<IrcChannel> ChannelList = new List<IrcChannel>();

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<EventArgs> NetworkInformationReceived;
        public event EventHandler<IrcErrorEventArgs> ConnectFailed;
        public event EventHandler<IrcProtocolErrorEventArgs> ProtocolError;
        public event EventHandler<IrcRawMessageEventArgs> RawMessageReceived;

        public bool IsConnected { get; private set; }
        public IrcLocalUser LocalUser { get; private set; }
        public IrcChannelCollection Channels { get; private set; }
        public IrcStandardFloodPreventer FloodPreventer { get; set; }

        public IEnumerable<IrcUser> Users
        {
            get
            {
                lock (this)
                    return UserList.Values.ToList();
            }
        }

        public IrcClient()
        {
            LocalUser = new IrcLocalUser(this);
            Channels = new IrcChannelCollection(this);
        }

        // Connects in the background and returns at once.
        public void Connect(string Host, int Port, IrcUserRegistrationInfo RegInfo)
        {
            LocalUser.NickName = RegInfo.NickName;
            new Thread(() => Run(Host, Port, RegInfo)) { IsBackground = true }.Start();
        }

        public void Quit(string Comment)
        {
            SendRawMessage("QUIT :" + Comment);
        }

        public void SendRawMessage(string Line)
        {
            lock (WriteLock)
            {
                if (!IsConnected)
                    return;
                if (FloodPreventer != null)
                    FloodPreventer.Wait();
                lock (Writer)
                    Writer.WriteLine(Line);
            }
        }

        private void Run(string Host, int Port, IrcUserRegistrationInfo RegInfo)
        {
            TcpClient Tcp = new TcpClient();
            try { Tcp.Connect(Host, Port); }
            catch (Exception)
            {
                if (ConnectFailed != null)
                    ConnectFailed(this, new IrcErrorEventArgs());
                return;
            }
            NetworkStream Stream = Tcp.GetStream();
            Writer = new StreamWriter(Stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            TextReader Reader = new StreamReader(Stream, Encoding.UTF8);
            IsConnected = true;
            if (Connected != null)
                Connected(this, EventArgs.Empty);
            SendRawMessage("NICK " + RegInfo.NickName);
            SendRawMessage("USER " + RegInfo.UserName + " 0 * :" + RegInfo.RealName);
            try
            {
                string Line;
                while ((Line = Reader.ReadLine()) != null)
                    if (Line != "")
                        Receive(IrcMessage.Parse(Line));
            }
            catch (IOException) { }
            IsConnected = false;
            Tcp.Close();
            if (Disconnected != null)
                Disconnected(this, EventArgs.Empty);
        }

        private void Receive(IrcMessage Msg)
        {
            IList<string> P = Msg.Parameters;
            string Nick = Msg.Source == null ? null : Msg.Source.Name;

            if (Msg.Command == "PING")
                lock (Writer)
                    Writer.WriteLine("PONG :" + P[0]); // Not held back by the flood preventer.

            lock (this)
            {
                switch (Msg.Command)
                {
                    case "001":
                        LocalUser.NickName = P[0];
                        break;
                    case "353":
                        foreach (string Name in P[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string Bare = Name.TrimStart('~', '&', '@', '%', '+');
                            IrcChannelUser ChanUser = FindChannel(P[2]).AddUser(GetUser(Bare));
                            foreach (char Prefix in Name.Substring(0, Name.Length - Bare.Length))
                                ChanUser.ModeSet.Add("qaohv"["~&@%+".IndexOf(Prefix)]);
                        }
                        break;
                    case "JOIN":
                        if (Nick == LocalUser.NickName && FindChannel(P[0]) == null)
                            ChannelList.Add(new IrcChannel(P[0]));
                        FindChannel(P[0]).AddUser(GetUser(Nick));
                        break;
                    case "PART":
                        Leave(P[0], Nick);
                        break;
                    case "KICK":
                        Leave(P[0], P[1]);
                        break;
                    case "QUIT":
                        foreach (IrcChannel Chan in ChannelList)
                            Chan.RemoveUser(Nick);
                        UserList.Remove(Nick);
                        break;
                    case "NICK":
                        IrcUser User = GetUser(Nick);
                        UserList.Remove(Nick);
                        User.NickName = P[0];
                        UserList[P[0]] = User;
                        break;
                    case "MODE":
                        IrcChannel Channel = FindChannel(P[0]);
                        if (Channel != null && P[1] != null)
                            ApplyModes(Channel, P);
                        break;
                }
            }

            if (RawMessageReceived != null)
                RawMessageReceived(this, new IrcRawMessageEventArgs(Msg));

            int Code;
            if (Msg.Command == "005" && NetworkInformationReceived != null)
                NetworkInformationReceived(this, EventArgs.Empty);
            else if (int.TryParse(Msg.Command, out Code) && Code >= 400 && Code < 600 && ProtocolError != null)
                ProtocolError(this, new IrcProtocolErrorEventArgs(Code, P.Last(Word => Word != null)));
        }

        // Channel modes q a o h v give or take a user's mode, the others are skipped with their argument.
        private void ApplyModes(IrcChannel Channel, IList<string> P)
        {
            bool Add = true;
            int Arg = 2;
            foreach (char Mode in P[1])
            {
                if (Mode == '+' || Mode == '-')
                    Add = Mode == '+';
                else if ("qaohv".IndexOf(Mode) >= 0 && P[Arg] != null)
                {
                    IrcChannelUser ChanUser = Channel.FindUser(P[Arg++]);
                    if (ChanUser != null && Add)
                        ChanUser.ModeSet.Add(Mode);
                    else if (ChanUser != null)
                        ChanUser.ModeSet.Remove(Mode);
                }
                else if ("beIk".IndexOf(Mode) >= 0 || (Mode == 'l' && Add))
                    Arg++;
            }
        }

        private void Leave(string ChanName, string Nick)
        {
            IrcChannel Chan = FindChannel(ChanName);
            if (Chan == null)
                return;
            if (Nick != LocalUser.NickName)
            {
                Chan.RemoveUser(Nick);
                return;
            }
            ChannelList.Remove(Chan);
            LocalUser.RaiseLeftChannel(Chan);
        }

        private IrcChannel FindChannel(string Name)
        {
            return ChannelList.FirstOrDefault(Chan => string.Equals(Chan.Name, Name, StringComparison.OrdinalIgnoreCase));
        }

        private IrcUser GetUser(string Nick)
        {
            IrcUser User;
            if (!UserList.TryGetValue(Nick, out User))
                UserList[Nick] = User = new IrcUser(Nick);
            return User;
        }
    }

    public class IrcMessageSource
    {
        public string Name { get; private set; }

        public IrcMessageSource(string Name)
        {
            this.Name = Name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class IrcUser
    {
        public string NickName { get; internal set; }

        internal IrcUser(string NickName)
        {
            this.NickName = NickName;
        }
    }

    public class IrcLocalUser : IrcUser
    {
        private readonly IrcClient Client;

        public event EventHandler<IrcChannelEventArgs> LeftChannel;

        internal IrcLocalUser(IrcClient Client) : base(null)
        {
            this.Client = Client;
        }

        public void SendMessage(IEnumerable<string> Targets, string Text)
        {
            Client.SendRawMessage("PRIVMSG " + string.Join(",", Targets) + " :" + Text);
        }

        public void SendNotice(IEnumerable<string> Targets, string Text)
        {
            Client.SendRawMessage("NOTICE " + string.Join(",", Targets) + " :" + Text);
        }

        public void SetNickName(string NickName)
        {
            Client.SendRawMessage("NICK " + NickName);
        }

        internal void RaiseLeftChannel(IrcChannel Channel)
        {
            if (LeftChannel != null)
                LeftChannel(this, new IrcChannelEventArgs(Channel));
        }
    }

    public class IrcChannelCollection : IEnumerable<IrcChannel>
    {
        private readonly IrcClient Client;

        internal IrcChannelCollection(IrcClient Client)
        {
            this.Client = Client;
        }

        public void Join(Tuple<string, string> NameAndKey)
        {
            Join(new[] { NameAndKey });
        }

        public void Join(IEnumerable<Tuple<string, string>> NamesAndKeys)
        {
            Client.SendRawMessage("JOIN " + string.Join(",", NamesAndKeys.Select(C => C.Item1)) + " " +
                                  string.Join(",", NamesAndKeys.Select(C => C.Item2)));
        }

        public IEnumerator<IrcChannel> GetEnumerator()
        {
            lock (Client)
                return Client.ChannelList.ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class IrcChannel
    {
        private readonly List<IrcChannelUser> UserList = new List<IrcChannelUser>();

        public string Name { get; private set; }

        public IEnumerable<IrcChannelUser> Users
        {
            get
            {
                lock (UserList)
                    return UserList.ToList();
            }
        }

        internal IrcChannel(string Name)
        {
            this.Name = Name;
        }

        public IrcChannelUser GetChannelUser(IrcUser User)
        {
            lock (UserList)
                return UserList.FirstOrDefault(ChanUser => ChanUser.User == User);
        }

        internal IrcChannelUser FindUser(string Nick)
        {
            lock (UserList)
                return UserList.FirstOrDefault(ChanUser => string.Equals(ChanUser.User.NickName, Nick, StringComparison.OrdinalIgnoreCase));
        }

        internal IrcChannelUser AddUser(IrcUser User)
        {
            lock (UserList)
            {
                IrcChannelUser ChanUser = GetChannelUser(User);
                if (ChanUser == null)
                    UserList.Add(ChanUser = new IrcChannelUser(User));
                return ChanUser;
            }
        }

        internal void RemoveUser(string Nick)
        {
            lock (UserList)
                UserList.Remove(FindUser(Nick));
        }
    }

    public class IrcChannelUser
    {
        internal readonly HashSet<char> ModeSet = new HashSet<char>();

        public IrcUser User { get; private set; }
        public ReadOnlySet<char> Modes { get { return new ReadOnlySet<char>(ModeSet); } }

        internal IrcChannelUser(IrcUser User)
        {
            this.User = User;
        }
    }

    public class IrcUserRegistrationInfo
    {
        public string NickName { get; set; }
        public string UserName { get; set; }
        public string RealName { get; set; }
    }

    // A burst of MaxMessageBurst lines goes out at once, then one line each CounterPeriod (ms).
    public class IrcStandardFloodPreventer
    {
        private readonly int MaxMessageBurst;
        private readonly long CounterPeriod;
        private readonly Stopwatch Clock = Stopwatch.StartNew();
        private long Counter, LastDecrement;

        public IrcStandardFloodPreventer(int MaxMessageBurst, long CounterPeriod)
        {
            this.MaxMessageBurst = MaxMessageBurst;
            this.CounterPeriod = CounterPeriod;
        }

        internal void Wait()
        {
            long Now = Clock.ElapsedMilliseconds;
            if (Counter == 0)
                LastDecrement = Now;
            long Passed = Math.Min(Counter, (Now - LastDecrement) / CounterPeriod);
            Counter -= Passed;
            LastDecrement += Passed * CounterPeriod;
            if (Counter >= MaxMessageBurst)
            {
                Thread.Sleep((int)(LastDecrement + CounterPeriod - Now));
                Counter--;
                LastDecrement += CounterPeriod;
            }
            Counter++;
        }
    }

    /// <summary>
    /// Carries nothing in this stub, whereas the library's IrcErrorEventArgs holds the exception in
    /// its Error property, so ConnectFailed handlers learn no cause.
    /// </summary>
    public class IrcErrorEventArgs : EventArgs
    {
    }

    public class IrcProtocolErrorEventArgs : EventArgs
    {
        public int Code { get; private set; }
        public string Message { get; private set; }

        public IrcProtocolErrorEventArgs(int Code, string Message)
        {
            this.Code = Code;
            this.Message = Message;
        }
    }

    public class IrcRawMessageEventArgs : EventArgs
    {
        public IrcClient.IrcMessage Message { get; private set; }

        public IrcRawMessageEventArgs(IrcClient.IrcMessage Message)
        {
            this.Message = Message;
        }
    }

    public class IrcChannelEventArgs : EventArgs
    {
        public IrcChannel Channel { get; private set; }

        public IrcChannelEventArgs(IrcChannel Channel)
        {
            this.Channel = Channel;
        }
    }
}

namespace IrcDotNet.Common.Collections
{
    /// <summary>
    /// Offers only Count and Contains, whereas the library's ReadOnlySet&lt;T&gt; is a full
    /// read-only set that can also be enumerated.
    /// </summary>
    public class ReadOnlySet<T>
    {
        private readonly ISet<T> Set;

        public ReadOnlySet(ISet<T> Set)
        {
            this.Set = Set;
        }

        public int Count { get { return Set.Count; } }

        public bool Contains(T Item)
        {
            return Set.Contains(Item);
        }
    }
}
