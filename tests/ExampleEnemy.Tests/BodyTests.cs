/*
 * Checks the creature's body against level geometry: its scale following the ceiling height,
 * ducking under a low lintel, bracing its hands on corridor walls, and a nearby flashlight bulb
 * flickering. Box lines give a centre and then a size, so box 0 4 -10 40 1 40 has its underside at
 * 3.5 m and ends at z = 10. The tests take status snapshots at fixed intervals and turn snapshot
 * indices into times to find when a value changes.
 */
using System.Linq;
using Xunit;

namespace ExampleEnemy.Tests
{
    /// <summary>Jobs 10 to 13: size, duck, wall crawl and flicker.</summary>
    public class BodyTests
    {
        const string Floor = "box 0 -0.5 0 80 1 80\n";
        // A 3.5 m ceiling up to z = 10 and a 5.5 m one beyond it.
        const string TwoCeilings = Floor + "box 0 4 -10 40 1 40\nbox 0 6 30 40 1 40\n";

        /// <summary>
        /// Builds repeated wait/status pairs, so snapshot i is taken at (i + 1) x seconds;
        /// Every(0.2f, 30) covers 6 s.
        /// </summary>
        static string Every(float seconds, int times) => string.Concat(Enumerable.Repeat($"wait {seconds}\nstatus\n", times));

        [Fact]
        public void Size_FollowsTheCeilingAfterTheValueHolds()
        {
            // Spawns under the 3.5 m ceiling and walks toward the node at z = 20, under the 5.5 m
            // ceiling.
            var grow = new Run(TwoCeilings + "node 0 0 20\nspawn 0 0 0\n" + Every(0.2f, 30));
            Assert.Equal("1.09", grow.Status(0, "scale"));
            // Index of the first snapshot past z = 10, under the higher ceiling; multiplying an
            // index gap by 0.2 turns it into seconds.
            int under = grow.Statuses.Select((s, i) => i).First(i => grow.Pos(i)[2] >= 10f);
            int first = grow.Statuses.Select((s, i) => i).First(i => grow.Status(i, "scale") != "1.09");
            int full = grow.Statuses.Select((s, i) => i).First(i => grow.Status(i, "scale") == "1.40");
            // The scale holds for 1 to 1.8 s after the ceiling changes, then moves from 1.09 to
            // 1.40 within a further 0.2 to 0.6 s.
            Assert.InRange((first - under) * 0.2f, 1f, 1.8f);
            Assert.InRange((full - first) * 0.2f, 0.2f, 0.6f);

            var shrink = new Run(TwoCeilings + "node 0 0 0\nspawn 0 0 20\n" + Every(0.2f, 35));
            Assert.Equal("1.40", shrink.Status(0, "scale"));
            under = shrink.Statuses.Select((s, i) => i).First(i => shrink.Pos(i)[2] < 10f);
            first = shrink.Statuses.Select((s, i) => i).First(i => shrink.Status(i, "scale") != "1.40");
            // Shrinking waits longer than growing, 2.5 to 3.3 s, and by 7 s the scale is back at
            // 1.09.
            Assert.InRange((first - under) * 0.2f, 2.5f, 3.3f);
            Assert.Equal("1.09", shrink.Status(34, "scale"));
        }

        [Fact]
        public void Size_ClampsAndFallsBackToSizeFixed()
        {
            // With SizeMin above SizeMax the result is SizeMin, 1.10.
            var inverted = new Run(TwoCeilings + "spawn 0 0 0\nwait 0.1\nstatus\n", "[Size]\nSizeMin = 1.1\nSizeMax = 0.9\n");
            Assert.Equal("1.10", inverted.Status(0, "scale"));
            // With no ceiling box at all the scale is 1.20.
            var open = new Run(Floor + "spawn 0 0 0\nwait 0.1\nstatus\n");
            Assert.Equal("1.20", open.Status(0, "scale"));
        }

        [Fact]
        public void Duck_UnderALintelWithHandsBracedOnTheFrame()
        {
            // The two walls at z = 5 leave a gap from x = -0.6 to 0.6, and the lintel spans y 2.2
            // to 4.0, so the doorway is 1.2 m wide and 2.2 m high.
            var run = new Run(Floor + "box 0 4.5 0 80 1 80\nbox -10.6 2 5 20 4 0.2\nbox 10.6 2 5 20 4 0.2\nbox 0 3.1 5 1.2 1.8 0.2\nnode 0 0 12\nspawn 0 0 0\n"
                + Every(0.2f, 7) + "wait 3\nstatus\n");
            Assert.Equal("1.36", run.Status(0, "hips"));
            // Snapshot 6, at 1.4 s, catches the pass underneath: the hips drop from 1.36 to below
            // 0.8, and the hands sit at x = -0.49 and 0.49, inside the frame edges at 0.6.
            Assert.True(run.Number(6, "hips") < 0.8f, "ducked");
            string[] hands = run.Status(6, "hands").Split(';');
            Assert.Equal("-0.49", hands[0].Split(',')[0]);
            Assert.Equal("0.49", hands[1].Split(',')[0]);
            Assert.Single(run.Times("play slap"));
            // Standing hip height is back by the last snapshot at 4.4 s.
            Assert.Equal("1.36", run.Status(7, "hips"));
        }

        [Fact]
        public void WallCrawl_HandsStepAlongTheCorridorWalls()
        {
            // The walls fill x -2.5 to -1.5 and 1.5 to 2.5 over z 10 to 20; snapshots come at 2,
            // 3, 4.5 and 8.5 s.
            var run = new Run(Floor + "box 0 4.5 0 80 1 80\nbox -2 1.5 15 1 3 10\nbox 2 1.5 15 1 3 10\nnode 0 0 25\nspawn 0 0 0\nwait 2\nstatus\nwait 1\nstatus\nwait 1.5\nstatus\nwait 4\nstatus\n");
            Assert.Equal("false", run.Status(0, "wallcrawl"));
            Assert.Equal("true", run.Status(1, "wallcrawl"));
            Assert.Equal("true", run.Status(2, "wallcrawl"));
            // The left hand is the first ';' entry after hands=; both middle snapshots hold it at
            // x = -1.25 but at different points, so it stepped along the wall.
            string[] left = run.Statuses.Skip(1).Take(2).Select(s => s.Split("hands=")[1].Split(';')[0]).ToArray();
            Assert.All(left, hand => Assert.StartsWith("-1.25,", hand));
            Assert.NotEqual(left[0], left[1]);
            Assert.True(run.Times("play slap").Length >= 4);
            Assert.Equal("false", run.Status(3, "wallcrawl"));
        }

        [Fact]
        public void Flicker_BulbBlinksWithABuzzAndGetsItsBrightnessBack()
        {
            // The beam goes on at 0.5 s, pointed at the creature 10 m away.
            const string level = Floor + "box 0 4.5 0 80 1 80\nnode 0 0 -10\nplayer 0 0 10\nspawn 0 0 0\nwait 0.5\naim\nflashlight on\n";
            // Eight snapshots 0.04 s apart catch the bulb both dark and at full 2.00; the player
            // then looks away, and snapshot 9 at 1.32 s reads full brightness again.
            var run = new Run(level + Every(0.04f, 8) + "look 0 1.6 30\nwait 0.2\nstatus\nwait 0.3\nstatus\n");
            string[] levels = run.Statuses.Take(8).Select((s, i) => run.Status(i, "flashlight")).ToArray();
            Assert.Contains("0.00", levels);
            Assert.Contains("2.00", levels);
            float[] buzz = run.Times("Flashlight: play flicker");
            // Flicker buzzes repeat about 0.43 s apart.
            Assert.InRange(buzz[1] - buzz[0], 0.41f, 0.45f);
            Assert.Equal("2.00", run.Status(9, "flashlight"));

            // Switching the beam off at 0.62 s, mid-flicker, gives full intensity by 0.66 s.
            var off = new Run(level + "wait 0.12\nflashlight off\nwait 0.04\nstatus\n");
            Assert.Equal("2.00", off.Status(0, "flashlight"));

            var destroyed = new Run(level + "wait 0.1\nstatus\n");
            Assert.Equal("0.00", destroyed.Status(0, "flashlight"));
            // Destroying the creature while the bulb reads 0.00 puts the intensity back at 2.
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<EnemyAI>().gameObject);
            Assert.Equal(2f, UnityEngine.Object.FindObjectOfType<FlashlightItem>().flashlightBulb.intensity);
        }
    }
}
