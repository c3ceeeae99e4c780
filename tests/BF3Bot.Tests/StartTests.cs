// Start, connections, IRC upkeep, logging and the commands that end the program (jobs 1, 3-5,
// 26 and 36 of shared/jobs.md). Config problems (job 2) wait for a key on a console and are left
// out; !quitbot and !restartbot run the built program as a child process.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BF3Bot.Tests
{
    /// <summary>
    /// Shares the bot with the other test classes. The fixture's start-up traffic is checked with
    /// Seen from the first line.
    /// </summary>
    [Collection("Bot")]
    public class StartTests
    {
        private readonly BotFixture F;

        public StartTests(BotFixture F)
        {
            this.F = F;
        }

        [Fact]
        public void Start_PerformJoinWithKeysLoginAndLoad()
        {
            // The Perform line is run as a /msg to tester. The bot's admin channel JOIN succeeds
            // only with the key set by the fixture.
            F.User.Log.Seen(":BF3Bot!", "PRIVMSG tester :hello from perform");
            F.User.Log.Seen(":BF3Bot!", "JOIN", BotFixture.Admin);
            F.ServerOut.Seen("<- login.plainText secret");
            F.ServerOut.Seen("<- admin.eventsEnabled true");
            F.ServerOut.Seen("<- admin.listPlayers all");
            Assert.Equal(3, Bot.Game.Teams.Count);
        }

        [Fact]
        public void Logging_TrafficInLogsAndOldLogsPruned()
        {
            // The large, old-dated old.html was removed. The three files named by day were kept.
            Assert.False(File.Exists(Path.Combine(F.Dir, "Logs", "old.html")));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(F.Dir, "Logs"), "*-12-2026 00;00;00.html").Length); // Oldest goes first
            // At least one log holds the login request sent to the game server.
            Assert.Contains(Directory.GetFiles(Path.Combine(F.Dir, "Logs"), "*.html"),
                            Log => File.ReadAllText(Log).Contains("login.plainText"));
        }

        [Fact]
        public void KickedFromChannel_JoinsAgain()
        {
            F.User.Log.MarkNow();
            // The tester, as operator, kicks the bot, and the bot must join the admin channel
            // again.
            F.User.Send("KICK " + BotFixture.Admin + " BF3Bot :out");
            F.User.Log.Expect(":BF3Bot!", "JOIN", BotFixture.Admin);
        }

        [Fact]
        public void LostServer_NoticeRetryAndReconnect()
        {
            F.User.Log.MarkNow();
            // Killing the game server makes the bot announce the loss in both channels and report
            // a failed reconnect.
            F.KillServer();
            F.User.Log.Expect("#pub :[Notification] Lost connection to Battlefield 3 server, attempting to reconnect...");
            F.User.Log.Expect("#admin :[Notification] Lost connection to Battlefield 3 server");
            F.User.Log.Expect("[Notification] Reconnect attempt failed, trying again in 30 seconds.");
            F.StartServer();
            // A 15 second sleep plus up to 20 seconds of Expect adds up to 35 seconds, which
            // covers the 30 second retry.
            Thread.Sleep(15000);
            F.User.Log.Expect("#pub :[Notification] Successfully reconnected to Battlefield 3 server.");
            // Waits until the bot is logged in again, so later tests find the game connection
            // working.
            while (!Bot.LoggedIn)
                Thread.Sleep(50);
        }

        [Fact]
        public void QuitBot_ExitsWith1_AfterNickInUseFloodLimitAndNoUpdates()
        {
            // The nick BF3Bot is taken by the fixture's bot, so the child shows up as C1BF3Bot.
            // MaxMsgBurst 1 and MsgDelay 2 space its lines out.
            Process Child = F.StartChild("#child", new Dictionary<string, string> {
                { "Update notifications", "False" }, { "MaxMsgBurst", "1" }, { "MsgDelay", "2" } });
            F.User.Log.Expect(":C1BF3Bot!", "JOIN", "#childadmin");
            F.User.Log.Expect(":C1BF3Bot!", "#childadmin :[Notification] Update notifications are disabled, to enable them change the config.");
            F.User.Say("#childadmin", "!si");
            F.User.Log.Expect(":C1BF3Bot!", "[ServerInfo] Server:");
            // Timed from the first ServerInfo line, the Scores line must come more than 4.5
            // seconds later.
            Stopwatch Clock = Stopwatch.StartNew();
            F.User.Log.Expect(":C1BF3Bot!", "[ServerInfo] Scores:");
            Assert.True(Clock.ElapsedMilliseconds > 4500, "4 lines in " + Clock.ElapsedMilliseconds + " ms");
            F.User.Say("#childadmin", "!quitbot");
            // !quitbot ends the child with exit code 1.
            Assert.True(Child.WaitForExit(20000));
            Assert.Equal(1, Child.ExitCode);
        }

        [Fact]
        public void RestartBot_ExitsWith42_WithBotIdAndOwnServerMessages()
        {
            // With BotID 7, the nick becomes BF3|Bot7.
            Process Child = F.StartChild("#child2", new Dictionary<string, string> {
                { "Nick", "BF3|Bot" }, { "BotID", "7" }, { "No server messages", "True" } });
            F.User.Log.Expect(":BF3|Bot7!", "JOIN", "#child2admin");
            // A second user named BF3|Bot9 joins the admin channel, and the bot's !help then adds
            // the hint about '@<BotID>'.
            IrcTestUser Other = new IrcTestUser(F.IrcPort, "BF3|Bot9");
            Other.Send("JOIN #child2admin");
            Other.Log.Seen(" 366 ");
            F.User.Say("#child2admin", "!help");
            F.User.Log.Expect(":BF3|Bot7!", "[Help] Use '@<BotID> !cmd' to issue a command to a specific bot.");
            Other.Send("QUIT");
            // The mark set by this Say covers both hostmsg commands. Only the "@7" one may produce
            // an [All] line in #child2 within one second.
            F.User.Say("#child2admin", "!hostmsg plain");
            F.User.Send("PRIVMSG #child2admin :@7 !hostmsg hi");
            F.User.Log.Expect("#child2 :[All] Server: hi");
            Thread.Sleep(1000);
            Assert.Single(F.User.Log.Since("#child2 :[All] Server: "));
            // "@7 !restartbot" ends the child with exit code 42.
            F.User.Send("PRIVMSG #child2admin :@7 !restartbot");
            Assert.True(Child.WaitForExit(20000));
            Assert.Equal(42, Child.ExitCode);
        }
    }
}
