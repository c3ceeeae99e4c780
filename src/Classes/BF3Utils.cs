/*
 * Holds the records the bot keeps about game events and players. EventFuncData pairs an event
 * handler with the tag, tag type and destination used when its output is formatted. PlayerInfo
 * keeps one player's stats and team link, reading and writing every field under a lock on the
 * instance. Update and the other mutators change several fields inside one lock, so a reader never
 * sees a half-applied change. UpdateTeamAndSquad keeps each TeamInfo's player count in step as
 * players move between teams. ToString builds the coloured IRC form of the player through the
 * IrcOutMsg helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using IrcDotNet;

namespace BF3Bot
{
    //Handler for events called by game server and not necessarily caused by an input packet
    class EventFuncData
    {
        /// <summary>
        /// The handler receives the parsed game message together with its own record, so it can
        /// read Tag, TagType and Dest from it.
        /// </summary>
        public delegate void EventFunc(BfMsg Msg, EventFuncData FuncData);

        public string Tag;
        public EventFunc Handler;
        public IrcOutMsg.EDestType Dest;
        public IrcOutMsg.ETagType TagType;

        //For events that can happen without the bot, context sensitive special case
        public EventFuncData(EventFunc H, string T, IrcOutMsg.ETagType TT)
        {
            Handler = H;
            Tag = T;
            TagType = TT;
            // With Dest set to None, IrcOutMsg.SetDest assigns no channels.
            Dest = IrcOutMsg.EDestType.None;
        }
    }

    //Keeping track of player info
    class PlayerInfo
    {
        static Dictionary<string, string> Classes = new Dictionary<string, string>
            { 
                {"Assault", "Assault"},
                {"Demolition", "Engineer"},
                {"Support", "Medic"},
                {"Recon", "Recon"},
            };
        /// <summary>
        /// Set to Unknown by a full Update, to Alive by UpdateSpawnInfo and to Dead by Died.
        /// </summary>
        public enum State
        {
            Unknown,
            Alive,
            Dead
        }

        /// <summary>
        /// Every property reads or writes its backing field under the same instance lock that the
        /// mutators hold.
        /// </summary>
        private bool InGameVal;
        public bool InGame
        {
            get
            {
                lock (this)
                    return InGameVal;
            }
            set
            {
                lock (this)
                    InGameVal = value;
            }
        }
        private bool TransitionedVal;
        public bool Transitioned
        {
            get
            {
                lock (this)
                    return TransitionedVal;
            }
            set
            {
                lock (this)
                    TransitionedVal = value;
            }
        }
        private string NameVal;
        public string Name
        {
            get
            {
                lock (this)
                    return NameVal;
            }
        }
        private TeamInfo TeamVal;
        public TeamInfo Team
        {
            get
            {
                lock (this)
                    return TeamVal;
            }
        }
        private string SquadIdVal;
        public string SquadId
        {
            get
            {
                lock (this)
                    return SquadIdVal;
            }
        }
        private string IpVal;
        public string Ip
        {
            get
            {
                lock (this)
                    return IpVal;
            }
            set 
            { 
                lock (this)
                    IpVal = value; 
            }
        }
        private int KillsVal;
        public int Kills
        {
            get
            {
                lock (this)
                    return KillsVal;
            }
        }
        private int DeathsVal;
        public int Deaths
        {
            get
            {
                lock (this)
                    return DeathsVal;
            }
        }
        private string ClanTagVal;
        public string ClanTag
        {
            get
            {
                lock (this)
                    return ClanTagVal;
            }
        }
        private string GuidVal;
        public string Guid
        {
            get
            {
                lock (this)
                    return GuidVal;
            }
        }
        private int ScoreVal;
        public int Score
        {
            get
            {
                lock (this)
                    return ScoreVal;
            }
        }
        private int PingVal;
        public int Ping
        {
            get
            {
                lock (this)
                    return PingVal;
            }
        }
        
        private State LifeStateVal;
        public State LifeState
        {
            get
            {
                lock (this)
                    return LifeStateVal;
            }
        }

        /// <summary>
        /// Only the name is set here, so Team stays null and InGame stays false until Update runs.
        /// ToString returns before it reads Team while InGame is false.
        /// </summary>
        public PlayerInfo(string N)
        {
            InGame = false;
            NameVal = N;
        }
        /// <summary>
        /// Fills every stat from one row of text fields. K, D and Sc go through Convert.ToInt32,
        /// which throws on non-numeric text and gives 0 for null. The clan tag is reset to empty
        /// and the ping to 0.
        /// </summary>
        public void Update(string N, string G, TeamInfo T, string S, string K, string D, string Sc)
        {
            lock (this)
            {
                InGameVal = true;
                LifeStateVal = State.Unknown;
                ClanTagVal = "";
                NameVal = N;
                GuidVal = G;
                // This call runs inside the lock. Monitor locks are re-entrant, so the nested lock
                // in UpdateTeamAndSquad does not block.
                UpdateTeamAndSquad(T, S);
                KillsVal = Convert.ToInt32(K);
                DeathsVal = Convert.ToInt32(D);
                ScoreVal = Convert.ToInt32(Sc);
                PingVal = 0;
            }
        }
        public void UpdateSpawnInfo(params string[] Words)
        {
            lock (this)
            {
                LifeStateVal = State.Alive;
            }
        }
        public void UpdateTeamAndSquad(TeamInfo NewTeam, string NewSquadId)
        {
            lock (this)
            {
                SquadIdVal = NewSquadId;
                //Check for team changes
                if (Team != NewTeam)
                {
                    //Decrease count in old team, increase in new
                    if (Team != null) Team.RemovePlayer();
                    TeamVal = NewTeam;
                    Team.AddPlayer();
                }
            }
        }
        public void GotKill()
        {
            lock (this)
                KillsVal++;
        }
        public void Died()
        {
            lock (this)
            {
                LifeStateVal = State.Dead;
                DeathsVal++;
            }
        }
        /// <summary>
        /// Joins the items with single spaces and writes None for empty entries, so {"A", "", "B"}
        /// gives "A None B".
        /// </summary>
        private string ReturnList(string[] List)
        {
            string ToReturn = "";
            foreach (string item in List)
                ToReturn += (item == "" ? "None" : item) + " ";
            return ToReturn.TrimEnd(' ');
        }
        //When in output
        public override string ToString()
        {
            lock (this)
            {
                if (!InGame)
                    return IrcOutMsg.Bold(Name);

                // Team index 0 adds no suffix, and any other team adds its name in parentheses.
                // Example: "(Tag)Name (US)" is bolded, then coloured with the team colour when
                // ColorPlayerNames is set.
                string TeamSuffix = Team.IndexInt == 0 ? "" : " (" + Team.Name + ")";
                string TaggedName = ClanTag == "" ? Name : "(" + ClanTag + ")" + Name;
                string BoldName = IrcOutMsg.Bold(TaggedName + TeamSuffix);

                if (Bot.Cfg.ColorPlayerNames)
                    return IrcOutMsg.ColorText(BoldName, Team.Color);
                return BoldName;
            }
        }
    }
}

namespace BF3Bot
{
    /// <summary>
    /// Inside namespace BF3Bot, the name ArgumentException resolves to this parameterless class
    /// rather than to System.ArgumentException.
    /// </summary>
    class ArgumentException : Exception
    {
        public ArgumentException()
        {
        }
    }
}
