/*
 * Checks how the creature handles doors and ladders. Doorway is a wall at z = 5 with a 1.2 m gap
 * and a node beyond it; TwoFloors has an upper floor whose top is at y = 4 from z = 6.3 on, which
 * a ladder at z = 6 reaching 4 m meets. Doors are judged by slap sounds, door state and hand
 * positions, and ladders by height and the climbing flag.
 */
using System.Linq;
using Xunit;

namespace ExampleEnemy.Tests
{
    /// <summary>Jobs 8 and 9: doors and ladders.</summary>
    public class WorldTests
    {
        // A wall across z = 5 with a 1.2 m doorway, and an AI node beyond it.
        const string Doorway = "box 0 -0.5 0 80 1 80\nbox 0 4.5 0 80 1 80\nbox -10.6 1.5 5 20 3 0.2\nbox 10.6 1.5 5 20 3 0.2\nnode 0 0 12\n";
        // An upper floor 4 m up from z = 6.3 on, a ladder up to it at z = 6, nodes near its foot.
        const string TwoFloors = "box 0 -0.5 0 80 1 80\nbox 0 9.5 0 80 1 80\nbox 0 2 13.15 20 4 13.7\nnode 0 0 1\nnode 4 0 1\nnode 0 4 15\n";

        [Fact]
        public void Door_HandsOnItForDoorOpenTimeThenOpens()
        {
            // DoorOpenTime is 2.5; snapshots come at 1.5, 3 and 5 s.
            var run = new Run(Doorway + "door 0 0 5\nspawn 0 0 0\nwait 1.5\nstatus\nwait 1.5\nstatus\nwait 2\nstatus\n", "[Behaviour]\nDoorOpenTime = 2.5\n");
            float[] slaps = run.Times("play slap");
            float opened = run.Times("Door0: opened").Single();
            Assert.Equal(2, slaps.Length);
            // The open time counts from 0.3 s before the first slap, and the door opens 2.45 to
            // 2.6 s after that point.
            Assert.InRange(opened - (slaps[0] - 0.3f), 2.45f, 2.6f);
            Assert.Equal("closed", run.Status(1, "doors"));
            // It waits in place at the door between 1.5 and 3 s, with its second hand about 1 m
            // up.
            Assert.Equal(run.Pos(0), run.Pos(1));
            Assert.InRange(float.Parse(run.Status(1, "hands").Split(';')[1].Split(',')[1]), 0.9f, 1.1f);
            Assert.Equal("open", run.Status(2, "doors"));
            // By 5 s it has gone through, past z = 6.
            Assert.True(run.Pos(2)[2] > 6f);
        }

        [Fact]
        public void Door_LockedNeverOpens_StunLetsGo()
        {
            var locked = new Run(Doorway + "door 0 0 5 locked\nspawn 0 0 0\nwait 8\nstatus\n");
            Assert.Equal("locked", locked.Status(0, "doors"));
            Assert.Empty(locked.Times("play slap"));

            // A stun at 1.6 s, after the first slap, leaves the door closed and the left hand at z
            // = 4.88, just in front of the wall face at 4.9.
            var stunned = new Run(Doorway + "door 0 0 5\nspawn 0 0 0\nwait 1.6\nstun 1\nwait 0.5\nstatus\n");
            Assert.Single(stunned.Times("play slap"));
            Assert.Equal("closed", stunned.Status(0, "doors"));
            Assert.Equal("-0.56,1.49,4.88", stunned.Status(0, "hands").Split(';')[0]);
        }

        [Fact]
        public void Ladder_RoamingTripUpAndChaseByLadder()
        {
            // With nodes on both floors, after 30 s it is upstairs at y = 4 and off the ladder;
            // its first slap comes between 10 and 25 s.
            var roam = new Run(TwoFloors + "ladder 0 0 6 4\nspawn 0 0 2\nwait 30\nstatus\n");
            Assert.Equal(4f, roam.Pos(0)[1], 2);
            Assert.Equal("false", roam.Status(0, "climbing"));
            Assert.InRange(roam.Times("play slap").First(), 10f, 25f);

            // A player upstairs makes it stalk by 2 s; at 2.5 s it is climbing and has risen about
            // 1.3 m in 0.5 s.
            var chase = new Run(TwoFloors + "ladder 0 0 6 4\nplayer 0 4 9\nspawn 0 0 2\nwait 2\nstatus\nwait 0.5\nstatus\n");
            Assert.Equal("Stalking", chase.Status(0, "state"));
            Assert.Equal("true", chase.Status(1, "climbing"));
            Assert.Equal(1.3f, chase.Pos(1)[1] - chase.Pos(0)[1], 1);
        }

        [Fact]
        public void Ladder_NotUsedWhenOffOrWithoutLanding_DropsToTheLowEndWhenKilled()
        {
            // ClimbLadders false keeps it on the ground floor at y = 0.
            var off = new Run(TwoFloors + "ladder 0 0 6 4\nplayer 0 4 9\nspawn 0 0 2\nwait 4\nstatus\n", "[Behaviour]\nClimbLadders = false\n");
            Assert.Equal("false", off.Status(0, "climbing"));
            Assert.Equal(0f, off.Pos(0)[1]);

            // A ladder given 7 instead of 4 does not meet the landing, and no slap is heard.
            var noLanding = new Run(TwoFloors + "ladder 0 0 6 7\nplayer 0 4 9\nspawn 0 0 2\nwait 4\nstatus\n");
            Assert.Empty(noLanding.Times("play slap"));

            // A nearer ladder down to a basement leads away from the target upstairs.
            var away = new Run("box 0 -4.5 -10 20 1 10\nbox 0 -0.5 10 20 1 30\nbox 0 9.5 0 80 1 80\nbox 0 2 13.15 20 4 13.7\n"
                + "ladder 0 -4 -5.3 0\nladder 0 0 6 4\nplayer 0 4 9\nspawn 0 0 -2\nwait 1\nstatus\nwait 5\nstatus\n");
            Assert.True(away.Pos(0)[2] > -1f && away.Pos(0)[1] == 0f, "walks toward the ladder up");
            Assert.Equal(4f, away.Pos(1)[1], 1);

            // Killed at 2.5 s while climbing, it ends at y = 0 between z = 4 and 5.5, short of the
            // ladder at z = 6.
            var killed = new Run(TwoFloors + "ladder 0 0 6 4\nplayer 0 4 9\nspawn 0 0 2\nwait 2.5\nhit 10\nwait 0.1\nstatus\n");
            Assert.Equal("true", killed.Status(0, "dead"));
            Assert.Equal(0f, killed.Pos(0)[1]);
            Assert.InRange(killed.Pos(0)[2], 4f, 5.5f);
        }
    }
}
