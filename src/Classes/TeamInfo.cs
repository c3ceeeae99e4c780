/*
 * Holds a team's name, numeric index, display colour and player counter, each read under a lock on
 * the instance. One static table maps a game-mode string to its set of team names, and another
 * maps each name to a colour. The constructor looks up the colour by name, so only names in that
 * table are accepted. PlayerInfo.UpdateTeamAndSquad calls AddPlayer and RemovePlayer as players
 * change team.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using IrcDotNet;

namespace BF3Bot
{
    //Keeps track of team info in a convienent way
    class TeamInfo
    {
        private int IndexIntVal;
        public int IndexInt
        {
            get
            {
                lock (this)
                    return IndexIntVal;
            }
        }
        /// <summary>
        /// Changed only through AddPlayer and RemovePlayer, under the instance lock.
        /// </summary>
        private int PlayerCountVal;
        public int PlayerCount
        {
            get
            {
                lock (this)
                    return PlayerCountVal;
            }
        }
        private string IndexStrVal;
        public string IndexStr
        {
            get
            {
                lock (this)
                    return IndexStrVal;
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
        private IrcOutMsg.EColor ColorVal;
        public IrcOutMsg.EColor Color
        {
            get
            {
                lock (this)
                    return ColorVal;
            }
        }

        //team names and same for squad
        static string[][] TeamNames = { 
                                       new string[] { "US", "RU" }, 
                                       new string[] { "ATT", "DEF"},
                                       new string[] { "A", "B", "C", "D" },   
                                     };

        //Not sure about a few modes, lol
        static Dictionary<string, IrcOutMsg.EColor> TeamColors = new Dictionary<string, IrcOutMsg.EColor>
        {
            { "Neutral",    IrcOutMsg.EColor.None },
            { "US",         IrcOutMsg.EColor.RoyalBlue },
            { "RU",         IrcOutMsg.EColor.Red },
            { "ATT",        IrcOutMsg.EColor.Red },
            { "DEF",        IrcOutMsg.EColor.RoyalBlue },
            { "A",          IrcOutMsg.EColor.RoyalBlue },
            { "B",          IrcOutMsg.EColor.Red },
            { "C",          IrcOutMsg.EColor.Green },
            { "D",          IrcOutMsg.EColor.Yellow },
        };

        public TeamInfo(string N, int I)
        {
            NameVal = N;
            IndexStrVal = I.ToString();
            IndexIntVal = I;
            PlayerCountVal = 0;
            ColorVal = TeamColors[N];
        }

        /// <summary>
        /// Matches the mode string exactly. Conquest, Conquest Large and Team Deathmatch give
        /// US/RU, and Rush and Squad Rush give ATT/DEF. Every other mode falls through to the four
        /// names A to D.
        /// </summary>
        public static string[] GetTeamNames(string GameMode)
        {
            if (GameMode == "Conquest" || GameMode == "Conquest Large" || GameMode == "Team Deathmatch")
                return TeamNames[0];
            else if (GameMode == "Rush" || GameMode == "Squad Rush")
                return TeamNames[1];
            else
                return TeamNames[2];
        }

        /// <summary>
        /// Returns, as a string, the 1-based position of the name in the first group that contains
        /// it: "RU" gives "2" and "C" gives "3". Unknown names, including Neutral, give an empty
        /// string.
        /// </summary>
        public static string GetTeamId(string TeamName)
        {
            foreach (var x in TeamNames)
                for (int t = 0; t < x.Count(); t++)
                    if (x[t] == TeamName)
                        return (t+1).ToString();
            return "";
        }

        public void RemovePlayer()
        {
            lock (this)
                PlayerCountVal--;
        }
        public void AddPlayer()
        {
            lock (this)
                PlayerCountVal++;
        }

        //When output writing to irc
        public override string ToString()
        {
            // Looks the colour up again by name instead of reading Color. Both come from the same
            // table with the same name, so the result matches.
            return IrcOutMsg.ColorText(Name, TeamColors[Name]);
        }
    }
}
