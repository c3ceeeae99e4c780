/*
 * Routes game-server event messages to handlers that update the shared Game state and post
 * formatted lines to IRC. The constructor builds EventFuncs, which maps each event name to its
 * handler, IRC tag and tag type, and then applies the destinations found in the config's Events.
 * ThreadPoolCallback handles one message per pool thread and picks the handler by the message's
 * first word. A BfSocketException clears Active and pulses Bot.RestartObj, and any other exception
 * goes to Bot.Exit. Handlers read arguments by fixed word positions, and in-game "/admin" chat is
 * passed to IRC admins, with replies sent back through admin.say requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BF3Bot
{
    internal class EventWorkerThread : BfThread
    {
        /// <summary>
        /// A pool callback takes one object, so the message and a number for naming the thread
        /// travel together.
        /// </summary>
        public struct ThreadPoolParams {
            public BfMsg Msg;
            public int ThreadId;
            public ThreadPoolParams(BfMsg M, int T) { Msg = M; ThreadId = T; }
        }

        /// <summary>
        /// Keyed by the server's event name, which is the first word of the message.
        /// </summary>
        public Dictionary<string, EventFuncData> EventFuncs = new Dictionary<string, EventFuncData>();
        
        public EventWorkerThread(BfSocket S) : base(S)
        {
            InitCmds();
        }

        private void InitCmds()
        {
            EventFuncs["player.onAuthenticated"] = new EventFuncData(JoinEvent, "Join", IrcOutMsg.ETagType.Join);
            EventFuncs["player.onLeave"] = new EventFuncData(LeaveEvent, "Leave", IrcOutMsg.ETagType.Leave);
            EventFuncs["player.onChat"] = new EventFuncData(ChatEvent, "All", IrcOutMsg.ETagType.All);
            EventFuncs["player.onKill"] = new EventFuncData(KillEvent, "Kill", IrcOutMsg.ETagType.Death);
            EventFuncs["player.onSpawn"] = new EventFuncData(SpawnEvent, "Spawn", IrcOutMsg.ETagType.Spawn);
            EventFuncs["player.onTeamChange"] = new EventFuncData(TeamChangeEvent, "TeamChange", IrcOutMsg.ETagType.TeamChange);
            // Squad changes share the TeamChange tag type.
            EventFuncs["player.onSquadChange"] = new EventFuncData(SquadChangeEvent, "SquadChange", IrcOutMsg.ETagType.TeamChange);
            EventFuncs["server.onLevelLoaded"] = new EventFuncData(LevelLoadedEvent, "LevelLoaded", IrcOutMsg.ETagType.Event);
            EventFuncs["server.onRoundOver"] = new EventFuncData(RoundOverEvent, "RoundOver", IrcOutMsg.ETagType.Event);
            EventFuncs["server.onRoundOverTeamScores"] = new EventFuncData(RoundOverTeamScoresEvent, "RoundOver", IrcOutMsg.ETagType.Event);
            EventFuncs["server.onRoundOverPlayers"] = new EventFuncData(RoundOverPlayersEvent, "RoundOver", IrcOutMsg.ETagType.Event);

            // Changing Dest on the stored object is allowed inside the foreach because the
            // dictionary itself is not changed. Parsing ignores case, so a config value such as
            // "both" matches. Events missing from the config keep the Dest the EventFuncData
            // constructor gave them.
            foreach (var pair in EventFuncs)
                if (Bot.Cfg.Events.ContainsKey(pair.Key))
                    EventFuncs[pair.Key].Dest = (IrcOutMsg.EDestType)
                        Enum.Parse(typeof(IrcOutMsg.EDestType), Bot.Cfg.Events[pair.Key], true);
        }
        /// <summary>
        /// Takes any BF event message and processes it according to config
        /// settings. Each call to this function is run on a thread from the
        /// bots thread pool.
        /// </summary>
        public void ThreadPoolCallback(object In)
        {
            ThreadPoolParams Parameters = (ThreadPoolParams)In;

            System.Threading.Thread.CurrentThread.Name = "EWT " + Parameters.ThreadId;
            Bot.Logger.Log(System.Threading.Thread.CurrentThread.Name + " accepted '" +
                string.Join(" ", Parameters.Msg.Words) + "'.");

            string Event = Parameters.Msg.Words[0];
            // The first word picks the handler, for example "player.onKill" selects KillEvent.
            EventFuncData FuncData = EventFuncs[Event];

            try { FuncData.Handler(Parameters.Msg, FuncData); }
            catch (BfSocketException) {
                // A socket failure stops this worker and wakes whatever waits on Bot.RestartObj,
                // so the connection can be rebuilt.
                Active = false;
                lock (Bot.RestartObj)
                    System.Threading.Monitor.Pulse(Bot.RestartObj);
            }
            catch (Exception e) { Bot.Exit(e); }
            Bot.Logger.Log(System.Threading.Thread.CurrentThread.Name + " finished '" + Parameters.Msg.Words[0] + "'.");
        }
       
        private void JoinEvent(BfMsg Msg, EventFuncData FuncData)
        {
            string Nick = Msg.Words[1];

            // The player is registered here, and the GUID shown below comes from the returned
            // record.
            PlayerInfo Player = Game.AddPlayer(Nick);

            Nick = IrcOutMsg.Bold(Player.Name);
            // With Both, two messages go out: a plain one to the public channel and one with the
            // GUID to the admin channel.
            if (FuncData.Dest == IrcOutMsg.EDestType.Both ||
                FuncData.Dest == IrcOutMsg.EDestType.Pub)
                SendToIrc(IrcOutMsg.EDestType.Pub, FuncData.Tag, FuncData.TagType, Nick + " is joining the game.");

            if (FuncData.Dest == IrcOutMsg.EDestType.Both ||
                FuncData.Dest == IrcOutMsg.EDestType.Admin)
                SendToIrc(IrcOutMsg.EDestType.Admin, FuncData.Tag, FuncData.TagType, 
                    Nick + " is joining the game. GUID = " + Player.Guid);
        }
        
        private void LeaveEvent(BfMsg Msg, EventFuncData FuncData)
        {
            PlayerInfo Player;
            string Nick = Msg.Words[1];
            string GuidStr = "";

            // Words 12 to 17 refresh the player's stats before removal, so the name text built
            // from Player.ToString includes the final values.
            if (Game.GetPlayer(Nick, out Player, true))
            {
                GuidStr = " GUID = " + Player.Guid;
                Player.Update(Nick, Msg.Words[12], Game.GetTeam(Msg.Words[13]), Msg.Words[14],
                    Msg.Words[15], Msg.Words[16], Msg.Words[17]);
                Nick = Player.ToString();
                Game.RemovePlayer(Player);
            }
            else // this situation shouldn't really happen, but it may due to unforeseen causes
                Nick = IrcOutMsg.Bold(Nick);
            
            if (FuncData.Dest == IrcOutMsg.EDestType.Both ||
                FuncData.Dest == IrcOutMsg.EDestType.Pub)
                SendToIrc(IrcOutMsg.EDestType.Pub, FuncData.Tag, FuncData.TagType, Nick + " has left the game.");
            
            if (FuncData.Dest == IrcOutMsg.EDestType.Both ||
                FuncData.Dest == IrcOutMsg.EDestType.Admin)
                SendToIrc(IrcOutMsg.EDestType.Admin, FuncData.Tag, FuncData.TagType,
                    Nick + " has left the game." + GuidStr);
            
            // Admins also get the new team balance, worked out after the player was removed.
            if (FuncData.Dest == IrcOutMsg.EDestType.Both ||
                FuncData.Dest == IrcOutMsg.EDestType.Admin)
                SendToIrc(IrcOutMsg.EDestType.Admin, "TeamBalance", IrcOutMsg.ETagType.TeamBalance,
                    "Team balances are now: " + Game.GetTeamBalances() + ".");
        }

        private void ChatEvent(BfMsg Msg, EventFuncData FuncData)
        {
            // The length check stops empty chat text from being indexed. Text that starts with '/'
            // never reaches HandleChat.
            if (Msg.Words[2].Length > 0 &&
                Msg.Words[2][0] == '/')   // in-game command
                HandleInGameCmd(Msg);
            else
                HandleChat(Msg);
        }
        
        private void KillEvent(BfMsg Msg, EventFuncData FuncData)
        {
            if (Msg.Words[1] == "") // Happens on explosion deaths.
                return;

            PlayerInfo Killer;
            Game.GetPlayer(Msg.Words[1], out Killer, true);

            PlayerInfo Victim;
            Game.GetPlayer(Msg.Words[2], out Victim, true);

            // Compares the records as references. The message text below compares names instead.
            if (Killer != Victim)   // Suicide doesn't count as a kill.
                Killer.GotKill();
            
            Victim.Died();  // even on suicide

            string Weapon = Msg.Words[3];
            // Boolean.Parse accepts "true" or "false" in any case and throws on anything else.
            string Headshot = Boolean.Parse(Msg.Words[4]) ? "(HS)" : "";
            // Joined with "killed", this gives "teamkilled" when both players are on the same
            // team, for example "A teamkilled B with a X (HS)".
            string TeamStrSep = Killer.Team == Victim.Team ? "team" : "";

            if (Killer.Name == Victim.Name)
                SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType,
                    Victim + " committed suicide" + (Weapon == "" ? "" : " with a " + Weapon) + ".");
            else
                SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType,
                    Killer + " " + TeamStrSep + "killed " + Victim + " with a " + Weapon + " " + Headshot);
        }
        
        private void SpawnEvent(BfMsg Msg, EventFuncData FuncData)
        {
            PlayerInfo Player;
            string Nick = Msg.Words[1];

            Game.GetPlayer(Nick, out Player);

            // Every word of the message is passed on, and PlayerInfo picks the spawn fields from
            // them.
            Player.UpdateSpawnInfo(Msg.Words.ToArray());
            SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType, Player + " spawned.");
        }

        private void TeamChangeEvent(BfMsg Msg, EventFuncData FuncData)
        {
            // Set when the player's team index was 0 before this change, so the message reads
            // "joined" rather than "changed to".
            bool Assignment = false;
            
            PlayerInfo Player;
            string Nick = Msg.Words[1];

            if (Game.GetPlayer(Nick, out Player, true))
                if (Player.Team.IndexInt == 0)
                    Assignment = true;

            // Taken before SquadChangeEvent updates the team, so the message starts with the
            // player as they appeared before the move.
            string OldNick = Player.ToString();

            // The team change message carries player, team and squad in words 1 to 3, the same
            // layout SquadChangeEvent reads, so it does the update.
            SquadChangeEvent(Msg, FuncData);

            if (Game.GetPlayer(Nick, out Player, true))
            {
                // A player flagged Transitioned skips one announcement, and the flag is then
                // cleared so the next change is reported.
                if (!Player.Transitioned)
                {
                    SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType,
                        OldNick + (Assignment ? " joined" : " changed to") + " team " + Player.Team + ".");

                    if (FuncData.Dest == IrcOutMsg.EDestType.Both ||
                        FuncData.Dest == IrcOutMsg.EDestType.Admin)
                        SendToIrc(IrcOutMsg.EDestType.Admin, "TeamBalance",
                            IrcOutMsg.ETagType.TeamBalance,
                            "Team balances are now: " + Game.GetTeamBalances() + ".");
                }
                else
                    Player.Transitioned = false;
            }
        }

        private void SquadChangeEvent(BfMsg Msg, EventFuncData FuncData)
        {
            PlayerInfo Player;
            string Nick = Msg.Words[1];
            string TeamId = Msg.Words[2];
            string SquadId = Msg.Words[3];

            // Unknown players are ignored, so no team is looked up for them.
            if (Game.GetPlayer(Nick, out Player, true))
            {
                TeamInfo Team = Game.GetTeam(TeamId);
                Player.UpdateTeamAndSquad(Team, SquadId);
            }
        }

        private void LevelLoadedEvent(BfMsg Msg, EventFuncData FuncData)
        {
            // Runs even when Dest is None, so the game state follows map changes whether or not
            // anything is posted.
            Game.ProcessGameTransition();

            string MapName = MapInfo.GetMapName(Msg.Words[1]);
            string GameMode = GameInfo.GetGameMode(Msg.Words[2]);

            if (FuncData.Dest != IrcOutMsg.EDestType.None)
            {
                // Word 3 counts rounds from zero, and word 4 is the total. For example, "0" and
                // "2" give "round 1 of 2".
                int RoundNum = Convert.ToInt32(Msg.Words[3]) + 1;
                SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType, "Server has finished loading map " +
                    MapName + " (" + GameMode + "), round " + RoundNum + " of " + Msg.Words[4] + ".");
            }
        }

        private void RoundOverEvent(BfMsg Msg, EventFuncData FuncData)
        {
            // Map and mode come from the bot's current game state. Only the winning team comes
            // from the message, in word 1.
            string MapName = Game.Map.Name;
            string GameMode = Game.Map.GameMode;
            
            SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType, "The current round on " +
                MapName + " (" + GameMode + ") has ended. Team " + Game.GetTeam(Msg.Words[1]) +
                " won!");
        }
        
        private void RoundOverTeamScoresEvent(BfMsg Msg, EventFuncData FuncData)
        {
            int NumTeams = Game.Teams.Count;
            string TeamScores = Game.GetTeamScores(Msg, 1);

            SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType, "End of round scores are: " + TeamScores +
                ". Target score: "  + Msg.Words[1 + NumTeams]);
        }

        private void RoundOverPlayersEvent(BfMsg Msg, EventFuncData FuncData)
        {
            int NumPlayers = Bot.Cfg.RoundOverPlayers;

            // A configured count of 0 turns the table off. An empty server also posts nothing.
            if (NumPlayers == 0)
                return;

            if (Game.GetPlayerCount() == 0)
                return;
            
            // This is the per-round scores table. The server has already reset
            // the scores for the new round when this event is fired, so we can't
            // use the player list the server has. We have to create our own
            // from the player info block carried by this event.
            Game.ProcessPlayerInfoBlock(Msg, false);

            List<string> ScoreTable = Game.GetPlayerScoresTable();
            // The heading uses the configured count.
            ScoreTable.Insert(0, "Top " + NumPlayers + " players:");

            SendToIrc(FuncData.Dest, FuncData.Tag, FuncData.TagType, ScoreTable.ToArray());
        }
        
        /// <summary>
        /// Handles in-game chat messages. This function determines the type
        /// (All, Team, Squad, or PM), as well as the text format of the message.
        /// </summary>
        /// <param name="Msg"></param>
        private void HandleChat(BfMsg Msg)
        {
            string Author = Msg.Words[1];
            string Text = Msg.Words[2];
            string ScopeStr = Msg.Words[3];

            // Capitalises the scope to build the config key, so "team" becomes
            // "player.onChatTeam". That key must exist in Cfg.Events, or the lookup throws.
            string ScopeFormatted = Char.ToUpper(ScopeStr[0]) + ScopeStr.Substring(1);
            string Event = "player.onChat" + ScopeFormatted;

            // Determine which irc chan to output to
            IrcOutMsg.EDestType Dest = (IrcOutMsg.EDestType)Enum.Parse(typeof(IrcOutMsg.EDestType),
                Bot.Cfg.Events[Event], true);

            // Returns before any player lookup, so a muted scope costs nothing more.
            if (Dest == IrcOutMsg.EDestType.None)
                return;

            PlayerInfo Player;
            
            // BEFORE Game.GetPlayer() below, because Game.GetPlayer() won't find a player named "Server".
            if (Author == "Server")
            {
                if (Bot.Cfg.NoServMsgs)
                    return;
            }
            else
            {
                Game.GetPlayer(Author, out Player);
                Author = Player.ToString();
            }

            // The scope name must match an ETagType name, ignoring case.
            IrcOutMsg.ETagType TagType = (IrcOutMsg.ETagType)
                Enum.Parse(typeof(IrcOutMsg.ETagType), ScopeStr, true);

            // The IRC tag depends on scope. "player" becomes "PM to <target>", "team" becomes
            // "Team <team name>", and "squad" becomes "Team <team name> Sq <squad id>".
            if (ScopeStr == "player")
                ScopeFormatted = "PM to " + Msg.Words[4];
            else if (ScopeStr == "team")
                ScopeFormatted = ScopeFormatted + " " + Game.GetTeam(Msg.Words[4]).Name;
            else if (ScopeStr == "squad")
                ScopeFormatted = "Team " + Game.GetTeam(Msg.Words[4]).Name + " Sq " + Msg.Words[5];

            SendToIrc(Dest, ScopeFormatted, TagType, Author + ": " + Text);
        }
        
        /// <summary>
        /// Words 5 to 7 and 8 to 10 are the killer's and victim's integer coordinates. The
        /// straight-line distance is truncated to an int, so (0,0,0) and (3,4,0) give 5.
        /// </summary>
        private int GetKillDistance(BfMsg Msg)
        {
            int[] killerPos = new int[]
            {
                Convert.ToInt32(Msg.Words[5]),
                Convert.ToInt32(Msg.Words[6]),
                Convert.ToInt32(Msg.Words[7])
            };

            int[] victimPos = new int[]
            {
                Convert.ToInt32(Msg.Words[8]),
                Convert.ToInt32(Msg.Words[9]),
                Convert.ToInt32(Msg.Words[10])
            };

            return (int)Math.Sqrt(Math.Pow(killerPos[0] - victimPos[0], 2) +
                Math.Pow(killerPos[1] - victimPos[1], 2) +
                Math.Pow(killerPos[2] - victimPos[2], 2));
        }
        
        private void HandleInGameCmd(BfMsg Msg)
        {
            // The command is the first space-separated token, lowercased, so "/ADMIN hi" becomes
            // "/admin".
            string Cmd = Msg.Words[2].Split(' ')[0].ToLower();

            PlayerInfo Player;

            // Commands from players not in the game state are ignored, and so is any command other
            // than "/admin".
            if (Game.GetPlayer(Msg.Words[1], out Player, true))
            {
                try
                {
                    switch (Cmd)
                    {
                        case "/admin":
                            AdminInGameCmd(Player, Msg);
                            break;
                    }
                }
                catch (BotException e)
                {
                    // A BotException's message goes back to the sender's whole team, using the
                    // team's index string.
                    SendMsgToGame("Error: " + e.Message, "team", Player.Team.IndexStr);
                }
            }
        }

        private void AdminInGameCmd(PlayerInfo Sender, BfMsg Msg)
        {
            string Resp;

            // "/admin " is 7 characters, so "/admin" alone, or with only a trailing space, gets
            // the usage hint.
            if (Msg.Words[2].Length <= 7)
                Resp = Sender.Name + ", use '/admin <message>' instead of just '/admin'.";
            else
            {
                // Nicks currently in the admin IRC channel. Each one gets the message as a private
                // message.
                string[] AdminNicks = GetNicks(Bot.Cfg.AdminChan);

                if (AdminNicks.Length > 0)
                {
                    SendToIrc(IrcOutMsg.EMsgType.Privmsg, AdminNicks, "Admin", IrcOutMsg.ETagType.Admin,
                        Sender + ": " + Msg.Words[2].Substring(7));
                    Resp = Sender.Name + ", your message has been sent to the admins.";
                }
                else
                    Resp = Sender.Name + ", there are no admins available.";
            }

            // The outcome goes back only to the sender, as a player-scoped say.
            SendMsgToGame(Resp, "player", Sender.Name);
        }

        private void SendMsgToGame(string Msg, params string[] Dest)
        {
            // IRC formatting is removed before the text goes to the game.
            Msg = IrcOutMsg.Strip(Msg);
            List<string> Words = new List<string>(Dest);
            // Builds the request words in order: "admin.say", the message, then the target words.
            // For example, ("hi", "player", "<name>") sends admin.say hi player <name>.
            Words.Insert(0, Msg);
            Words.Insert(0, "admin.say");
            // SendRequest throws BfRequestException if the server does not answer "OK".
            Sock.SendRequest(Words.ToArray());
        }
    }
}
