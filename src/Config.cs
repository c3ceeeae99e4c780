using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BF3Bot.Common;

namespace BF3Bot
{
    internal class Config
    {
        public string[] PerformLines;
        public string ConfigFile;

        /// <summary>
        /// Keys whose value is "True" or "False", plus !help and !sendreq, which the constructor
        /// always adds as enabled.
        /// </summary>
        public Dictionary<string, bool> Funcs;
        /// <summary>
        /// Keys whose value is one of Admin, Both, Pub or None, stored as that text.
        /// </summary>
        public Dictionary<string, string> Events;
        
        /// <summary>
        /// One slot per ETagType name, in enum-name order. A tag with no color line keeps
        /// default(EColor).
        /// </summary>
        public IrcOutMsg.EColor[] Colors;

        // Link config
        public string MsgRotTag; // Any event with this tag is part of msgrot

        public string IrcServer;
        public string CurrentVer;
        public string UpdateURL;
        public string NickName;
        public string RealName;
        public string UserName;
        public string AdminChan;
        public string PubChan;
        public string[] Channels;
        public string AdminChanPass;
        public string PubChanPass;
        public string ServerAddress;
        public string ServerAdminPass;
        public string BotID;

        public int IrcPort;
        public int ServerPort;
        public int MsgRotInt;
        public int ScoreOutputInt;
        public int RoundOverPlayers;
        public int MaxMsgBurst;
        public int MsgDelay;
       
        // Generic settings config
        public bool Logging;
        public bool ColorPlayerNames;
        public bool NoServMsgs;
        public bool UpdateNotifications;

        /// <summary>
        /// Key/value pairs from the version file. "version" and "url" must be present, or the
        /// lookups throw and the constructor's catch takes over.
        /// </summary>
        public Dictionary<string, string> VerFileContents;       
        
        /// <summary>
        /// StartConfigEditor only returns by exiting or by calling itself again, so the lines after
        /// the try run only when ReadConfig succeeded.
        /// </summary>
        public Config(string[] Args)
        {
            List<string> ArgsList = new List<string>(Args);

            try { ReadConfig(ArgsList); }
            catch (Exception)
            {
                StartConfigEditor("Not all config entries are valid.");
            }

            // Public channel first, admin channel second.
            Channels = new string[] { PubChan, AdminChan };
            RealName = "BF3Bot " + CurrentVer;
            UserName = "BF3Bot";

            Funcs.Add("!help", true);
            Funcs.Add("!sendreq", true);
        }

        private void ReadConfig(List<string> Args)
        {
            // Several arguments are joined back with spaces, so ["my", "config.cfg"] becomes the
            // path "my config.cfg". With no arguments the default name is used.
            if (Args.Count() == 1)
                ConfigFile = Args[0];
            else if (Args.Count() > 1)
                ConfigFile = string.Join(" ", Args);
            else
                ConfigFile = "config.cfg";

            // Resolved against the current working directory, not the executable's folder.
            VerFileContents = Misc.ParseVersionFile(Path.Combine(Directory.GetCurrentDirectory(), "version"));
            CurrentVer = VerFileContents["version"];
            UpdateURL = VerFileContents["url"];

            if (!File.Exists(ConfigFile))
            {
                // With no arguments, a missing default file offers the editor. A missing path
                // given explicitly ends the process with exit code 1.
                if (Args.Count() == 0)
                    StartConfigEditor("No valid config file specified or found.");  
                else
                {
                    Console.WriteLine("Config file '" + ConfigFile + "' not found, press any key to exit.");
                    Console.ReadKey();
                    Environment.Exit(1);
                }
            }

            TextReader Reader = new StreamReader(ConfigFile);

            Dictionary<string, string> Dict = new Dictionary<string, string>();
            List<string> ETags = new List<string>(Enum.GetNames(typeof(IrcOutMsg.ETagType)));
            List<string> Colors = new List<string>(Enum.GetNames(typeof(IrcOutMsg.EColor)));

            Funcs = new Dictionary<string, bool>();
            Events = new Dictionary<string, string>();
            this.Colors = new IrcOutMsg.EColor[ETags.Count];

            // The first line has to match the header exactly, or the process exits.
            if (Reader.ReadLine() != "BF3Bot Config File")
            {
                Console.WriteLine("File '" + ConfigFile + "' is not a valid config file, press any key to exit.");
                Console.ReadKey();
                Environment.Exit(1);
            }

            String Line;
            // The second line is the file's version, and it must equal CurrentVer.
            if ((Line = Reader.ReadLine()) != CurrentVer)
                StartConfigEditor("Specified config file is from version " + Line + ", current version is " + CurrentVer + ".");

            while ((Line = Reader.ReadLine()) != null)
            {
                // Fewer than three parts throws IndexOutOfRange, which the constructor turns into
                // the editor prompt.
                string[] LineParts = Line.Split('\u0002');
                string Key = LineParts[1];
                string Val = LineParts[2];

                // The value is tested before the key, so a line whose value is "True" goes to
                // Funcs even if its key contains "Color".
                if (Val == "Admin" || Val == "Both" || Val == "Pub" || Val == "None")
                    Events.Add(Key, Val);
                else if (Val == "True" || Val == "False")
                    Funcs.Add(Key, Convert.ToBoolean(Val));
                else if (Key.Contains("Color"))
                {
                    // A key such as "JoinColor" gives the tag name "Join". The color is stored as
                    // the value name's position in the enum names plus one, and an unknown name
                    // gives 0.
                    int Index = ETags.IndexOf(Key.Replace("Color", ""));
                    this.Colors[Index] = (IrcOutMsg.EColor)(Colors.IndexOf(Val) + 1);
                }

                // Every line is also kept here by key. Dictionary.Add throws on a repeated key.
                Dict.Add(Key, Val);
            }           

            IrcServer = Dict["IRCServer"];
            NickName = Dict["Nick"];
            AdminChan = Dict["AdminChan"].ToLower();
            PubChan = Dict["PubChan"].ToLower();
            AdminChanPass = Dict["AdminChanPass"];
            PubChanPass = Dict["PubChanPass"];
            ServerAddress = Dict["ServerIP"];
            ServerAdminPass = Dict["ServerAdminPass"];
            IrcPort = Convert.ToInt32(Dict["IRCPort"]);
            ServerPort = Convert.ToInt32(Dict["ServerPort"]);
            // An empty value means 0 for this and the next four intervals and counts.
            MsgRotInt = Dict["MsgRotInt"] == "" ? 0 : Convert.ToInt32(Dict["MsgRotInt"]);
            ScoreOutputInt = Dict["ScoreOutputInt"] == "" ? 0 : Convert.ToInt32(Dict["ScoreOutputInt"]);
            RoundOverPlayers = Dict["RoundOverPlayers"] == "" ? 0 : Convert.ToInt32(Dict["RoundOverPlayers"]);
            MaxMsgBurst = Dict["MaxMsgBurst"] == "" ? 0 : Convert.ToInt32(Dict["MaxMsgBurst"]);
            MsgDelay = Dict["MsgDelay"] == "" ? 0 : Convert.ToInt32(Dict["MsgDelay"]);
            // A BotID of "0" is stored as an empty string.
            BotID = Dict["BotID"] == "0" ? "" : Dict["BotID"];
            MsgRotTag = Dict["MsgRotTag"];
            PerformLines = Dict["Perform"].Split('\u0003');

            // These four switches must be present as True/False lines, or the lookup throws.
            Logging = Funcs["Logging"];
            ColorPlayerNames = Funcs["Color names by team"];
            NoServMsgs = Funcs["No server messages"];
            UpdateNotifications = Funcs["Update notifications"];

            Reader.Close();
        }

        /// <summary>
        /// Reads one key. Y starts ConfigEditor.exe with the config path and exits with code 1, N
        /// exits with code 1, and any other key asks again by recursion.
        /// </summary>
        public void StartConfigEditor(string Msg)
        {
            Console.WriteLine(Msg + "\nPress Y to start config editor or press N to quit.");
            // ConsoleKey.Y turns into "Y" and then "y", so both cases of the letter match.
            string keypress = Console.ReadKey().Key.ToString().ToLower();

            if (keypress == "y")
            {
                System.Diagnostics.Process.Start("ConfigEditor.exe", new[] { ConfigFile });
                Environment.Exit(1);
            }
            else if (keypress == "n")
                Environment.Exit(1);
            else
                StartConfigEditor(Msg);
        }

    } // Config
}
