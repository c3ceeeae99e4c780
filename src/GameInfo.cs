/*
 * Holds the live game state (current map, teams and players), shared between threads by locking on
 * the instance. ProcessGameTransition rebuilds everything from a serverInfo reply and a full
 * admin.listPlayers reply. ProcessPlayerInfoBlock parses the player records of such replies into
 * PlayerInfo objects. Lookups, counts and the formatted score, balance and table text all read the
 * same dictionaries under the lock. Server queries go through Bot.Sock, so the socket must be set
 * before they are called.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace BF3Bot {
    class GameInfo {
        /// <summary>
        /// Maps server game mode ids to display names; GetGameMode throws KeyNotFoundException for
        /// any id not listed.
        /// </summary>
        static Dictionary<string, string> GameModes = new Dictionary<string, string>() {
            { "ConquestLarge0"     , "Conquest Large"    },
            { "ConquestSmall0"     , "Conquest"          },
            { "ConquestSmall1"     , "Conquest"          },
            { "RushLarge0"         , "Rush"              },
            { "SquadRush0"         , "Squad Rush"        },
            { "SquadDeathMatch0"   , "Squad Deathmatch"  },
            { "TeamDeathMatch0"    , "Team Deathmatch"   },
        };

        string TeamString;
        MapInfo MapVal;

        public MapInfo Map {
            get {
                lock (this)
                    return MapVal;
            }
            
            set {
                lock (this)
                    MapVal = value;
            }
        }

        /// <summary>
        /// Teams is keyed by team index as a string, with "0" for the neutral team; Players is
        /// keyed by player name.
        /// </summary>
        public Dictionary<string, TeamInfo>   Teams   = new Dictionary<string, TeamInfo>();
        public Dictionary<string, PlayerInfo> Players = new Dictionary<string, PlayerInfo>();

        public GameInfo() {
        }

        public static string GetGameMode(string GameMode) {
            return GameModes[GameMode];
        }

        public TeamInfo GetTeam(string TeamId) {
            lock (this)
                return Teams[TeamId];
        }

        /// <summary>
        /// A team with index n takes its score from Rsp.Words[TeamOffset + n]. With the default
        /// offset 8, team 1 reads word 9 and team 2 reads word 10. Each value is parsed with the
        /// invariant culture and rounded, so "245.6" becomes 246. Any exception, such as too few
        /// words, returns "No scores available." instead.
        /// </summary>
        public string GetTeamScores(BfMsg Rsp, int TeamOffset = 8) {
            string S = "";

            try {
                lock (this) {
                    foreach (TeamInfo Team in Teams.Values)
                        if (Team.IndexInt != 0) // Don't count neutral players when calculating scores
                            S += Team.ToString() + "(" + Math.Round(Convert.ToDouble(Rsp.Words[TeamOffset + Team.IndexInt], System.Globalization.CultureInfo.InvariantCulture)).ToString() + ") ";
                }
                S = S.Trim(' ');
            }
            catch {
                S = "No scores available.";
            }
            return S;
        }

        public bool GetPlayer(string Name, out PlayerInfo Player, bool InGame = false) {
            lock (this) {
                if (Players.ContainsKey(Name)) {
                    Player = Players[Name];

                    // When InGame is requested, a known player who is no longer in game counts as
                    // not found, and Player is reset to null below.
                    if (!InGame || (InGame && Player.InGame))
                        return true;
                }
            }
            
            Player = null;

            return false;
        }

        /// <summary>
        /// Registers the player, then asks the server for just this player so the entry can be
        /// updated in place. If the player is still not in game afterward, they are placed on the
        /// neutral team with zero stats. The lock is re-entered by the nested calls on the same
        /// thread, which Monitor allows.
        /// </summary>
        public PlayerInfo AddPlayer(string Name) {
            lock (this) {
                PlayerInfo Player = new PlayerInfo(Name);

                Players[Name] = Player;

                UpdatePlayerList("player", Player.Name);

                if (!Player.InGame)
                    Player.Update(Name, "", GetTeam("0"), "0", "0", "0", "0");

                return Player;
            }
        }

        public PlayerInfo AddPlayer(string Name, string Guid, string Team, string Squad, string Kills, string Deaths, string Score) {
            lock (this) {
                PlayerInfo Player = new PlayerInfo(Name);

                // Replaces any existing entry with the same name.
                Players[Name] = Player;

                Player.Update(Name, Guid, GetTeam(Team), Squad, Kills, Deaths, Score);

                return Player;
            }
        }

        /// <summary>
        /// Players are never taken out of the dictionary; they are marked out of game and moved to
        /// team "0", squad "0".
        /// </summary>
        public void RemovePlayer(PlayerInfo P) {
            lock (this) {
                P.InGame = false;
                P.UpdateTeamAndSquad(GetTeam("0"), "0");
            }
        }

        /// <summary>
        /// Joins each non-neutral team's text with its player count in parentheses, separated by
        /// spaces.
        /// </summary>
        public string GetTeamBalances() {
            string S = "";

            lock (this)
                foreach (TeamInfo Team in Teams.Values)
                    if (Team.IndexInt != 0) // Don't count neutral players when calculating team balances
                        S += Team + "(" + Team.PlayerCount + ") ";

            return S.TrimEnd(' ');
        }

        public int GetPlayerCount() {
            int i = 0;

            lock (this)
                foreach (TeamInfo Team in Teams.Values)
                    if (Team.IndexInt != 0) // Don't count neutral players
                        i += Team.PlayerCount;

            return i;
        }

        /// <summary>
        /// An exact name that is in game wins at once. Otherwise the search is a case-insensitive
        /// substring match on clan tag plus name over players in game, and exactly one may match.
        /// For example, a part matching two players throws BotException, as does a part matching
        /// none. The error text shows the lowercased part.
        /// </summary>
        public PlayerInfo FindPlayer(string NamePart) {
            PlayerInfo Match = null;

            lock (this) {
                if (Players.ContainsKey(NamePart) && Players[NamePart].InGame)
                    return Players[NamePart];

                NamePart = NamePart.ToLower();

                foreach (PlayerInfo P in Players.Values) {
                    if ((P.ClanTag + P.Name).ToLower().IndexOf(NamePart) != -1 && P.InGame) {
                        if (Match == null)
                            Match = P;
                        else
                            throw new BotException("More than one player found with name '" + NamePart + "'.");
                    }
                }

                if (Match == null)
                    throw new BotException("No players found with name '" + NamePart + "'.");

                return Match;
            }
        }

        /// <summary>
        /// Builds a text table: a header row, then the top RoundOverPlayers players by score,
        /// excluding the neutral team. Every column is padded to its longest cell plus one space.
        /// K/D is "Inf" when deaths are zero; otherwise it is kills divided by deaths to two
        /// places, so 7 kills and 3 deaths give 2.33.
        /// </summary>
        public List<string> GetPlayerScoresTable() {
            List<string> Columns = new List<string>() { "Team", "Name", "Score", "Kills", "Deaths", "K/D" };
            List<List<string>> SortedPls = new List<List<string>>() { Columns };
            List<string> Output = new List<string>();

            List<int> MaxLengths = new List<int>();
            int NumPlayers = Bot.Cfg.RoundOverPlayers;

            lock (this) {
                List<PlayerInfo> Pls = Players.Values.ToList();

                Pls.RemoveAll(Item => Item.Team.IndexInt == 0);
                Pls.Sort((A, B) => B.Score.CompareTo(A.Score));

                // For example, with NumPlayers 5 and 8 players, this removes the 3 entries
                // starting at index 5.
                if (Pls.Count() > NumPlayers)
                    Pls.RemoveRange(NumPlayers, Pls.Count() - NumPlayers);

                foreach (string Col in Columns)
                    MaxLengths.Add(Col.Count());

                foreach (PlayerInfo Pl in Pls) {
                    string KDR = (Pl.Deaths == 0 ? "Inf" : Math.Round(Pl.Kills / (double)Pl.Deaths, 2).ToString());

                    SortedPls.Add(new List<string> { Pl.Team.Name, Pl.Name, Pl.Score.ToString(), Pl.Kills.ToString(), Pl.Deaths.ToString(), KDR });

                    for (int i = 0; i < Columns.Count(); i++) {
                        string Cur = SortedPls.Last()[i];
                        if (MaxLengths[i] < Cur.Count())
                            MaxLengths[i] = Cur.Count();
                    }
                }
            }

            foreach (List<string> Pl in SortedPls) {
                string Span = "";

                for (int i = 0; i < Columns.Count(); i++)
                    Span += Pl[i].PadRight(MaxLengths[i] + 1);
                
                Output.Add(Span);
            }

            return Output;
        }

        /// <summary>
        /// Word 4 of the serverInfo reply is the game mode id and word 5 the map level name, and
        /// word 7 is passed as the round count. The method clears players and teams, then rebuilds
        /// the team list and the team string. It finishes with a full player refresh flagged as a
        /// transition.
        /// </summary>
        public void ProcessGameTransition() {
            BfMsg Rsp;
            
            Rsp = Bot.Sock.SendRequest("serverInfo");

            string GameMode = GetGameMode(Rsp.Words[4]);

            Map = new MapInfo(Rsp.Words[5], Rsp.Words[4], Rsp.Words[7], 0);

            // Refresh team info

            string[] TeamNames = TeamInfo.GetTeamNames(GameMode);
            int i;

            lock (this) {
                Players.Clear();

                Teams.Clear();
                
                Teams["0"] = new TeamInfo("Neutral", 0); // Add neutral team for spectators

                foreach (string TeamName in TeamNames) {
                    // This reads the count before the insert, so after neutral "0" the named teams
                    // get keys "1", "2" and so on.
                    i = Teams.Count;
                    Teams[i.ToString()] = new TeamInfo(TeamName, i);
                }

                // Build team string
                TeamString = "";
                foreach (TeamInfo Team in Teams.Values)
                    if (Team.IndexInt != 0) // Omit neutral team.
                        TeamString += Team + ", ";

                // Strips the trailing ", " left by the loop.
                TeamString = TeamString.TrimEnd(' ', ',');

                // Update player list
                UpdatePlayerList("all");
            }
        }

        /// <summary>
        /// Words[1] gives the field count F, and Words[F+2] gives the player count N. N records of
        /// F words each start at F+3, and each record is read at fixed offsets 0 to 6: name, GUID,
        /// team, squad, kills, deaths, score. With F = 7 and N = 2, the records start at 10 and 17
        /// and LastIndex is 24.
        /// </summary>
        public void ProcessPlayerInfoBlock(BfMsg Msg, bool GameTransition = false) {
            int PsInfoBlockSz = Convert.ToInt32(Msg.Words[1]);
            int PlayerCount   = Convert.ToInt32(Msg.Words[PsInfoBlockSz + 2]);

            int Index = PsInfoBlockSz + 3;
            int LastIndex = Index + (PlayerCount * PsInfoBlockSz);

            for (int i = Index; i < LastIndex; i += PsInfoBlockSz) {
                string PlayerName = Msg.Words[i];

                PlayerInfo Player;

                // During a transition an unknown name gets a new entry; otherwise the existing
                // entry is updated.
                if (!GetPlayer(PlayerName, out Player, false) && GameTransition) {
                    Player = AddPlayer(PlayerName, Msg.Words[i + 1], Msg.Words[i + 2], Msg.Words[i + 3], Msg.Words[i + 4], Msg.Words[i + 5], Msg.Words[i + 6]);
                } else {
                    Player.Update(
                        PlayerName,
                        Msg.Words[i + 1],           // GUID
                        GetTeam(Msg.Words[i + 2]),  // Team
                        Msg.Words[i + 3],           // Squad
                        Msg.Words[i + 4],           // Kills
                        Msg.Words[i + 5],           // Deaths
                        Msg.Words[i + 6]            // Score
                    );
                }

                // Players seen in a transition reply are flagged with Transitioned.
                if (GameTransition)
                    Player.Transitioned = true;
            }
        }

        /// <summary>
        /// A first argument of "all" marks the reply as a transition; ("player", name) asks about
        /// one player.
        /// </summary>
        public void UpdatePlayerList(params string[] PlayerSubset) {
            BfMsg Rsp;

            bool Transition = PlayerSubset.First() == "all";

            List<string> Words = new List<string>(PlayerSubset);
            Words.Insert(0, "admin.listPlayers");

            Rsp = Bot.Sock.SendRequest(Words.ToArray());
            
            ProcessPlayerInfoBlock(Rsp, Transition);
        }

        public string GetTeamString() {
            string S;

            lock (this)
                S = TeamString;

            return S;
        }
    }
}
