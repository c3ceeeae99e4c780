// IRC commands said in the channels, and the rules they share (jobs 6-25 and 27 of shared/jobs.md).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BF3Bot.Tests
{
    /// <summary>
    /// Shares the one BotFixture and its running bot with the other test classes.
    /// </summary>
    [Collection("Bot")]
    public class CommandTests
    {
        private const string Pub = BotFixture.Pub, Admin = BotFixture.Admin;
        private readonly BotFixture F;

        public CommandTests(BotFixture F)
        {
            this.F = F;
        }

        // Says a command and waits for the answer holding all the parts.
        private string Ask(string Chan, string Cmd, params string[] Parts)
        {
            F.ServerOut.MarkNow();
            F.User.Say(Chan, Cmd);
            return F.User.Log.Expect(Parts);
        }

        [Fact]
        public void Help_ListsWhatTheChannelMayUse()
        {
            // The public list includes !serverinfo but not !kick, while the admin channel's list
            // includes !kick.
            string PubList = Ask(Pub, "!help", "#pub :[Help] Available commands: ");
            Assert.Contains("!serverinfo", PubList);
            Assert.DoesNotContain("!kick", PubList);
            Assert.Contains("!kick", Ask(Admin, "!help", "#admin :[Help] Available commands: "));
            Ask(Pub, "!help kick", "[Help] Usage: '!kick <player> [reason]' to kick a player.");
            Ask(Pub, "!help nope", "[Help] Error: Command '!nope' does not exist.");
        }

        [Fact]
        public void ServerInfo()
        {
            // The name, uptime, map and scores come from the game server process. The three
            // Expects share Ask's mark, so they do not enforce the order of the lines.
            Ask(Pub, "!si", "#pub :[ServerInfo] Server:       BF3Bot test server (Ranked) (0d 01h 00m 00s)");
            F.User.Log.Expect("[ServerInfo] Map:          Grand Bazaar (");
            F.User.Log.Expect("[ServerInfo] Scores:       US(250) RU(180), Target score: 300");
        }

        [Fact]
        public void Players_ByTeam()
        {
            // Team "2" appears as RU in the players list.
            string Name = F.AddPlayer("2");
            Assert.Contains(Name, Ask(Pub, "!pl", "#pub :[Players] RU ("));
        }

        [Fact]
        public void PlayerInfo_GuidInAdminChannelOnly()
        {
            string Name = F.AddPlayer("1");
            // A second player whose name begins with the first player's name. The lookups below
            // still have to find the first player.
            F.Event("player.onAuthenticated " + Name + "2");
            F.User.Log.Expect(Name + "2 is joining");
            Ask(Pub, "!pi " + Name, "[PlayerInfo] Team: US / Squad: 1");
            Ask(Admin, "!playerinfo " + Name, "#admin :[PlayerInfo] GUID: EA_");
            // Since still uses the mark that Ask set for the admin command. After 300 ms, no GUID
            // line may have gone to Pub.
            System.Threading.Thread.Sleep(300);
            Assert.Empty(F.User.Log.Since("#pub :[PlayerInfo] GUID"));
            // The error echoes the name in lower case.
            Ask(Pub, "!pi NoSuchOne", "[PlayerInfo] Error: No players found with name 'nosuchone'.");
        }

        [Fact]
        public void MapListNextMapAndSetNextMap()
        {
            // Each entry shows the map, the mode and a final number in parentheses. Operation
            // Metro is the third entry, so !setnextmap metro sends index 2 (counting from 0).
            Ask(Pub, "!maplist", "[MapList] The current maplist is: Grand Bazaar (Conquest Large) (2), Teheran Highway (Conquest) (2), Operation Metro (Conquest Large) (2).");
            Ask(Admin, "!setnextmap metro", "[SetNextMap] Next map set to Operation Metro (Conquest Large).");
            F.ServerOut.Expect("<- mapList.setNextMapIndex 2");
            Ask(Pub, "!nextmap", "[NextMap] The next map will be: ");
            // "e" occurs in more than one map name, so the bot refuses to choose.
            Ask(Admin, "!setnextmap e", "[SetNextMap] Error: More than one map found with name 'e'.");
        }

        [Fact]
        public void Scores()
        {
            Ask(Pub, "!scores", "#pub :[Scores] US(250) RU(180)");
        }

        [Fact]
        public void Msg_PublicChannelNeedsVoice()
        {
            // A second user who has no voice in Pub.
            IrcTestUser Plain = new IrcTestUser(F.IrcPort, "plain");
            Plain.Send("JOIN " + Pub);
            // Plain's first !msg is refused, and after the operator tester gives +v, the same
            // command reaches the game as admin.say tagged "plain@IRC". In the admin channel the
            // tester is tagged "tester|Mod".
            F.User.Log.MarkNow();
            Plain.Log.Seen(" 366 ");
            Plain.Say(Pub, "!msg hello game");
            Plain.Log.Expect("#pub :[Msg] plain, you need at least voice to use this command.");
            F.User.Send("MODE " + Pub + " +v plain");
            Plain.Log.Expect("MODE " + Pub + " +v plain");
            F.ServerOut.MarkNow();
            Plain.Say(Pub, "!msg hello game");
            F.ServerOut.Expect("<- admin.say (plain@IRC): hello game all");
            Ask(Admin, "!msg from admins", "Server: (tester|Mod@IRC): from admins");

            // A channel named with capitals, as the IRC server names it in each message.
            Process Child = F.StartChild("#Case", new Dictionary<string, string> { { "Nick", "CaseBot" } });
            F.User.Log.Expect(":CaseBot!", "JOIN :#case");
            Plain.Send("JOIN #case");
            Plain.Log.Seen(" 366 ", "#Case");
            Plain.Say("#case", "!msg hello case");
            Plain.Log.Expect("#Case :[Msg] plain, you need at least voice to use this command.");
            F.User.Send("MODE #Case +v plain");
            Plain.Log.Expect("MODE #Case +v plain");
            F.ServerOut.MarkNow();
            Plain.Say("#case", "!msg hello case");
            F.ServerOut.Expect("<- admin.say (plain@IRC): hello case all");
            // Ends the child bot. The wait for its exit is capped at 20 seconds.
            F.User.Say("#Caseadmin", "!quitbot");
            Child.WaitForExit(20000);
            Plain.Send("QUIT");
        }

        [Fact]
        public void HostMsg_SaidInGameAndServerEchoRelayed()
        {
            // Ask's wait is on the #pub relay, and the game server log then shows the admin.say
            // that was sent.
            Ask(Admin, "!hostmsg Server restarts soon", "#pub :[All] Server: Server restarts soon");
            F.ServerOut.Expect("<- admin.say Server restarts soon all");
        }

        [Fact]
        public void PMsgAndPYell()
        {
            string Name = F.AddPlayer("1");
            // The private message is sent with the target "player Name" and a "[PM]" prefix, and
            // is echoed to IRC as "[PM to Name]".
            Ask(Admin, "!pmsg " + Name + " hi there", "[PM to " + Name + "] Server: [PM] (tester|Mod@IRC): hi there");
            F.ServerOut.Expect("<- admin.say [PM] (tester|Mod@IRC): hi there player " + Name);
            // The number after the player name is the yell duration in seconds, 5 here. It appears
            // before the target in admin.yell.
            Ask(Admin, "!pyell " + Name + " 5 look up", "[PYell] Yell with duration of 5 seconds sent to player " + Name + ".");
            F.ServerOut.Expect("<- admin.yell [PM] (tester|Mod@IRC): look up 5 player " + Name);
        }

        [Fact]
        public void TMsgAndTYell()
        {
            // Team names map to numbers: us becomes team 1 and ru becomes team 2.
            Ask(Admin, "!tmsg us hold the flag", "[Team US] Server: (tester|Mod@IRC): hold the flag");
            F.ServerOut.Expect("<- admin.say (tester|Mod@IRC): hold the flag team 1");
            Ask(Admin, "!tyell ru 5 push", "[TYell] Yell with duration of 5 seconds sent to team RU.");
            F.ServerOut.Expect("<- admin.yell (tester|Mod@IRC): push 5 team 2");
            // Both an unknown word and a single letter are refused, with the list of valid teams.
            Ask(Admin, "!tmsg xx hi", "[TMsg] Error: Team was invalid, available teams are: US, RU.");
            Ask(Admin, "!tmsg c hi", "[TMsg] Error: Team was invalid, available teams are: US, RU.");
        }

        [Fact]
        public void Yell()
        {
            Ask(Admin, "!yell 5 round ends", "[Yell] Yell with duration of 5 seconds sent to all.");
            F.ServerOut.Expect("<- admin.yell (tester|Mod@IRC): round ends 5 all");
            // Without a leading number, the duration is missing and the usage text is shown.
            Ask(Admin, "!yell soon", "[Yell] Usage: '!yell <duration (s)> <msg>'");
        }

        [Fact]
        public void Kill()
        {
            string Name = F.AddPlayer("1");
            F.ServerOut.MarkNow();
            F.User.Say(Admin, "!kill " + Name + " camping");
            // The kill request comes first, and then an in-game announcement with the team, the
            // admin and the reason.
            F.ServerOut.Expect("<- admin.killPlayer " + Name);
            F.ServerOut.Expect("<- admin.say " + Name + " (US) was killed by tester@IRC for: camping all");
        }

        [Fact]
        public void Kick()
        {
            string Name = F.AddPlayer("2");
            // The bot itself reports the kicked player as having left, in Pub.
            Ask(Admin, "!kick " + Name + " bye", "#pub :[Leave] " + Name + " (RU) has left the game.");
            F.ServerOut.Expect("<- admin.kickPlayer " + Name + " bye");
            F.ServerOut.Expect("<- admin.say " + Name + " (RU) was kicked by tester@IRC for: bye. all");
        }

        [Fact]
        public void Move()
        {
            string Name = F.AddPlayer("1");
            Ask(Admin, "!move " + Name + " ru", "[TeamChange] " + Name + " (US) changed to team RU.");
            // Moving to ru sends team 2, squad 0 and true.
            F.ServerOut.Expect("<- admin.movePlayer " + Name + " 2 0 true");
            F.ServerOut.Expect("<- admin.say " + Name, " was moved to team RU by tester@IRC. all");
            // Moving to the current team is refused.
            Ask(Admin, "!move " + Name + " ru", "[Move] Error: Player is already on that team.");
            Ask(Admin, "!move " + Name + " d", "[Move] Error: Team was invalid");
        }

        [Fact]
        public void RestartRoundAndEndRound()
        {
            F.ServerOut.MarkNow();
            F.User.Say(Admin, "!restartround");
            // Without a team, !endround runs the next round. With ru, it ends the round with team
            // 2 as winner.
            F.ServerOut.Expect("<- admin.restartRound");
            Ask(Admin, "!endround", "[EndRound] Ending current round.");
            F.ServerOut.Expect("<- mapList.runNextRound");
            F.ServerOut.MarkNow();
            F.User.Say(Admin, "!endround ru");
            F.ServerOut.Expect("<- mapList.endRound 2");
            Ask(Admin, "!endround c", "[EndRound] Error: Team was invalid");
        }

        [Fact]
        public void Bans_AddListRemoveAndBanPlayer()
        {
            // The duration "seconds 60" is passed through, and "forever" is refused below with the
            // usage text.
            Ask(Admin, "!addban name Cheater seconds 60 aimbot", "[AddBan] Banlist entry 'Cheater' for idtype 'name' with a duration of 'seconds 60' added.");
            F.ServerOut.Expect("<- banList.add name Cheater seconds 60 aimbot");
            // The ban list is sent to the asker as NOTICE lines, and the header counts the
            // matches.
            Ask(Admin, "!banlist name cheat", "NOTICE tester :[BanList] Banlist name entries containing 'cheat' (1):");
            F.User.Log.Expect("[BanList] name   Cheater seconds  60      0      aimbot");
            Ask(Admin, "!removeban name Cheater", "[RemoveBan] Banlist entry 'Cheater' for idtype 'name' removed.");
            Ask(Admin, "!removeban name Cheater", "[RemoveBan] Error: ID 'Cheater' not found in banlist 'name' entries.");
            Ask(Admin, "!addban name X forever", "[AddBan] Usage: '!addban");

            string Name = F.AddPlayer("1");
            F.ServerOut.MarkNow();
            // Banning by guid adds a banList entry with the player's EA_ GUID.
            F.User.Say(Admin, "!banplayer " + Name + " guid perm");
            F.ServerOut.Expect("<- admin.say " + Name + " (US) was banned by tester@IRC. all");
            F.ServerOut.Expect("<- banList.add guid EA_", " perm");

            // One header and the right count when the entries span two pages of 100
            Bot.Sock.SendRequest("banList.add", "name", "PageA", "perm");
            for (int i = 0; i < 99; i++)
                Bot.Sock.SendRequest("banList.add", "ip", "10.0.0." + i, "perm");
            Bot.Sock.SendRequest("banList.add", "name", "PageB", "perm");
            Ask(Admin, "!banlist name page", "[BanList] Banlist name entries containing 'page' (2):");
            F.User.Log.Expect("[BanList] name   PageB perm");
            // Only one IdType table header may appear, even though two pages were read.
            Assert.Single(F.User.Log.Since("[BanList] IdType"));
        }

        [Fact]
        public void MessageRotation_AddListRotateAndDelete()
        {
            // Adds a player before the rotation test. With MsgRotInt 2, the added message must
            // reach the game during Expect's 20 second wait.
            F.AddPlayer("1");
            Ask(Admin, "!rotadd Visit our forum", "[RotAdd] Message 'Visit our forum' added to message rotation.");
            Ask(Admin, "!rotlist", "NOTICE tester :[RotList] 1. Visit our forum");
            F.ServerOut.Expect("<- admin.say [Rotation] Visit our forum all");
            Ask(Admin, "!rotdel 2", "[RotDel] Rotation message 2 not found.");
            Ask(Admin, "!rotdel 1", "[RotDel] Message 'Visit our forum' removed from message rotation.");
            // Deleting the last message leaves rotlist.txt empty in the bot's folder.
            Assert.Equal("", File.ReadAllText(Path.Combine(F.Dir, "rotlist.txt")));
        }

        [Fact]
        public void SendReq_ShowsTheServersAnswer()
        {
            // The first word of the server's answer, the server name, is shown in the admin
            // channel.
            Ask(Admin, "!sendreq serverInfo", "#admin :[SendReq] BF3Bot test server");
            Ask(Admin, "!sendreq no.such", "[SendReq] Could not execute command. Server response was: 'UnknownCommand'.");
        }

        [Fact]
        public void Rules_DisabledAdminOnlyAndUsage()
        {
            // "!nm" was set to False in the fixture's config.
            Ask(Pub, "!nm", "[NextMap] Error: Command '!nm' has been disabled in configuration.");
            Ask(Admin, "!kill", "[Kill] Usage: '!kill <player>' to kill a player.");
            // In Pub, the admin-only !restartround must not reach the game. Since counts from
            // Ask's mark set at the !kill line, so exactly one restartRound must show up after 500
            // ms.
            F.User.Say(Pub, "!restartround");
            F.User.Say(Admin, "!restartround");
            F.ServerOut.Expect("<- admin.restartRound");
            System.Threading.Thread.Sleep(500);
            Assert.Single(F.ServerOut.Since("<- admin.restartRound"));
        }
    }
}
