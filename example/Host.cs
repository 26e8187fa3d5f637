/*
 * Drives a headless run of the plug-in from a text script. Run clears static state, creates the
 * round, network and HUD managers, and loads every plug-in DLL so that their Awake methods
 * register enemies. It then passes each line that is neither blank nor a # comment to Command.
 * Command builds level pieces and players, spawns the first registered enemy and acts on it,
 * sharing the players, doors, creature and aim flag as state; wait steps Engine in fixed frames
 * and status prints one summary line. A player must come before commands on the local player, and
 * spawn before hit, stun or aim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx does, lays out a level from typed commands,
    /// spawns the creature through what the plug-in registered and runs frames.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Length of one simulated frame. "wait 1" gives Math.Round(1 / 0.02) = 50 frames, while
        /// "wait 0.01" gives 0.5, which Math.Round takes to 0, so no frame runs.
        /// </summary>
        const float FrameTime = 0.02f;
        readonly List<PlayerControllerB> players = new();
        readonly List<DoorLock> doors = new();
        EnemyAI? creature;
        /// <summary>
        /// Set by aim and cleared by look; while it is set, wait turns the camera to the creature's
        /// chest before every frame.
        /// </summary>
        bool aim;

        PlayerControllerB? Local => GameNetworkManager.Instance.localPlayerController;

        /// <summary>Runs the commands; the plug-ins are loaded from BepInEx/plugins beside this program unless another folder is given.</summary>
        public static void Run(TextReader input, string? pluginFolder = null)
        {
            // Engine state and the LethalLib registries are static and outlive a Run, so they are
            // cleared first; otherwise a second Run would spawn the enemy registered by the first.
            Engine.Reset();
            Enemies.registeredEnemies.Clear();
            NetworkPrefabs.registered.Clear();
            var host = new Host();
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            Chainloader.LoadPlugins(pluginFolder ?? Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                // A null separator splits on any run of whitespace, so "box 0 0 0  2 3 4" gives
                // seven words however it is spaced.
                string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                try
                {
                    if (!host.Command(words)) Console.WriteLine($"unknown command: {line.Trim()}");
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
                {
                    Console.WriteLine($"malformed command: {line.Trim()} ({e.Message})");
                }
            }
        }

        static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads three numbers starting at word i. For "box 0 0 0 2 3 4", At(w) is the position (0,
        /// 0, 0) and At(w, 4) is the size (2, 3, 4).
        /// </summary>
        static Vector3 At(string[] w, int i = 1) => new(F(w[i]), F(w[i + 1]), F(w[i + 2]));
        static bool OnOff(string text) => text == "on" ? true : text == "off" ? false : throw new FormatException("on or off");

        PlayerControllerB NeedLocal() => Local ?? throw new InvalidOperationException("no player yet");
        EnemyAI NeedCreature() => creature ?? throw new InvalidOperationException("no creature spawned");

        static GameObject Place(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go;
        }

        static void Box(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        bool Command(string[] w)
        {
            switch (w[0])
            {
                case "box":
                    Box(Place("Box", At(w)), Vector3.zero, At(w, 4));
                    break;
                case "node":
                    // EnemyAI.Start gathers nodes by this tag into allAINodes, so the search sees
                    // only nodes placed before that.
                    Place("AINode", At(w)).tag = "AINode";
                    break;
                case "light":
                    // Lights go into allPoweredLights, the list that TurnOnAllLights switches and
                    // status counts.
                    RoundManager.Instance.allPoweredLights.Add(Place("Light", At(w)).AddComponent<Light>());
                    break;
                case "door":
                    GameObject door = Place("Door" + doors.Count, At(w));
                    // A 1.2 by 2.2 by 0.2 collider is raised by 1.1, so its bottom rests on the
                    // given point.
                    Box(door, new Vector3(0f, 1.1f, 0f), new Vector3(1.2f, 2.2f, 0.2f));
                    DoorLock doorLock = door.AddComponent<DoorLock>();
                    // Only a fifth word of exactly locked locks the door, as in "door 3 0 5
                    // locked"; any other fifth word, or none, leaves it unlocked.
                    doorLock.isLocked = w.Length > 4 && w[4] == "locked";
                    doors.Add(doorLock);
                    break;
                case "ladder":
                    GameObject ladder = Place("Ladder", At(w));
                    var trigger = ladder.AddComponent<InteractTrigger>();
                    trigger.isLadder = true;
                    trigger.bottomOfLadderPosition = ladder.transform;
                    // The top keeps the bottom's x and z and takes its height from the fourth
                    // number, so "ladder 2 0 4 6" runs from (2, 0, 4) to (2, 6, 4).
                    trigger.topOfLadderPosition = Place("LadderTop", new Vector3(F(w[1]), F(w[4]), F(w[3]))).transform;
                    trigger.ladderPlayerPositionNode = ladder.transform;
                    break;
                case "apparatus":
                    Place("Apparatus", Vector3.zero).AddComponent<LungProp>().isLungDocked = true;
                    break;
                case "pull":
                    foreach (LungProp lung in UnityEngine.Object.FindObjectsOfType<LungProp>()) lung.isLungDocked = false;
                    break;
                case "breaker":
                    int levers = int.Parse(w[1], CultureInfo.InvariantCulture);
                    BreakerBox breaker = Place("BreakerBox", Vector3.zero).AddComponent<BreakerBox>();
                    breaker.leversSwitchedOff = levers;
                    breaker.breakerBoxHum = breaker.gameObject.AddComponent<AudioSource>();
                    breaker.breakerBoxHum.clip = new AudioClip("breakerhum", 2f);
                    breaker.breakerBoxHum.loop = true;
                    // The hum starts only when no lever is off, so "breaker 0" hums and "breaker
                    // 2" is silent.
                    if (breaker.leversSwitchedOff == 0) breaker.breakerBoxHum.Play();
                    break;
                case "player":
                    AddPlayer(At(w));
                    break;
                case "goto":
                    NeedLocal().transform.position = At(w);
                    break;
                case "look":
                    LookAt(At(w));
                    aim = false;
                    break;
                case "aim":
                    NeedCreature();
                    LookAt(Chest());
                    aim = true;
                    break;
                case "flashlight":
                    // Sets only the held item's isBeingUsed flag; the bulb's intensity is left as
                    // it is.
                    NeedLocal().currentlyHeldObjectServer.isBeingUsed = OnOff(w[1]);
                    break;
                case "helmet":
                    NeedLocal().helmetLight.enabled = OnOff(w[1]);
                    break;
                case "leave":
                    NeedLocal().isInsideFactory = false;
                    break;
                case "spawn":
                    // Always spawns the first registered enemy. With none registered, First throws
                    // InvalidOperationException and the line is reported as malformed.
                    EnemyType type = Enemies.registeredEnemies.First().enemy;
                    creature = UnityEngine.Object.Instantiate(type.enemyPrefab, At(w), Quaternion.identity).GetComponent<EnemyAI>();
                    Debug.Log($"spawned {type.enemyName}");
                    break;
                case "hit":
                    NeedCreature().HitEnemy(int.Parse(w[1], CultureInfo.InvariantCulture), Local, true);
                    break;
                case "stun":
                    NeedCreature().SetEnemyStunned(true, F(w[1]), Local);
                    break;
                case "wait":
                    for (int frames = (int)Math.Round(F(w[1]) / FrameTime); frames > 0; frames--)
                    {
                        // Re-aiming before each frame keeps the camera on the chest while the
                        // creature moves.
                        if (aim && creature != null) LookAt(Chest());
                        Engine.Frame(FrameTime);
                    }
                    break;
                case "status":
                    Console.WriteLine(Status());
                    break;
                default:
                    return false;
            }
            return true;
        }

        void AddPlayer(Vector3 position)
        {
            GameObject go = Place("Player" + players.Count, position);
            var player = go.AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)players.Count;
            // The camera is placed 1.6 above the player's position and made a child of the player.
            GameObject camera = Place("Camera", position + Vector3.up * 1.6f);
            camera.transform.SetParent(go.transform, true);
            player.gameplayCamera = camera.AddComponent<Camera>();
            player.helmetLight = camera.AddComponent<Light>();
            player.helmetLight.enabled = false;
            GameObject item = Place("Flashlight", position);
            item.transform.SetParent(go.transform, true);
            var flashlight = item.AddComponent<FlashlightItem>();
            flashlight.flashlightBulb = item.AddComponent<Light>();
            // The bulb starts at intensity 2 and the glow at 0.5; status reports the bulb's
            // intensity.
            flashlight.flashlightBulb.intensity = 2f;
            flashlight.flashlightBulbGlow = Place("Glow", position).AddComponent<Light>();
            flashlight.flashlightBulbGlow.transform.SetParent(item.transform, true);
            flashlight.flashlightBulbGlow.intensity = 0.5f;
            flashlight.flashlightAudio = item.AddComponent<AudioSource>();
            player.currentlyHeldObjectServer = flashlight;
            player.ItemSlots[0] = flashlight;
            players.Add(player);
            // The array is rebuilt on every add, so allPlayerScripts always matches players.
            StartOfRound.Instance.allPlayerScripts = players.ToArray();
            if (Local == null) GameNetworkManager.Instance.localPlayerController = player;
        }

        void LookAt(Vector3 point)
        {
            Transform camera = NeedLocal().gameplayCamera.transform;
            camera.rotation = Quaternion.LookRotation(point - camera.position);
        }

        /// <summary>
        /// Searches every child transform, inactive ones too, and returns the first with exactly
        /// that name, or null.
        /// </summary>
        Transform? Bone(string boneName) =>
            NeedCreature().GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);

        Vector3 Chest() => Bone("Chest")!.position;

        static string V(Vector3 v) => v.ToString();

        /// <summary>
        /// Reads a public instance field of the creature's concrete type by name, for fields that
        /// EnemyAI does not declare; a missing field gives null.
        /// </summary>
        object? Field(string fieldName) =>
            creature!.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(creature);

        string Status()
        {
            // Builds one space-separated line that starts with the time to two decimals, as in
            // status t=1.00; the creature's part is left out until something is spawned.
            var text = new List<string> { string.Format(CultureInfo.InvariantCulture, "status t={0:F2}", Time.time) };
            if (creature != null)
            {
                Transform root = creature.transform;
                // The name of the current state, or none when there are no states or the index
                // lies outside them.
                text.Add("state=" + (creature.enemyBehaviourStates?.ElementAtOrDefault(creature.currentBehaviourStateIndex)?.name ?? "none"));
                text.Add("pos=" + V(root.position));
                text.Add($"hp={creature.enemyHP} dead={creature.isEnemyDead.ToString().ToLowerInvariant()}");
                text.Add(string.Format(CultureInfo.InvariantCulture, "scale={0:F2} hips={1:F2}",
                    creature.creatureAnimator.transform.localScale.x, Bone("Hips")!.position.y - root.position.y));
                text.Add($"hands={V(((Transform)Field("leftHandTarget")!).position)};{V(((Transform)Field("rightHandTarget")!).position)}");
                text.Add($"wallcrawl={Field("isWallCrawling")!.ToString()!.ToLowerInvariant()} climbing={creature.inSpecialAnimation.ToString().ToLowerInvariant()}");
            }
            FieldInfo opened = typeof(DoorLock).GetField("isDoorOpened", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // Open takes precedence over locked, so each door shows as open, locked or closed, in
            // the order the doors were added.
            text.Add("doors=" + string.Join(",", doors.Select(d => (bool)opened.GetValue(d)! ? "open" : d.isLocked ? "locked" : "closed")));
            List<Light> lights = RoundManager.Instance.allPoweredLights;
            text.Add($"lights={lights.Count(l => l.enabled)}/{lights.Count}");
            if (Local != null)
                text.Add(string.Format(CultureInfo.InvariantCulture, "flashlight={0:F2}", ((FlashlightItem)Local.currentlyHeldObjectServer).flashlightBulb.intensity));
            text.Add("players=" + string.Join(",", players.Select(p => p.isPlayerDead ? "dead" : p.health.ToString(CultureInfo.InvariantCulture))));
            return string.Join(" ", text);
        }
    }
}
