/*
 * Covers the creature's effect on facility power, its health, stun and death, and its sound timing
 * and clip fallbacks. LightsOut runs report lights as on/total in status, listen for breaker hum
 * events, and kill the creature with hit 8, which the stun test shows is its full health. The
 * sounds test rewrites a copy of the built modassets list to drop and rename clips, then reruns
 * from that copy.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ExampleEnemy.Tests
{
    /// <summary>Jobs 14, 15 and 16: lights out; hit, stun and death; sounds.</summary>
    public class LifeTests
    {
        const string Room = "box 0 -0.5 0 80 1 80\nbox 0 4.5 0 80 1 80\nnode 0 0 -10\nnode 10 0 -10\n";
        /// <summary>
        /// Two lights; a run that adds a third reports totals of 3.
        /// </summary>
        const string Facility = Room + "light 20 3 20\nlight -20 3 20\n";
        const string LightsOut = "[Behaviour]\nLightsOut = true\n";

        [Fact]
        public void LightsOut_PowerGoesOffAtSpawnAndComesBackAtDeath()
        {
            // With a breaker, an apparatus and a light beside the player, power is cut at spawn,
            // the creature still stalks, and hit 8 at 0.5 s kills it.
            var run = new Run(Facility + "breaker 0\napparatus\nplayer 0 0 10\nlight 1 2 10\nspawn 0 0 0\nwait 0.5\nstatus\nhit 8\nwait 0.1\nstatus\n", LightsOut);
            Assert.Equal("0/3", run.Status(0, "lights"));
            Assert.Equal("Stalking", run.Status(0, "state"));
            Assert.Single(run.Times("BreakerBox: stop breakerhum"));
            Assert.Equal("3/3", run.Status(1, "lights"));
            // The breaker hum restarts at the moment of death.
            Assert.Equal(run.Times("dies").Single(), run.Times("BreakerBox: play breakerhum").Last());

            // Without LightsOut nothing is switched off.
            var off = new Run(Facility + "spawn 0 0 0\nwait 0.5\nstatus\n");
            Assert.Equal("2/2", off.Status(0, "lights"));
            Assert.Empty(off.Times("lights off"));
        }

        [Theory]
        [InlineData("apparatus\nspawn 0 0 0\nwait 0.2\npull\n")]
        [InlineData("breaker 1\nspawn 0 0 0\nwait 0.2\n")]
        [InlineData("breaker one\nbreaker 1\nspawn 0 0 0\nwait 0.2\n")]
        [InlineData("spawn 0 0 0\nwait 0.2\nspawn 5 0 0\nwait 0.2\n")]
        public void LightsOut_PowerStaysOffWhenTakenBrokenOrOffBefore(string cases)
        {
            // In every case the power is off, or its source is gone, before death, so the lights
            // stay at 0/2 and no lights-on event follows; a bad breaker line before a valid one
            // does not change this.
            var run = new Run(Facility + cases + "hit 8\nwait 0.1\nstatus\n", LightsOut);
            Assert.Equal("true", run.Status(0, "dead"));
            Assert.Equal("0/2", run.Status(0, "lights"));
            Assert.Empty(run.Times("lights on"));
        }

        [Fact]
        public void Hit_Stun_Die()
        {
            var run = new Run(Room + "spawn 0 0 0\nwait 0.5\nhit 3\nstun 1.5\nwait 0.1\nstatus\nwait 1.3\nstatus\nwait 0.6\nstatus\nwait 5\nhit 5\nwait 0.1\nstatus\n");
            // Full health is 8: hit 3 leaves 5.
            Assert.Equal("5", run.Status(0, "hp"));
            Assert.Equal(0.5f, run.Times("play hurt").First());
            // Stunned at 0.5 s for 1.5 s, it does not move between the snapshots at 0.6 and 1.9 s
            // and is moving again by 2.5 s.
            Assert.Equal(run.Pos(0), run.Pos(1));
            Assert.NotEqual(run.Pos(1), run.Pos(2));
            // hit 5 at 7.5 s takes the remaining 5 points, and health stops at 0.
            Assert.Equal("true", run.Status(3, "dead"));
            Assert.Equal("0", run.Status(3, "hp"));
            float died = run.Times("dies").Single();
            Assert.Contains(died, run.Times("Voice: play death"));
            Assert.Equal(died, run.Times("LongArmHum: stop hum").Single());
        }

        [Fact]
        public void Sounds_FootstepsByDistance_FallbacksForMissingClips()
        {
            var run = new Run(Room + "spawn 0 0 0\nwait 3\n");
            float[] steps = run.Times("SFX: play step");
            // Footsteps settle at about 0.4 s apart; the first gap is left out of the check.
            Assert.All(steps.Zip(steps.Skip(1), (a, b) => b - a).Skip(1), gap => Assert.InRange(gap, 0.38f, 0.42f));

            string folder = run.PluginCopy();
            // Drops the death clip, replaces the scream clip with one named oldscream, and points
            // the ExampleEnemyAI line's screamSFX at it.
            File.WriteAllLines(Path.Combine(folder, "modassets"), File.ReadAllLines(Path.Combine(Run.Built, "modassets"))
                .Where(l => !l.StartsWith("clip death"))
                .Select(l => l.StartsWith("clip scream") ? "clip oldscream 1.5" : l.Contains("ExampleEnemyAI") ? l + " screamSFX=oldscream" : l));
            var missing = new Run(Room + "player 0 0 10\nspawn 0 0 0\nwait 0.5\naim\nflashlight on\nwait 1\nhit 8\nwait 0.1\nstatus\n", null, folder);
            // The renamed scream still plays once on the flash, and death goes ahead with no death
            // clip.
            Assert.Single(missing.Times("Voice: play oldscream"));
            Assert.Equal("true", missing.Status(0, "dead"));
            Assert.Empty(missing.Times("play death"));
        }
    }
}
