// One bot for all the tests, joined as the program joins it: Debian's ngircd and the BF3 server
// stand-in on free loopback ports, a working folder with config.cfg and version, Bot.Main on a
// background thread, and a user on IRC in both channels (operator in the admin channel).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BF3Bot.Tests
{
    // Lines seen from a peer; a test marks where its own lines start and waits for them.
    public class LineLog
    {
        /// <summary>
        /// All lines received so far, in order of arrival. Every access takes a lock on this list,
        /// because a reader thread adds lines while a test thread reads them.
        /// </summary>
        private readonly List<string> Lines = new List<string>();
        private readonly bool Raw;
        /// <summary>
        /// Index of the first line that Expect and Since look at. It is moved only by MarkNow, and
        /// all tests that share this log share it too.
        /// </summary>
        private int Mark;

        public LineLog(bool Raw = false)
        {
            this.Raw = Raw;
        }

        public void Add(string Line)
        {
            // Without IRC colour, bold and underline codes, unless kept raw.
            if (!Raw)
                Line = Regex.Replace(Line, "\u0003[0-9]{1,2}(,[0-9]{1,2})?|[\u0002\u000F\u001F\u0003]", "");
            lock (Lines)
                Lines.Add(Line);
        }

        /// <summary>
        /// Lines that are already stored are hidden from Expect and Since from now on. The mark
        /// must be set before the action whose answer is awaited, or a quick answer could fall
        /// before the mark.
        /// </summary>
        public void MarkNow()
        {
            lock (Lines)
                Mark = Lines.Count;
        }

        /// <summary>
        /// Returns at once, without waiting, every line since the mark that holds each of the
        /// parts. Tests call it after a sleep to show that a line did not appear, or that it
        /// appeared only once.
        /// </summary>
        public List<string> Since(params string[] Parts)
        {
            lock (Lines)
                return Lines.Skip(Mark).Where(L => Parts.All(L.Contains)).ToList();
        }

        // Waits for a line since the mark (or since the start) holding all the parts.
        public string Expect(params string[] Parts)
        {
            // Searches only from the mark, so a matching line from an earlier test does not count.
            return Wait(false, Parts);
        }

        /// <summary>
        /// Searches from the very first line, for things that may have happened before any mark was
        /// set, such as start-up traffic.
        /// </summary>
        public string Seen(params string[] Parts)
        {
            return Wait(true, Parts);
        }

        /// <summary>
        /// Polls every 50 ms for up to 20 seconds. A line matches when it holds all the parts as
        /// substrings, in any order. On timeout it fails the test and lists the lines it searched.
        /// </summary>
        private string Wait(bool FromStart, string[] Parts)
        {
            Stopwatch Clock = Stopwatch.StartNew();
            while (Clock.Elapsed.TotalSeconds < 20)
            {
                lock (Lines)
                {
                    string Found = Lines.Skip(FromStart ? 0 : Mark).FirstOrDefault(L => Parts.All(L.Contains));
                    if (Found != null)
                        return Found;
                }
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("No line with '" + string.Join("', '", Parts) + "'. Lines:\n" +
                                               string.Join("\n", Lines.Skip(FromStart ? 0 : Mark)));
        }
    }

    // A user on IRC, speaking plain lines.
    public class IrcTestUser
    {
        /// <summary>
        /// IRC codes are stripped from these lines (the LineLog is not raw).
        /// </summary>
        public readonly LineLog Log = new LineLog();
        private readonly StreamWriter Writer;

        public IrcTestUser(int Port, string Nick)
        {
            // Connects to the local IRC server. One thread reads from the connection and the
            // caller writes to it.
            TcpClient Tcp = new TcpClient("127.0.0.1", Port);
            Writer = new StreamWriter(Tcp.GetStream()) { NewLine = "\r\n", AutoFlush = true };
            StreamReader Reader = new StreamReader(Tcp.GetStream());
            new Thread(() =>
            {
                string Line;
                // The reader runs until the server closes the connection.
                while ((Line = Reader.ReadLine()) != null)
                {
                    // It answers the server's PING with PONG and the same token, so the connection
                    // is not dropped for idleness.
                    if (Line.StartsWith("PING"))
                        Send("PONG" + Line.Substring(4));
                    Log.Add(Line);
                }
            }) { IsBackground = true }.Start();
            // Registers with the server and blocks until the 001 welcome numeric arrives, so every
            // later Send comes from a registered user.
            Send("NICK " + Nick);
            Send("USER user 0 * :" + Nick);
            Log.Seen(" 001 ");
        }

        /// <summary>
        /// Locks the writer because the reader thread also writes PONG replies.
        /// </summary>
        public void Send(string Line)
        {
            lock (Writer)
                Writer.WriteLine(Line);
        }

        /// <summary>
        /// Marks the log first, so a following Log.Expect waits only for replies to this message.
        /// </summary>
        public void Say(string Chan, string Text)
        {
            Log.MarkNow();
            Send("PRIVMSG " + Chan + " :" + Text);
        }
    }

    public class BotFixture : IDisposable
    {
        /// <summary>
        /// Channel names used in the config for the in-process bot and for the tester's JOIN.
        /// </summary>
        public const string Pub = "#pub", Admin = "#admin";
        /// <summary>
        /// The test output folder. It holds Bf3Server.dll, BF3Bot.dll and the config.cfg template.
        /// </summary>
        public static readonly string Bin = AppContext.BaseDirectory;
        public readonly string Dir = Directory.CreateTempSubdirectory("bf3bot").FullName;
        /// <summary>
        /// Three ports, each chosen by FreePort, for IRC, the game server protocol and the HTTP
        /// version check.
        /// </summary>
        public readonly int IrcPort = FreePort(), BfPort = FreePort(), HttpPort = FreePort();
        public readonly LineLog ServerOut = new LineLog(true); // The game gets no IRC codes.
        public readonly IrcTestUser User;
        /// <summary>
        /// Every process started through Start. Dispose kills those still running.
        /// </summary>
        private readonly List<Process> Started = new List<Process>();
        private readonly HttpListener Http = new HttpListener();
        /// <summary>
        /// The current game server process. StartServer replaces it after KillServer.
        /// </summary>
        private Process Server;
        /// <summary>
        /// Counter for AddPlayer names. It is incremented with Interlocked.
        /// </summary>
        private int Players;

        public BotFixture()
        {
            File.WriteAllText(Path.Combine(Dir, "ngircd.conf"),
                "[Global]\nName = irc.test\nInfo = test\nListen = 127.0.0.1\nPorts = " + IrcPort +
                "\nMotdPhrase = test\nPidFile = " + Path.Combine(Dir, "ngircd.pid") +
                "\n[Limits]\nMaxConnectionsIP = 0\n[Options]\nPAM = no\nDNS = no\nIdent = no\n");
            // Uses /usr/sbin/ngircd when that file exists. Otherwise the bare name is looked up on
            // PATH.
            Start(File.Exists("/usr/sbin/ngircd") ? "/usr/sbin/ngircd" : "ngircd", "-n -f " + Path.Combine(Dir, "ngircd.conf"), Dir);
            StartServer();
            // Goes through the same stdin channel as Event. It is written before the bot is
            // started.
            Server.StandardInput.WriteLine("player.onAuthenticated Early");

            Http.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
            Http.Start();
            // ServeVersion answers on HttpPort. The version file written by WriteConfig points the
            // bot there, with version 1.0 against the served 9.9, which gives the update notice
            // that EventTests waits for.
            new Thread(ServeVersion) { IsBackground = true }.Start();

            // MsgDelay 0 and MaxMsgBurst 0 are used for the main bot, RoundOverPlayers 3 matches
            // the "Top 3 players" test, and "!nm" False disables that command for
            // Rules_DisabledAdminOnlyAndUsage. AdminChanPass matches the +k key that the tester
            // sets below.
            WriteConfig(Dir, new Dictionary<string, string> {
                { "AdminChan", Admin }, { "PubChan", Pub }, { "AdminChanPass", "adminkey" }, { "Perform", "/msg tester hello from perform" },
                { "MsgRotInt", "2" }, { "ScoreOutputInt", "3" }, { "RoundOverPlayers", "3" }, { "MaxMsgBurst", "0" },
                { "MsgDelay", "0" }, { "Logging", "True" }, { "!nm", "False" } });
            Directory.CreateDirectory(Path.Combine(Dir, "Logs"));
            // This file is given 52428801 bytes and a long-past write time.
            // Logging_TrafficInLogsAndOldLogsPruned expects it to be gone after start-up, while
            // the three small files written next are expected to stay.
            using (FileStream Old = File.Create(Path.Combine(Dir, "Logs", "old.html")))
                Old.SetLength(52428801);
            File.SetLastWriteTime(Path.Combine(Dir, "Logs", "old.html"), new DateTime(2020, 1, 1));
            foreach (string Day in new[] { "04", "06", "10" })
                File.WriteAllText(Path.Combine(Dir, "Logs", Day + "-12-2026 00;00;00.html"), "newer");

            User = new IrcTestUser(IrcPort, "tester");
            // The tester joins first and so becomes operator of both channels, which the tests
            // need for MODE, KICK and the admin-only commands. The wait is on the 366 end of the
            // names list for Pub, the second channel in the list.
            User.Send("JOIN " + Admin + "," + Pub);
            User.Log.Seen(" 366 ", Pub);
            // The key is set before the bot starts, so the bot can only join the admin channel
            // with AdminChanPass.
            User.Send("MODE " + Admin + " +k adminkey");

            // The bot runs in this process and reads config.cfg and version from the working
            // directory, so the directory must be set before Main. Tests then read Bot.Game,
            // Bot.Sock and Bot.LoggedIn directly.
            Directory.SetCurrentDirectory(Dir);
            new Thread(() => Bot.Main(new string[0])) { IsBackground = true }.Start();
            // Waits for the bot's own JOIN of Pub, then polls Bot.LoggedIn with no timeout.
            User.Log.Seen(":BF3Bot!", "JOIN", Pub);
            while (!Bot.LoggedIn)
                Thread.Sleep(50);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped so that
            // the real owner can bind the port later.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        public Process Start(string File, string Args, string WorkDir)
        {
            // Both stdin and stdout are redirected. Event writes to the game server's stdin, and
            // StartServer reads its stdout.
            ProcessStartInfo Info = new ProcessStartInfo(File, Args) {
                WorkingDirectory = WorkDir, RedirectStandardInput = true, RedirectStandardOutput = true };
            Process P = Process.Start(Info);
            lock (Started)
                Started.Add(P);
            return P;
        }

        public void StartServer()
        {
            // The game server is run with dotnet, and its arguments are the port and the password
            // "secret". StartTests checks that same password in login.plainText.
            Server = Start("dotnet", Path.Combine(Bin, "Bf3Server.dll") + " " + BfPort + " secret", Dir);
            // The reader thread keeps the process it was started for, even after a later
            // StartServer replaces the Server field.
            Process Own = Server;
            new Thread(() =>
            {
                string Line;
                while ((Line = Own.StandardOutput.ReadLine()) != null)
                    ServerOut.Add(Line);
            }) { IsBackground = true }.Start();
            // Blocks until the game server reports it is listening on BfPort.
            ServerOut.Seen("listening on 127.0.0.1:" + BfPort);
        }

        // A second bot of the built program in channels of its own.
        public Process StartChild(string Chan, Dictionary<string, string> Values)
        {
            // The tester creates the child's channels, Chan+"admin" and Chan, and so is operator
            // in them. Waiting for Chan+" :" skips the 366 line of the admin channel: "#child :"
            // is not found in "#childadmin :End of NAMES list".
            User.Send("JOIN " + Chan + "admin," + Chan);
            User.Log.Seen(" 366 ", Chan + " :");
            string ChildDir = Directory.CreateTempSubdirectory("bf3child").FullName;
            // These writes change the caller's dictionary, and so does WriteConfig, which also
            // sets the ports.
            Values["AdminChan"] = Chan + "admin";
            Values["PubChan"] = Chan;
            WriteConfig(ChildDir, Values);
            // Marks the log so that the child's JOIN and first lines are caught by Expect.
            User.Log.MarkNow();
            // The child runs the built bot as its own process, with ChildDir as its working
            // directory.
            return Start("dotnet", Path.Combine(Bin, "BF3Bot.dll"), ChildDir);
        }

        public void KillServer()
        {
            // Waits for the exit, so the process is gone before the test goes on.
            Server.Kill();
            Server.WaitForExit();
        }

        // Has the stand-in send an event to the bot.
        public void Event(string Line)
        {
            // The game server reads this line from stdin and sends the matching event to the bot.
            Server.StandardInput.WriteLine(Line);
        }

        // A new player in game on the team given, with a name of its own.
        public string AddPlayer(string Team)
        {
            // Names look like Pl1x, Pl2x and so on. The closing x keeps one name from being
            // contained in another, so Pl1x is not found inside Pl10x by Contains matching.
            string Name = "Pl" + Interlocked.Increment(ref Players) + "x";
            User.Log.MarkNow();
            // The waits between the two events ensure the bot has handled the join before the team
            // change. When AddPlayer returns, the player is known to the bot on the given team
            // ("1" is shown as US and "2" as RU).
            Event("player.onAuthenticated " + Name);
            User.Log.Expect("#admin :[Join] " + Name + " is joining");
            Event("player.onTeamChange " + Name + " " + Team + " 1");
            User.Log.Expect(Name, "joined team");
            return Name;
        }

        public void WriteConfig(string ToDir, Dictionary<string, string> Values)
        {
            Values["IRCPort"] = IrcPort.ToString();
            Values["ServerPort"] = BfPort.ToString();
            File.WriteAllLines(Path.Combine(ToDir, "config.cfg"), File.ReadAllLines(Path.Combine(Bin, "config.cfg")).Select(Line =>
            {
                string[] Parts = Line.Split('\u0002');
                return Parts.Length == 3 && Values.ContainsKey(Parts[1]) ? Parts[0] + "\u0002" + Parts[1] + "\u0002" + Values[Parts[1]] : Line;
            }));
            // The local version is 1.0, and the url points the update check at ServeVersion.
            File.WriteAllText(Path.Combine(ToDir, "version"), "version=1.0\nurl=http://127.0.0.1:" + HttpPort + "/\n");
        }

        private void ServeVersion()
        {
            try
            {
                while (true)
                {
                    // Blocks for each request. The path /version gets "version=9.9" and any other
                    // path gets an empty body, and the response is closed each time.
                    HttpListenerContext Context = Http.GetContext();
                    byte[] Body = Encoding.ASCII.GetBytes(Context.Request.Url.AbsolutePath == "/version" ? "version=9.9\nurl=x\n" : "");
                    Context.Response.OutputStream.Write(Body, 0, Body.Length);
                    Context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, and the catch then ends ServeVersion.
            // Processes are killed with their whole process tree.
            Http.Close();
            lock (Started)
                foreach (Process P in Started)
                    if (!P.HasExited)
                        P.Kill(true);
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Bot")] gets this one BotFixture instance. The bot,
    /// channels and logs are shared, and the assembly attribute keeps tests from running in
    /// parallel against them.
    /// </summary>
    [CollectionDefinition("Bot")]
    public class BotCollection : ICollectionFixture<BotFixture>
    {
    }
}
