// BF3 server events relayed to IRC, in-game /admin and the timers (jobs 28-36 of shared/jobs.md).
// The connection check (job 37) runs every 10 minutes only, and is not waited for here.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BF3Bot.Tests
{
    /// <summary>
    /// Shares the fixture's bot, so players added here stay in the game for other tests.
    /// </summary>
    [Collection("Bot")]
    public class EventTests
    {
        private readonly BotFixture F;

        public EventTests(BotFixture F)
        {
            this.F = F;
        }

        [Fact]
        public void JoinAndLeave_AdminChannelAlsoGetsGuidAndBalances()
        {
            string Name = F.AddPlayer("1");
            F.User.Log.MarkNow();
            F.Event("player.onLeave " + Name);
            // The Pub line has no GUID. The admin line ends with the EA_ GUID as 32 upper-case hex
            // digits, followed by a team balance line.
            Assert.Contains("PRIVMSG " + BotFixture.Pub + " :[Leave] " + Name + " (US) has left the game.", F.User.Log.Expect("#pub", Name, "has left"));
            Assert.Matches("has left the game. GUID = EA_[0-9A-F]{32}$", F.User.Log.Expect("#admin", Name, "has left"));
            F.User.Log.Expect("#admin", "Team balances are now: US(");

            F.User.Log.MarkNow();
            // A player who only authenticates is announced in both channels, with the GUID only in
            // the admin channel.
            F.Event("player.onAuthenticated Joiner");
            F.User.Log.Expect("#pub :[Join] Joiner is joining the game.");
            F.User.Log.Expect("#admin :[Join] Joiner is joining the game. GUID = EA_");
        }

        [Fact]
        public void Chat_EachScopeGoesOutWithItsTag()
        {
            string Name = F.AddPlayer("1");
            F.User.Log.MarkNow();
            // Only chat to all goes to Pub. The team, squad and player scopes go to the admin
            // channel, tagged with team, squad and target, so team 1 with squad 2 becomes "[Team
            // US Sq 2]".
            F.Event("player.onChat " + Name + " \"hello all\" all");
            F.Event("player.onChat " + Name + " \"hello team\" team 1");
            F.Event("player.onChat " + Name + " \"hello squad\" squad 1 2");
            F.Event("player.onChat " + Name + " \"hello you\" player Someone");
            F.User.Log.Expect("#pub :[All] " + Name + " (US): hello all");
            F.User.Log.Expect("#admin :[Team US] " + Name + " (US): hello team");
            F.User.Log.Expect("#admin :[Team US Sq 2] " + Name + " (US): hello squad");
            F.User.Log.Expect("#admin :[PM to Someone] " + Name + " (US): hello you");
        }

        [Fact]
        public void Kills_KillTeamKillSuicideAndHeadshot()
        {
            string Us = F.AddPlayer("1"), Us2 = F.AddPlayer("1"), Ru = F.AddPlayer("2");
            F.User.Log.MarkNow();
            // The last argument is the headshot flag, and true adds "(HS)". Killing a player on
            // one's own team is reported as a teamkill. A player killing himself with an empty
            // weapon is reported as suicide.
            F.Event("player.onKill " + Us + " " + Ru + " M16 true");
            F.Event("player.onKill " + Us + " " + Us2 + " M16 false");
            F.Event("player.onKill " + Ru + " " + Ru + " \"\" false");
            F.User.Log.Expect("[Kill] " + Us + " (US) killed " + Ru + " (RU) with a M16 (HS)");
            F.User.Log.Expect("[Kill] " + Us + " (US) teamkilled " + Us2 + " (US) with a M16");
            F.User.Log.Expect("[Kill] " + Ru + " (RU) committed suicide.");
            // The Expects above ensure both of Us's kills were handled, and the teamkill counts
            // too, so Kills is 2.
            PlayerInfo Killer;
            Assert.True(Bot.Game.GetPlayer(Us, out Killer, true));
            Assert.Equal(2, Killer.Kills);
        }

        [Fact]
        public void SpawnTeamChangeAndSquadChange()
        {
            string Name = F.AddPlayer("1");
            F.User.Log.MarkNow();
            F.Event("player.onSpawn " + Name + " 1");
            F.User.Log.Expect("#admin :[Spawn] " + Name + " (US) spawned.");
            // The team change to 2 is reported to Pub as a change to RU.
            F.Event("player.onTeamChange " + Name + " 2 1");
            F.User.Log.Expect("#pub :[TeamChange] " + Name + " (US) changed to team RU.");
            F.Event("player.onSquadChange " + Name + " 2 5");
            PlayerInfo Player;
            // The squad change is checked on the bot's player object. It is polled up to 100 times
            // every 50 ms, about 5 seconds, until SquadId becomes "5".
            Assert.True(Bot.Game.GetPlayer(Name, out Player, true));
            for (int i = 0; i < 100 && Player.SquadId != "5"; i++)
                System.Threading.Thread.Sleep(50);
            Assert.Equal("5", Player.SquadId);
        }

        [Fact]
        public void LevelLoadedAndRoundOver()
        {
            // Three players, to fill the top 3 list of RoundOverPlayers.
            F.AddPlayer("1");
            F.AddPlayer("2");
            F.AddPlayer("2");
            F.User.Log.MarkNow();
            // Team 2 wins, shown as "Team RU won!".
            F.Event("server.onRoundOver 2");
            F.User.Log.Expect("#pub :[RoundOver] The current round on Grand Bazaar (Conquest Large) has ended. Team RU won!");
            F.Event("server.onRoundOverTeamScores");
            F.User.Log.Expect("#pub :[RoundOver] End of round scores are: US(250) RU(180). Target score: 300");
            F.Event("server.onRoundOverPlayers");
            F.User.Log.Expect("#pub :[RoundOver] Top 3 players:");
            F.User.Log.Expect("#pub :[RoundOver] Team Name");
            // Counts the table rows, which are the lines starting with a team tag. It waits up to
            // 10 seconds for 3 rows, then one more second, so the count is exactly 3 and no extra
            // row follows.
            Func<int> Rows = () => F.User.Log.Since("#pub :[RoundOver] ").Count(L => L.Contains("[RoundOver] US ") || L.Contains("[RoundOver] RU "));
            for (int i = 0; i < 200 && Rows() < 3; i++)
                System.Threading.Thread.Sleep(50);
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(3, Rows());
            // The map and mode codes are shown by name, and the rounds value 0 of 2 is shown as
            // "round 1 of 2".
            F.Event("server.onLevelLoaded MP_003 ConquestSmall0 0 2");
            F.User.Log.Expect("#pub :[LevelLoaded] Server has finished loading map Teheran Highway (Conquest), round 1 of 2.");
        }

        [Fact]
        public void InGameAdmin_GoesToAdminNicksAndAnswersThePlayer()
        {
            string Name = F.AddPlayer("1");
            F.User.Log.MarkNow();
            F.ServerOut.MarkNow();
            // "/admin" chat is sent privately to tester, the operator, and the bot answers the
            // player in game.
            F.Event("player.onChat " + Name + " \"/admin need help\" all");
            F.User.Log.Expect("PRIVMSG tester :[Admin] " + Name + " (US): need help");
            F.ServerOut.Expect("<- admin.say " + Name + ", your message has been sent to the admins. player " + Name);
            // A bare /admin with no text gets a usage reply in game instead.
            F.Event("player.onChat " + Name + " /admin all");
            F.ServerOut.Expect("<- admin.say " + Name + ", use '/admin <message>' instead of just '/admin'. player " + Name);
        }

        [Fact]
        public void Timers_ScoreOutputAndUpdateNotice()
        {
            F.AddPlayer("1");
            // The score line is expected from the mark. With ScoreOutputInt 3 it must come within
            // Expect's wait.
            F.User.Log.MarkNow();
            F.User.Log.Expect("#pub :[Score] US(250) RU(180)");
            // Seen searches from the very first line, because the update notice, version 1.0
            // against the served 9.9, may have come before this test started.
            F.User.Log.Seen("#admin :[Update] You are running version 1.0 of BF3Bot. Version 9.9 is now available");
        }
    }
}
