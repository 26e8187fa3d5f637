/*
 * Checks start-up and the calm behaviours: plugin load, config file contents, creature
 * registration and sound lookup, then roaming, avoiding a lit player and stalking an unlit one.
 * Registration is read from LethalLib's Enemies and NetworkPrefabs lists, and the sound lookup is
 * reached by reflection on Sounds.Get in the plugin assembly. Levels use a room with a 4 m
 * ceiling, and node lists steer where the creature roams.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LethalLib.Modules;
using Xunit;

namespace ExampleEnemy.Tests
{
    /// <summary>Jobs 1 to 5: load, configure, roam, shy of light, stalk.</summary>
    public class StartTests
    {
        const string Room = "box 0 -0.5 0 60 1 60\nbox 0 4.5 0 60 1 60\n";

        [Fact]
        public void Load_BindsConfig_LoadsBundleAndSounds_RegistersTheCreature()
        {
            var run = new Run("spawn 0 0 0\nwait 0.1\nstatus\n");
            run.Check(run.Output.Contains("Plugin ExampleEnemy is loaded!"), "loaded");
            // The config file in the run folder's BepInEx/config holds defaults such as
            // DoorOpenTime 2 and SizeFraction 0.8.
            string cfg = File.ReadAllText(Path.Combine(run.Folder, "BepInEx", "config", "ExampleEnemy.cfg"));
            Assert.Contains("DoorOpenTime = 2", cfg);
            Assert.Contains("SizeFraction = 0.8", cfg);
            Assert.Contains("[Size]", cfg);
            // Exactly one enemy is registered, and its prefab is the only network prefab.
            EnemyType type = Assert.Single(Enemies.registeredEnemies).enemy;
            Assert.Equal("ExampleEnemy", type.enemyName);
            Assert.Same(type.enemyPrefab, Assert.Single(NetworkPrefabs.registered));
            Type sounds = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "ExampleEnemy").GetType("ExampleEnemy.Sounds")!;
            MethodInfo get = sounds.GetMethod("Get")!;
            // Every listed sound name resolves; an unknown name returns null.
            foreach (string name in "death hum croak slap step wail sob hurt bite lunge groan thud flicker rage scream".Split(' '))
                Assert.NotNull(get.Invoke(null, new object[] { name }));
            Assert.Null(get.Invoke(null, new object[] { "missing" }));
            Assert.Equal("Roaming", run.Status(0, "state"));

            // Started from the PluginCopy folder, loading logs the custom-assets error and
            // registers nothing, so the list is empty again even though the run above registered
            // one.
            var noBundle = new Run("", null, run.PluginCopy());
            noBundle.Check(noBundle.Output.Contains("[Error  :ExampleEnemy] Failed to load custom assets"), "error logged");
            Assert.Empty(Enemies.registeredEnemies);
        }

        [Fact]
        public void Configure_EditedValuesAreWhatTheCreatureUses()
        {
            var run = new Run(Room + "spawn 0 0 0\nwait 0.5\nstatus\n", "[Size]\nAutoSize = false\nSizeFixed = 1.2\n");
            // With AutoSize false, SizeFixed sets the scale; the file keeps the edit and still
            // lists untouched defaults such as Humming.
            Assert.Equal("1.20", run.Status(0, "scale"));
            string cfg = File.ReadAllText(Path.Combine(run.Folder, "BepInEx", "config", "ExampleEnemy.cfg"));
            Assert.Contains("AutoSize = false", cfg);
            Assert.Contains("Humming = true", cfg);
        }

        [Fact]
        public void Roam_SearchesTheNodesWithFootstepsCroaksAndHum()
        {
            // Snapshots at 3 s and at 25 s.
            var run = new Run(Room + "node 0 0 10\nnode 10 0 10\nspawn 0 0 0\nwait 3\nstatus\nwait 22\nstatus\n");
            Assert.Equal("Roaming", run.Status(0, "state"));
            Assert.InRange(run.Pos(0)[2], 5f, 10f);
            // A product of the two node distances below 30 means at least one of them is under
            // about 5.5 m, because two distances of 5.48 or more give 30 or more.
            Assert.InRange(run.DistanceTo(1, 10f, 10f) * run.DistanceTo(1, 0f, 10f), 0f, 30f);
            run.Check(run.Times("SFX: play step").Length > 10, "footsteps");
            run.Check(run.Times("Voice: play croak").Length > 0, "croaks");
            run.Check(run.Times("LongArmHum: play hum").Any(t => t < 8f), "hum within a few seconds");

            var quiet = new Run(Room + "node 0 0 10\nspawn 0 0 0\nwait 12\n", "[Behaviour]\nHumming = false\n");
            quiet.Check(quiet.Times("play hum").Length == 0, "no hum with Humming false");
        }

        [Fact]
        public void ShyOfLight_MovesToTheNodeFarthestFromALitPlayer()
        {
            // The lit player at z = 6 looks along +z; node (0, 10) is near them and (10, -10) is
            // far, and by 3.5 s the creature is within 2.5 m of the far one.
            var run = new Run(Room + "node 0 0 10\nnode 10 0 -10\nplayer 0 0 6\nlook 0 1.6 30\nflashlight on\nspawn 0 0 0\nwait 3.5\nstatus\n");
            Assert.Equal("Roaming", run.Status(0, "state"));
            Assert.InRange(run.DistanceTo(0, 10f, -10f), 0f, 2.5f);
        }

        [Fact]
        public void Stalk_FollowsAnUnlitPlayerUntilALightDistanceOrLeaving()
        {
            // Unlit player 10 m ahead, snapshots at 1 and 2 s; each variant then adds one change
            // and a snapshot 0.3 s later.
            const string level = Room + "node 0 0 -10\nplayer 0 0 10\nspawn 0 0 0\nwait 1\nstatus\nwait 1\nstatus\n";
            var run = new Run(level + "flashlight on\nwait 0.3\nstatus\n");
            Assert.Equal("Stalking", run.Status(0, "state"));
            // About 2.5 m along z in one second while stalking.
            Assert.InRange(run.Pos(1)[2] - run.Pos(0)[2], 2.4f, 2.6f);
            Assert.Equal("Roaming", run.Status(2, "state"));
            // Moving to z = 25, or leaving, ends the stalk within 0.3 s.
            Assert.Equal("Roaming", new Run(level + "goto 0 0 25\nwait 0.3\nstatus\n").Status(2, "state"));
            Assert.Equal("Roaming", new Run(level + "leave\nwait 0.3\nstatus\n").Status(2, "state"));

            // A light at (1, 2, 10) beside the player keeps the creature from stalking at all.
            var lit = new Run(Room + "node 0 0 -10\nplayer 0 0 10\nlight 1 2 10\nspawn 0 0 0\nwait 1\nstatus\n");
            Assert.Equal("Roaming", lit.Status(0, "state"));
        }
    }
}
