/*
 * Base class for worker threads that share the bot's socket and game state. It offers helpers that
 * queue outgoing messages on Bot.MsgsToIrc, send admin.yell requests to the game server, list a
 * channel's nicks and turn a sender's channel modes into a prefix symbol. Game is copied from
 * Bot.Game in the constructor, so a thread keeps whichever GameInfo was current when it was built.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using IrcDotNet;
namespace BF3Bot {
    class BfThread {
        protected BfSocket      Sock;
        protected GameInfo      Game;

        public bool     Active;
            
        public BfThread(BfSocket S) {
            Active = true;
            Sock = S;
            Game = Bot.Game;
        }

        protected void SendToIrc(IrcOutMsg.EDestType D, string T, IrcOutMsg.ETagType TT, params string[] M) {
            // Messages addressed to None are dropped rather than queued; the overloads that take a
            // message type always queue.
            if (D != IrcOutMsg.EDestType.None)
                Bot.MsgsToIrc.Add(new IrcOutMsg(D, T, TT, M));
        }

        protected void SendToIrc(IrcOutMsg.EMsgType MT, IrcClient.IrcMessage IM, string T, IrcOutMsg.ETagType TT, params string[] M) {
            Bot.MsgsToIrc.Add(new IrcOutMsg(MT, IM, T, TT, M));
        }
        
        protected void SendToIrc(IrcOutMsg.EMsgType MT, string[] D, string T, IrcOutMsg.ETagType TT, params string[] M) {
            Bot.MsgsToIrc.Add(new IrcOutMsg(MT, D, T, TT, M));
        }

        protected void PrintIrcMsg(IrcClient.IrcMessage Message) {
            Console.WriteLine("Command: " + Message.Command);
            Console.WriteLine("Prefix:  " + Message.Prefix);
            Console.WriteLine("Sauce:   " + Message.Source);
            for (int i = 0; i < Message.Parameters.Count; i++) {
                if (Message.Parameters[i] != null)
                    Console.WriteLine("Params:  " + Message.Parameters[i]);
            }
            Console.WriteLine("\n");
        }

        protected void SendYellToGame(string Msg, int Duration, params string[] Dest) {
            List<string> Words = new List<string>(Dest);
            // Each insert goes at index 0, so the reverse order yields "admin.yell", Msg, Duration
            // and then the Dest words.
            Words.Insert(0, Duration.ToString());
            Words.Insert(0, Msg);
            Words.Insert(0, "admin.yell");

            Sock.SendRequest(Words.ToArray());
        }

        protected string[] GetNicks(string Channel) {
            List<string> Nicks = new List<string>();

            // The loop walks copies of Channels and Users taken with new List and ToList, not the
            // live collections.
            foreach (IrcChannel Chan in new List<IrcChannel>(Bot.Irc.Channels)) {
                // Only the channel's name is lowercased, so Channel has to be passed in lower case
                // to match.
                if (Chan.Name.ToLower() == Channel)
                    foreach (IrcChannelUser User in Chan.Users.ToList())
                        Nicks.Add(User.User.NickName);
            }

            // Drops the bot's own nick, and List.Remove drops only its first occurrence.
            Nicks.Remove(Bot.Irc.LocalUser.NickName);

            return Nicks.ToArray();
        }

        /// <summary>
        /// The channel comes from the message's first parameter, matched case-insensitively, and
        /// the user from the message's source nick.
        /// </summary>
        protected char GetUserMode(IrcClient.IrcMessage Msg) {
            IrcDotNet.Common.Collections.ReadOnlySet<char> Modes = null;

            foreach (IrcChannel Chan in new List<IrcChannel>(Bot.Irc.Channels)) {
                if (Chan.Name.ToLower() == Msg.Parameters[0].ToLower()) {
                    foreach (IrcUser Usr in Bot.Irc.Users.ToList()) {
                        if (Usr.NickName == Msg.Source.Name)
                            Modes = Chan.GetChannelUser(Usr).Modes;
                    }
                }
            }

            // Checks from the highest mode down, so a user holding both o and v gets '@'. A space
            // means no mode, or the user or channel was not found.
            if (Modes != null && Modes.Count >= 1) {
                if (Modes.Contains('q'))
                    return '~';

                if (Modes.Contains('a'))
                    return '&';

                if (Modes.Contains('o'))
                    return '@';

                if (Modes.Contains('h'))
                    return '%';

                if (Modes.Contains('v'))
                    return '+';
            }

            return ' ';
        }
    }
}
