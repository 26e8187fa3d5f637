/*
 * Drives scripted runs of the creature against one or two players to check how it reacts to a
 * flashlight beam and how its two attacks behave. Each test builds a level script from box, node,
 * player and spawn lines followed by timed commands, can add config text, and then reads the event
 * times and status snapshots that Run reports. Fleeing, rage and the flash count are checked
 * first; bite and lunge timing, damage and the need for a clear line come after.
 */
using System.Linq;
using Xunit;

namespace ExampleEnemy.Tests
{
    /// <summary>Jobs 6 and 7: flashed, fleeing and enraged; bites and lunges.</summary>
    public class AttackTests
    {
        /// <summary>
        /// Floor slab plus a ceiling whose underside is at 4 m; every level here starts with it.
        /// </summary>
        const string Room = "box 0 -0.5 0 80 1 80\nbox 0 4.5 0 80 1 80\n";
        // An unlit player 10 m ahead of the spawn is stalked; a second player stays far away.
        const string Level = Room + "node 0 0 -4\nplayer 0 0 10\nplayer 30 0 30\nspawn 0 0 0\nwait 0.5\naim\n";

        [Fact]
        public void Flash_ScreamsFreezesFleesAndRoamsAgain()
        {
            // The beam goes on at 0.5 s and the four snapshots come at 1.5, 1.9, 3.9 and 4.4 s, so
            // the first pair brackets the freeze and the second pair brackets the flight.
            var run = new Run(Room + "node 0 0 -20\nnode 20 0 -20\nplayer 0 0 10\nspawn 0 0 0\nwait 0.5\naim\nflashlight on\n"
                + "wait 1\nstatus\nwait 0.4\nstatus\nwait 2\nstatus\nwait 0.5\nstatus\nflashlight off\nwait 5\n");
            float flash = run.Times("play scream").Single();
            // The reaction comes 0.1 to 0.3 s after the beam goes on at 0.5 s.
            Assert.InRange(flash, 0.6f, 0.8f);
            Assert.Equal(flash, run.Times("camera shake Small").Single());
            Assert.Equal(flash, run.Times("state Fleeing").Single());
            Assert.Equal(run.Pos(0), run.Pos(1));
            // About 4 m covered between the snapshots at 3.9 and 4.4 s, roughly 8 m/s while
            // fleeing.
            Assert.InRange(run.DistanceTo(3, run.Pos(2)[0], run.Pos(2)[2]), 3.8f, 4.1f);
            // Roaming returns about 6.3 s after the flash, which is after the beam was switched
            // off at 4.4 s.
            Assert.InRange(run.Times("state Roaming").Last() - flash, 6.25f, 6.4f);

            // An aim refused for want of a player does not turn the camera once one stands there.
            var refused = new Run(Room + "node 0 0 -20\nspawn 0 0 0\naim\nplayer 0 0 10\nflashlight on\nwait 2\n");
            refused.Check(refused.Output.Contains("malformed command: aim") && refused.Times("play scream").Length == 0, "no flash");
        }

        [Fact]
        public void Flash_CountsAgainOnlyAfterTheBeamWasOffLongEnough()
        {
            const string config = "[Behaviour]\nFlashesUntilRage = 2\n";
            // Together with the next run, this puts the dark time needed between 0.4 and 0.7 s:
            // the beam is on from 0.5 to 2.0 s and then back on after the gap.
            var held = new Run(Level + "flashlight on\nwait 1.5\nflashlight off\nwait 0.4\nflashlight on\nwait 3\n", config);
            held.Check(held.Times("play scream").Length == 1 && held.Times("play rage").Length == 0, "a beam back after 0.4 s does not count");

            var released = new Run(Level + "flashlight on\nwait 1.5\nflashlight off\nwait 0.7\nflashlight on\nwait 3\n", config);
            released.Check(released.Times("play rage").Length == 1 && released.Times("state Enraged").Length == 1, "second flash enrages");

            // With FlashesUntilRage 0 there is no scream at all, and the first flash goes straight
            // to rage.
            var first = new Run(Level + "flashlight on\nwait 1\n", "[Behaviour]\nFlashesUntilRage = 0\n");
            first.Check(first.Times("play scream").Length == 0 && first.Times("play rage").Length == 1, "0 enrages on the first flash");
        }

        [Fact]
        public void Rage_ChasesTheFlasherWailingUntilItIsDead()
        {
            // The beam is on at 0.5 s and off at 1.0 s, snapshots come at 2.3 and 2.6 s, then the
            // player runs to z = 35 and the last snapshot comes at 11.6 s.
            var run = new Run(Level + "flashlight on\nwait 0.5\nflashlight off\nwait 1.3\nstatus\nwait 0.3\nstatus\ngoto 0 0 35\nwait 9\nstatus\n",
                "[Behaviour]\nFlashesUntilRage = 1\n");
            float rage = run.Times("play rage").Single();
            Assert.Equal(rage, run.Times("camera shake Big").First());
            Assert.Equal("Enraged", run.Status(0, "state"));
            Assert.InRange(rage, 0.6f, 0.8f);
            // About 2.85 m along z in 0.3 s, roughly 9.5 m/s while enraged, against about 2.5 m/s
            // while stalking in StartTests.
            Assert.InRange(run.Pos(1)[2] - run.Pos(0)[2], 2.75f, 2.95f);
            float killed = run.Times("player 0: killed").Single();
            Assert.Single(run.Times("play bite"));
            // The first sob follows the first wail by about 2.3 s, and the wailing starts before
            // the kill.
            Assert.InRange(run.Times("play sob").First() - run.Times("play wail").First(), 2.2f, 2.4f);
            Assert.True(run.Times("play wail").Length > 1 && run.Times("play sob").First() < killed);
            // Once the flasher is dead the creature roams again, and the far second player still
            // has full health.
            Assert.Equal("Roaming", run.Status(2, "state"));
            Assert.Equal("dead,100", run.Status(2, "players"));
        }

        [Fact]
        public void Bite_Deals30AndWaits16Seconds()
        {
            // With LungeChance 0 only bites happen; the snapshot comes at 6 s.
            var run = new Run(Level + "wait 5.5\nstatus\n", "[Behaviour]\nLungeChance = 0\n");
            float[] bites = run.Times("play bite");
            // Damage lands 0.34 s after the bite sound, checked to two decimals.
            Assert.Equal(bites[0] + 0.34f, run.Times("player 0: 30 damage").First(), 2);
            Assert.InRange(bites[1] - bites[0], 1.6f, 1.7f);
            // Health of 40 means exactly two bites landed: 100 - 2 x 30.
            Assert.Equal("40,100", run.Status(0, "players"));
        }

        [Fact]
        public void Lunge_Deals50RecoversAndNeedsAClearLine()
        {
            var run = new Run(Level + "wait 8\nstatus\n", "[Behaviour]\nLungeChance = 1\n");
            // With LungeChance 1 the first attack is a lunge, and the thud, the 50 damage and the
            // big shake all land 0.68 s after it.
            float lunge = run.Times("play lunge").Single();
            Assert.Equal(lunge + 0.68f, run.Times("play thud").Single(), 2);
            Assert.Equal(lunge + 0.68f, run.Times("player 0: 50 damage").Single(), 2);
            Assert.Contains(lunge + 0.68f, run.Times("camera shake Big"));
            // Recovery: no bite in the 3.8 s after the lunge and no further lunge for 10 s.
            Assert.DoesNotContain(run.Times("play bite"), t => t < lunge + 3.8f);
            Assert.NotEmpty(run.Times("play bite"));
            Assert.DoesNotContain(run.Times("play lunge"), t => t > lunge && t < lunge + 10f);

            // The player steps to z = 30 at 3.2 s, so the lunge deals no damage and two groans
            // about 1.9 s apart follow.
            var miss = new Run(Level + "wait 2.7\ngoto 0 0 30\nwait 8\n", "[Behaviour]\nLungeChance = 1\n");
            float missed = miss.Times("play lunge").Single();
            float[] groans = miss.Times("play groan");
            Assert.Equal(2, groans.Length);
            Assert.InRange(groans[1] - groans[0], 1.85f, 1.95f);
            Assert.Empty(miss.Times("damage"));

            // A bar at 1 m between the creature and the player: no lunge, only a bite.
            var blocked = new Run(Room + "box 0 0.6 9 0.2 1.2 0.2\n" + Level.Substring(Room.Length) + "wait 5\n", "[Behaviour]\nLungeChance = 1\n");
            blocked.Check(blocked.Times("play lunge").Length == 0 && blocked.Times("play bite").Length > 0, "bite, not lunge");
        }
    }
}
