/*
 * Builds outgoing IRC messages. Each constructor sets the destination channels in one of three
 * ways: from config through SetDest, from an incoming message, or directly from an array. AddTag
 * then prefixes every non-empty line with a coloured [tag]. The tag colour comes from
 * Bot.Cfg.Colors, indexed by the numeric value of ETagType. The static helpers wrap text in IRC
 * control characters for bold, underline and colour, and Strip removes the bold, reset and colour
 * codes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using IrcDotNet;

namespace BF3Bot
{
    class IrcOutMsg
    {
        public enum EDestType
        {
            None,
            Admin,
            Pub,
            Both
        }
        public enum EMsgType
        {
            Notice,
            Privmsg
        }
        /// <summary>
        /// AddTag indexes Bot.Cfg.Colors with each member's numeric value, so reordering or
        /// inserting members changes which colour a tag gets.
        /// </summary>
        public enum ETagType
        {
            Event,
            Join,
            Leave,
            Death,
            All,
            Team,
            Squad,
            Player,
            Response,
            Admin,
            TeamChange,
            TeamBalance,
            Spawn
        }
        //Don't change these bindings
        public enum EColor
        {
            /// <summary>
            /// ColorText writes each number straight after the colour control character, so these
            /// values are what IRC clients receive. ColorText never writes None (17); for None it
            /// returns the text unchanged.
            /// </summary>
            Black = 1,
            Navy,
            Green,
            Red,
            Brown,
            Purple,
            Olive,
            Yellow,
            LimeGreen,
            Teal,
            Aqua,
            RoyalBlue,
            HotPink,
            DarkGray,
            LightGray,
            White,
            None
        }

        const string BOLD = "\u0002";
        const string UNDERLINE = "\u001F";
        const string RESET = "\u000F";
        const string COLOR = "\u0003";

        /// <summary>
        /// Stays null when the first constructor gets EDestType.None, because SetDest assigns
        /// nothing for None.
        /// </summary>
        string[] DestChannels;
        public string[] Msgs;
        public EMsgType MsgType;

        public IrcOutMsg(EDestType D, string T, ETagType TT, params string[] M)
        {
            MsgType = EMsgType.Privmsg;
            Msgs = M;
            SetDest(D);
            AddTag(T, TT);
        }
        public IrcOutMsg(EMsgType MT, IrcClient.IrcMessage IM, string T, ETagType TT, params string[] M)
        {
            MsgType = MT;
            Msgs = M;
            // A Privmsg reply goes to the incoming message's first parameter, which is the target
            // it was sent to. A Notice goes to the sender.
            DestChannels = new string[] { MsgType == EMsgType.Privmsg ? IM.Parameters[0] : IM.Source.ToString() };
            AddTag(T, TT);
        }
        public IrcOutMsg(EMsgType MT, string[] C, string T, ETagType TT, params string[] M)
        {
            MsgType = MT;
            Msgs = M;
            DestChannels = C;
            AddTag(T, TT);
        }
        private void AddTag(string Tag, ETagType Type)
        {
            // Runs after Msgs is assigned, because it rewrites that array in place. Example: a tag
            // "Kill" of type Death puts a coloured "[Kill] " before each non-empty line.
            EColor TagColor = Bot.Cfg.Colors[(int)Type];
            Tag = ColorText("[" + Tag + "]", TagColor);
            //Skip blanks
            for (int i = 0; i < Msgs.Length; i++)
                if (Msgs[i] != "")
                    Msgs[i] = Tag + " " + Msgs[i];
        }
        public void SetDest(EDestType Dest)
        {
            if (Dest == EDestType.Both)
                DestChannels = Bot.Cfg.Channels;
            else if (Dest == EDestType.Pub)
                DestChannels = new string[] { Bot.Cfg.PubChan };
            else if (Dest == EDestType.Admin)
                DestChannels = new string[] { Bot.Cfg.AdminChan };
        }
        public string[] GetDest()
        {
            return DestChannels;
        }

        public static string Bold(string Text)
        {
            return BOLD + Text + BOLD;
        }
        /// <summary>
        /// Needs a non-empty string, because Text[0] is read. Trace for "ab cd": it starts with an
        /// underline code and appends a space to get "ab cd ". It then adds a reset after b, an
        /// underline before c and a reset after d. The final Substring drops that last reset,
        /// leaving underline, ab, reset, space, underline, cd.
        /// </summary>
        public static string UnderLineText(string Text)
        {
            //Underlines words, though not first words pretty hacky but works
            string FixedText = Text[0] == ' ' ? "" : UNDERLINE;
            Text += " ";

            for (int i = 0; i < Text.Count() - 1; i++)
            {
                FixedText += Text[i];
                //We reached before a word
                if (Text[i] == ' ' && Text[i + 1] != ' ')
                    FixedText += UNDERLINE;
                //We reacherd after a word
                else if (Text[i] != ' ' && Text[i + 1] == ' ')
                    FixedText += RESET;
            }

            return FixedText.Substring(0, FixedText.Count() - 1);
        }
        public static string ColorText(string Text, EColor Color)
        {
            if (Color == EColor.None)
                return Text;
            // Example: Red (4) turns "x" into the colour character, then "4", then "x", then the
            // reset character.
            return COLOR + (int)Color + Text + RESET;
        }
        public static string Strip(string Text)
        {
            //Remove reset and bold codes
            string FixedText = Regex.Replace(Text, RESET + "|" + BOLD, "");
            //Pattern: ^Ccc(,cc)
            return Regex.Replace(FixedText, "\x0003[0-9]{1,2}(,[0-9]{1,2})?", "");
        }
    }
}
