/*
 * Describes a map: its display name looked up from the server level name, the game mode display
 * name, a round count and an index.
 */
using System;
using System.Collections.Generic;

namespace BF3Bot {
    class MapInfo {
        public string Name, GameMode;
        public int Rounds, Index;
        
        public MapInfo(string N, string G, string R, int I) {
            Name = GetMapName(N);
            // A round count of "0" is stored as 2; any other value must parse as an int.
            Rounds = Convert.ToInt32((R == "0" ? "2" : R));
            GameMode = GameInfo.GetGameMode(G);
            Index = I;
        }

        public static string GetMapName(string LevelName) {
            // An empty level name gives an empty name; any other unlisted name throws
            // KeyNotFoundException.
            if (LevelName == "")
                return "";
            return _MapNames[LevelName];
        }

        public override string ToString() {
            return Name;
        }
        
        static Dictionary<string, string> _MapNames = new Dictionary<string, string> {
            { "MP_001", "Grand Bazaar"   },
            { "MP_003", "Teheran Highway"},
            { "MP_007", "Caspian Border" },
            { "MP_011", "Seine Crossing" },
            { "MP_012", "Operation Firestorm" },
            { "MP_013", "Damavand Peak" },
            { "MP_017", "Noshahr Canals" },
            { "MP_018", "Kharg Island" },
            { "MP_Subway", "Operation Metro" },
            { "XP1_001", "Strike at Karkand" },
            { "XP1_002", "Gulf of Oman" },
            { "XP1_003", "Sharqi Peninsula" },
            { "XP1_004", "Wake Island" }
        };
    }
}
