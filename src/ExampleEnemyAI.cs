/*
 * Drives a humanoid enemy through four behaviour states: roaming, stalking unlit players, fleeing
 * after a flashlight flash and an enraged chase after repeated flashes. It also bites, lunges,
 * opens doors, climbs ladders and adjusts its own body pose. Owner and server logic in
 * DoAIInterval and the owner part of Update makes the decisions. ClientRpc methods replay each
 * event (attack, recovery, scream, rage target, door, climb, lights out) on every client, so the
 * per-frame timers in Update agree everywhere. LateUpdate layers duck, climb lean and two-bone IK
 * over the animator pose, and BeginPose/EndPose keep those corrections from piling up. Most fields
 * are timestamps compared against Time.time, and attacks, screams, door opening and climbing each
 * block the others; config values are read live from Plugin.BoundConfig.
 */
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ExampleEnemy.Configuration;

namespace ExampleEnemy
{
    /// <summary>
    /// Derives from EnemyAI. The base class supplies agent, creatureAnimator, creatureVoice,
    /// targetPlayer, currentSearch, currentBehaviourStateIndex and the RPC-based state switch,
    /// which hold most of the state this class reads and writes.
    /// </summary>
    class ExampleEnemyAI : EnemyAI
    {
        public Transform turnCompass = null!;
        public Transform attackArea = null!;

        /// <summary>
        /// LateUpdate copies handPos into these two transforms after the pose is final, so whatever
        /// follows them sits at the current hand goal rather than at the hand bone.
        /// </summary>
        public Transform leftHandTarget = null!;
        public Transform rightHandTarget = null!;
        /// <summary>
        /// Fallback clips for ScreamClientRpc, used only when Sounds.Get has nothing for "scream"
        /// or "rage".
        /// </summary>
        public AudioClip screamSFX = null!;
        public AudioClip rageSFX = null!;

        /// <summary>
        /// The numeric values are the behaviour-state indices. EnsureBehaviourStates names the
        /// first four entries in this same order, so reordering one without the other puts names
        /// and logic out of step.
        /// </summary>
        enum State { Roaming, Stalking, Fleeing, Enraged }

        /// <summary>
        /// Agent speeds per state in metres per second. Flee and rage speeds are forced to zero
        /// while a scream freeze runs.
        /// </summary>
        const float RoamSpeed = 3.5f;
        const float StalkSpeed = 2.5f;
        const float FleeSpeed = 8f;
        const float RageSpeed = 9.5f;
        /// <summary>
        /// Serves twice: as the reach of a flashlight in LitFrom and as the distance at which
        /// stalking gives up on its target.
        /// </summary>
        const float FlashRange = 18f;
        /// <summary>
        /// Half-angle in degrees of the cone around the player's camera forward inside which the
        /// head or chest counts as lit.
        /// </summary>
        const float FlashAngle = 24f;
        /// <summary>
        /// Seconds of accumulated light needed for one counted flash. The accumulator drains at
        /// half speed in the dark, so short interrupted beams still add up.
        /// </summary>
        const float FlashTimeNeeded = 0.2f;
        /// <summary>
        /// Minimum seconds between two counted flashes, measured by timeSinceLastFlash.
        /// </summary>
        const float FlashCooldown = 2f;
        /// <summary>
        /// Seconds without any light on the creature before a new flash can count, so a steady beam
        /// only ever counts once.
        /// </summary>
        const float FlashRelease = 0.6f;
        /// <summary>
        /// Flight lasts this long after the scream freeze ends: a flash at time 0 freezes until 1.3
        /// s and flees until 6.3 s.
        /// </summary>
        const float FleeDuration = 5f;
        const float ScreamFreeze = 1.3f;
        /// <summary>
        /// A lit player closer than this makes a roaming creature move away. StalkDetectRange
        /// limits how far unlit prey is noticed, and RoomLightRadius is the distance to a powered
        /// room light within which a player is left alone.
        /// </summary>
        const float LightAvoidRange = 8f;
        const float StalkDetectRange = 12f;
        const float RoomLightRadius = 3f;

        // Körperhöhe der Figur vor der Skalierung (Boden bis Hirnschale).
        const float ModelHeight = 2.58f;
        // Armlänge (Schulter bis Hand) im gestreckten Zustand.
        const float ArmReach = 2f;
        /// <summary>
        /// Limit on shoulder-to-hand distance for a planted wall hand. Past 97% of this, scaled by
        /// modelScale, that hand is re-planted first.
        /// </summary>
        const float ArmLength = 1.75f;
        /// <summary>
        /// DuckDrop shrinks the 1.3 m lower-body term of DuckHeight at full duck, and DuckLean is
        /// the total forward lean in degrees at duck 1.
        /// </summary>
        const float DuckDrop = 0.6f;
        const float DuckLean = 90f;
        /// <summary>
        /// Ranges and reaches are in metres at scale one and are multiplied by modelScale. An
        /// attack starts inside the Range, lands anywhere inside the longer Reach, and is checked
        /// once at HitTime seconds after it starts.
        /// </summary>
        const float BiteRange = 1.45f;
        const float BiteReach = 1.75f;
        const float BiteHitTime = 0.33f;
        const float BiteDuration = 0.9f;
        const float LungeRange = 2.4f;
        const float LungeReach = 2.75f;
        const float LungeHitTime = 0.66f;
        const float LungeDuration = 0.9f;
        /// <summary>
        /// Recovery length after a lunge: long after a miss, short after a hit.
        /// </summary>
        const float RecoverMiss = 5.5f;
        const float RecoverHit = 2.2f;
        /// <summary>
        /// Height above the feet used both for the ray that finds the door surface and for the
        /// right hand's grip on the handle.
        /// </summary>
        const float DoorHandleHeight = 1.05f;
        const float HumVolume = 0.55f;
        /// <summary>
        /// Vertical ladder speed in metres per second, faster while enraged.
        /// </summary>
        const float ClimbSpeed = 2.6f;
        const float ClimbSpeedRage = 5f;

        /// <summary>
        /// Counted flashes since the last rage; reset only in StartRage.
        /// </summary>
        int flashCount;
        float flashTimer;
        /// <summary>
        /// Starts high so the first flash isn't held back by FlashCooldown.
        /// </summary>
        float timeSinceLastFlash = 999f;
        bool flashReleased = true;
        float unlitTime;
        /// <summary>
        /// fleeUntil and screamUntil are set together in OnFlashed. avoidLightUntil pauses other
        /// roaming decisions after moving away from a light.
        /// </summary>
        float fleeUntil;
        float screamUntil;
        float avoidLightUntil;
        float timeSinceHitLocalPlayer;

        Transform? model;
        Transform? headBone;
        Transform? chestBone;
        Transform? hipsBone;
        Transform? spineBone;
        readonly Transform?[] upperArm = new Transform?[2];
        readonly Transform?[] foreArm = new Transform?[2];
        readonly Transform?[] handBone = new Transform?[2];
        readonly Transform?[] thighBone = new Transform?[2];
        readonly Transform?[] shinBone = new Transform?[2];
        readonly Transform?[] footBone = new Transform?[2];
        /// <summary>
        /// Holds only the bones FindDeep found. poseBase and poseApplied are parallel arrays with
        /// the same indices, sized in Start once the list is filled.
        /// </summary>
        readonly List<Transform> poseBones = new();
        Quaternion[] poseBase = new Quaternion[0];
        Quaternion[] poseApplied = new Quaternion[0];
        /// <summary>
        /// Scratch storage for the feet's world position and rotation. It is captured before
        /// ApplyDuck moves the hips and put back afterwards.
        /// </summary>
        readonly Vector3[] footPos = new Vector3[2];
        readonly Quaternion[] footRot = new Quaternion[2];
        /// <summary>
        /// hipsBase/hipsApplied do for the hip position what poseBase/poseApplied do for rotations.
        /// </summary>
        Vector3 hipsBase;
        Vector3 hipsApplied;

        /// <summary>
        /// duck is the applied blend from 0 (upright) to 1 (full duck), and duckTarget is what
        /// UpdateClearance asks for. duckHoldUntil delays lowering the request, and duckClear is
        /// the last blocked clearance in metres, kept for hand height.
        /// </summary>
        float duck;
        float duckTarget;
        float duckHoldUntil;
        float duckClear = 3f;
        float clearTimer;

        /// <summary>
        /// duckHands blends hand IK in while ducking or grabbing. doorGrab means both hands are
        /// braced against side walls found by UpdateClearance.
        /// </summary>
        float duckHands;
        bool doorGrab;
        float doorGrabStart;
        float doorGrabCooldown;

        /// <summary>
        /// modelScale is the applied uniform scale and targetScale the accepted goal. pendingScale
        /// is a candidate waiting out its delay since pendingSince.
        /// </summary>
        float modelScale = 1f;
        float targetScale = 1f;
        float pendingScale;
        float pendingSince;
        bool scaleInitialized;

        enum AttackKind { None, Bite, Lunge, Recover }
        /// <summary>
        /// Current attack phase; None means free. A lunge is followed by Recover through
        /// RecoverClientRpc, while a bite ends on its own.
        /// </summary>
        AttackKind curAttack = AttackKind.None;
        float attackStart;
        float attackEnd;
        bool attackHitDone;
        /// <summary>
        /// lungeHit is set on the server by any client's report. lungeResolved makes the owner send
        /// the recovery only once per lunge.
        /// </summary>
        bool lungeHit;
        bool lungeResolved;
        float nextAttackTime;
        float nextLungeRoll;
        float lungeCooldownUntil;
        /// <summary>
        /// Animator capability flags cached in Start, so triggers and parameters are only set when
        /// the controller has them.
        /// </summary>
        bool hasBiteParam;
        bool hasLungeParam;
        bool hasRecoverState;

        /// <summary>
        /// Both are looked up by name with public and non-public flags. Either is null when
        /// DoorLock has no such field, and every use checks for that.
        /// </summary>
        static readonly FieldInfo? DoorMeterField = typeof(DoorLock).GetField("enemyDoorMeter", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        static readonly FieldInfo? DoorOpenedField = typeof(DoorLock).GetField("isDoorOpened", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// openingDoor and its timing run on every client; doorTarget, doorCandidate and the meter
        /// snapshot are used only on the server.
        /// </summary>
        bool openingDoor;
        float openStart;
        float openDuration;
        float doorBlend;
        Vector3 openContact;
        Vector3 openDir;
        int openSlaps;
        /// <summary>
        /// Cached scene door list, refreshed at most every 8 s by FindClosedDoorNearby.
        /// </summary>
        DoorLock[] doors = new DoorLock[0];
        DoorLock? doorCandidate;
        float doorCandidateMeter;
        DoorLock? doorTarget;
        float doorsRefreshAt;
        float doorScanTimer;
        float doorCooldownUntil;

        /// <summary>
        /// Ladder triggers, refreshed every 5 s. goalLadder is the ladder currently walked to, with
        /// goalLadderUntil as its deadline.
        /// </summary>
        InteractTrigger[] ladders = new InteractTrigger[0];
        InteractTrigger? goalLadder;
        /// <summary>
        /// Remembers a ladder the target was seen near, with the time, so a chase can follow them
        /// up it.
        /// </summary>
        InteractTrigger? lastTargetLadder;
        float lastTargetLadderTime;
        float laddersRefreshAt;
        float goalLadderUntil;
        float nextLadderSearch;
        float nextRoamLadderTime;
        float nextClimbTime;
        /// <summary>
        /// Foot goals while climbing, the foot counterpart of planted.
        /// </summary>
        readonly Vector3[] footPlant = new Vector3[2];
        /// <summary>
        /// Reused path object for CanWalkTo; it stays null until Start, and CanWalkTo returns false
        /// while it is null.
        /// </summary>
        NavMeshPath? ladderPath;

        /// <summary>
        /// Geometry of one usable ladder as read by TryGetLadder.
        /// </summary>
        struct Ladder
        {
            /// <summary>
            /// bottom and top are the trigger's marker positions, bottomNav and topNav are sampled
            /// NavMesh points at each end, and face is a horizontal unit vector.
            /// </summary>
            public Vector3 bottom;
            public Vector3 top;
            public Vector3 bottomNav;
            public Vector3 topNav;
            public Vector3 face;
        }

        /// <summary>
        /// climbPhase 0 walks to the start rung, 1 moves along the ladder and 2 steps off to the
        /// NavMesh. climbT1, climbT2 and climbT3 are the lengths of these phases in seconds.
        /// </summary>
        bool climbing;
        int climbPhase;
        float climbStart;
        float climbT1;
        float climbT2;
        float climbT3;
        float climbBlend;
        float climbFeet;
        float climbHandTime;
        float climbFootTime;
        /// <summary>
        /// climbP0 is where the climb began and climbA/climbB are the ladder ends in travel order.
        /// climbDest is the NavMesh landing point, and climbLow is the spot used if the creature
        /// dies mid-climb.
        /// </summary>
        Vector3 climbP0;
        Vector3 climbA;
        Vector3 climbB;
        Vector3 climbDest;
        Vector3 climbFace;
        Vector3 climbLow;
        bool climbLimbsSet;
        int climbNextHand;
        int climbNextFoot;

        /// <summary>
        /// Accumulates distance walked since the last footstep sound.
        /// </summary>
        float stepDistance;
        float lastStepTime;
        float nextCroakTime;
        float nextGroanTime;
        int groansLeft;
        float nextWailTime;
        bool wailToggle;
        AudioSource? humSource;
        float nextHumTime;

        /// <summary>
        /// lightsTurnedOff limits LightsOutClientRpc to one run. lightsWereOffBefore and
        /// dockedLungs decide in RestoreLights whether power may come back.
        /// </summary>
        bool lightsTurnedOff;
        bool lightsWereOffBefore;
        readonly List<LungProp> dockedLungs = new();

        float scaleCheckTimer;
        bool loggedCeiling;

        /// <summary>
        /// isWallCrawling is set when rays at shoulder height hit walls on both sides;
        /// wallCrawlBlend eases toward it at 3 per second.
        /// </summary>
        public bool isWallCrawling;
        public float wallCrawlBlend = 0;
        /// <summary>
        /// ikWeight is the arm IK weight actually applied. planted holds each hand's goal and
        /// handPos the smoothed position moving toward it; index 0 is left, 1 right.
        /// </summary>
        float ikWeight;
        int nextHand;
        float handStepTimer;
        float wallCheckTimer;
        readonly Vector3[] planted = new Vector3[2];
        readonly Vector3[] handPos = new Vector3[2];
        Vector3 lastPosition;
        /// <summary>
        /// Measured speed in metres per second from frame-to-frame displacement, including movement
        /// the agent didn't cause, such as climbing.
        /// </summary>
        float moveSpeed;
        bool hasWallCrawlParam;
        bool hasSpeedParam;
        bool hasScreamParam;
        bool hasRageParam;
        bool hasEnragedParam;
        float flickerCheckTimer;

        /// <summary>
        /// With DEBUG undefined, calls to this method and their string interpolation are removed at
        /// compile time.
        /// </summary>
        [Conditional("DEBUG")]
        void LogIfDebugBuild(string text)
        {
            Plugin.Logger.LogInfo(text);
        }

        public override void Start()
        {
            // Runs before base.Start so the behaviour-state array already has four named entries
            // when the base class initialises.
            EnsureBehaviourStates();
            base.Start();
            creatureVoice.Stop();
            // Voice carries farther (55 m) than effect sounds (32 m).
            SetupAudio(creatureVoice, 55f);
            SetupAudio(creatureSFX, 32f);
            // Fills dieSFX from Sounds only when it is unset.
            if (dieSFX == null) dieSFX = Sounds.Get("death");
            nextCroakTime = Time.time + UnityEngine.Random.Range(4f, 9f);
            humSource = CreateHumSource();
            nextHumTime = Time.time + UnityEngine.Random.Range(3f, 7f);
            // Reciprocal of the configured opening time: a 2 s setting gives 0.5. It is set again
            // on every door scan, so config changes take effect.
            openDoorSpeedMultiplier = 1f / DoorOpenSeconds;
            ladderPath = new NavMeshPath();
            nextRoamLadderTime = Time.time + UnityEngine.Random.Range(10f, 25f);
            // Without this field UpdateDoorOwner cannot detect pushing, so the hand sequence for
            // doors never starts.
            if (IsServer && DoorMeterField == null)
                Plugin.Logger.LogWarning("DoorLock.enemyDoorMeter nicht gefunden: Tueren gehen ohne die Bewegung der Haende auf.");
            // Only the server decides; the ClientRpc runs the lights-out on every client.
            if (IsServer && Plugin.BoundConfig.LightsOut.Value)
                LightsOutClientRpc();

            // Must be set before any FindDeep call, which searches under this transform.
            model = creatureAnimator.transform;
            headBone = FindDeep("Head");
            chestBone = FindDeep("Chest");
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is left and side 1 right in every array, matching the -right / +right
                // rays that fill planted[0] and planted[1].
                string suffix = side == 0 ? "L" : "R";
                upperArm[side] = FindDeep("UpperArm." + suffix);
                foreArm[side] = FindDeep("Forearm." + suffix);
                handBone[side] = FindDeep("Hand." + suffix);
                thighBone[side] = FindDeep("Thigh." + suffix);
                shinBone[side] = FindDeep("Shin." + suffix);
                footBone[side] = FindDeep("Foot." + suffix);
            }
            hipsBone = FindDeep("Hips");
            spineBone = FindDeep("Spine");
            // Bones missing from the rig are skipped, so poseBones may hold fewer than fourteen
            // entries.
            foreach (Transform? bone in new Transform?[]
            {
                hipsBone, spineBone, chestBone, headBone,
                upperArm[0], upperArm[1], foreArm[0], foreArm[1],
                thighBone[0], thighBone[1], shinBone[0], shinBone[1], footBone[0], footBone[1]
            })
            {
                if (bone != null) poseBones.Add(bone);
            }
            poseBase = new Quaternion[poseBones.Count];
            poseApplied = new Quaternion[poseBones.Count];
            // Base and applied start equal, so the first BeginPose simply restores the animator's
            // rest rotations.
            for (int i = 0; i < poseBones.Count; i++) poseBase[i] = poseApplied[i] = poseBones[i].localRotation;
            if (hipsBone != null) hipsBase = hipsApplied = hipsBone.localPosition;
            hasWallCrawlParam = HasAnimatorParam("WallCrawl");
            hasSpeedParam = HasAnimatorParam("Speed");
            hasScreamParam = HasAnimatorParam("Scream");
            hasRageParam = HasAnimatorParam("RageScream");
            hasEnragedParam = HasAnimatorParam("Enraged");
            hasBiteParam = HasAnimatorParam("Bite");
            hasLungeParam = HasAnimatorParam("Lunge");
            // Checks layer 0 only; the recovery cross-fade targets that layer.
            hasRecoverState = creatureAnimator.HasState(0, Animator.StringToHash("Recover"));
            if (HasAnimatorParam("startWalk")) creatureAnimator.SetTrigger("startWalk");
            lastPosition = transform.position;
            // Hands start at the creature's feet until the first plant.
            for (int i = 0; i < 2; i++) planted[i] = handPos[i] = transform.position;
            // Zeroing the timer forces a ceiling measurement in this call. The result is then
            // applied at once instead of easing in from scale 1.
            scaleCheckTimer = 0f;
            UpdateScale();
            modelScale = targetScale;
            model.localScale = Vector3.one * modelScale;

            currentBehaviourStateIndex = (int)State.Roaming;
        }

        // Sucht einen Knochen auch unter dem Namen mit '_' statt '.'.
        Transform? FindDeep(string boneName)
        {
            // Returns the first transform, inactive ones included, whose name matches exactly or
            // with '_' in place of '.', so "Hand.L" also matches "Hand_L". Returns null when
            // neither exists.
            string alt = boneName.Replace('.', '_');
            foreach (Transform t in model!.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == boneName || t.name == alt) return t;
            }
            return null;
        }

        // Stellt sicher, dass die vier Verhaltenszustände vorhanden und benannt sind.
        void EnsureBehaviourStates()
        {
            // Pads a missing or short array with blank states and renames the first four; entries
            // beyond four are kept unchanged.
            string[] wanted = new[] { "Roaming", "Stalking", "Fleeing", "Enraged" };
            var list = enemyBehaviourStates != null ? enemyBehaviourStates.ToList() : new List<EnemyBehaviourState>();
            while (list.Count < wanted.Length) list.Add(new EnemyBehaviourState { parameterString = "" });
            for (int i = 0; i < wanted.Length; i++) list[i].name = wanted[i];
            enemyBehaviourStates = list.ToArray();
        }

        bool HasAnimatorParam(string paramName)
        {
            // Returns false without an animator; otherwise it scans the controller's parameters by
            // name.
            if (creatureAnimator == null) return false;
            foreach (AnimatorControllerParameter p in creatureAnimator.parameters)
                if (p.name == paramName) return true;
            return false;
        }
        /// <summary>
        /// Read from the StartOfRound singleton on every access; every raycast and linecast in this
        /// class uses it.
        /// </summary>
        static int Mask => StartOfRound.Instance.collidersAndRoomMask;

        public override void Update()
        {
            // base.Update runs first, so death and other base-class state are current before the
            // checks below.
            base.Update();

            if (isEnemyDead)
            {
                // No need to do any logic if the enemy is dead. All remaining code is for alive enemies.
                return;
            }

            timeSinceHitLocalPlayer += Time.deltaTime;
            timeSinceLastFlash += Time.deltaTime;
            // Scale and climb motion run on every client so pose and position match everywhere;
            // climbing writes transform.position directly.
            UpdateScale();
            UpdateClimb();
            // Displacement over this frame divided by its duration; the 0.0001 floor avoids
            // dividing by zero on a zero-length frame. Example: 0.05 m in 0.0167 s gives about 3
            // m/s.
            moveSpeed = (transform.position - lastPosition).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            lastPosition = transform.position;
            // Forced to 0 while climbing so the walk animation doesn't play on the ladder.
            if (hasSpeedParam) creatureAnimator.SetFloat("Speed", climbing ? 0f : moveSpeed);
            if (hasEnragedParam) creatureAnimator.SetBool("Enraged", currentBehaviourStateIndex == (int)State.Enraged);

            // Order matters: clearance sets duckTarget and doorGrab before UpdateWallCrawl plants
            // hands. All five run on every client, ahead of the owner-only logic.
            UpdateClearance();
            UpdateWallCrawl();
            UpdateAttack();
            UpdateDoor();
            UpdateSounds();

            // While stunned the agent stops and the server cancels any door sequence. The owner's
            // flash, attack and door logic is skipped for the frame.
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
                if (openingDoor && IsServer) EndDoor();
                return;
            }

            // Decisions that start RPCs run only on the owner, so each event is sent once.
            if (IsOwner)
            {
                // Flashlight logic for stuff like fleeing when being flashed.
                CheckFlashlights();
                UpdateAttackOwner();
                UpdateDoorOwner();
            }
        }

        // Die Größe richtet sich nach der gemessenen Deckenhöhe (Anteil aus der Konfiguration)
        // oder nach einem festen Wert; Änderungen werden erst nach kurzer Wartezeit übernommen.
        void UpdateScale()
        {
            // Re-measures every 0.4 s but eases modelScale toward targetScale every frame at 0.8
            // per second.
            PluginConfig config = Plugin.BoundConfig;
            scaleCheckTimer -= Time.deltaTime;
            if (scaleCheckTimer <= 0f)
            {
                scaleCheckTimer = 0.4f;
                float min = config.SizeMin.Value;
                // max is raised to min if configured below it.
                float max = Mathf.Max(config.SizeMax.Value, min);
                float target;
                // Casts up from 0.6 m above the feet, so a hit at 2.4 m means a 3.0 m ceiling.
                // With SizeFraction 0.8 the target is 3.0 × 0.8 / 2.58 ≈ 0.93 before clamping to
                // [min, max]. Without AutoSize, or with no ceiling within 14 m, the fixed size is
                // used.
                if (config.AutoSize.Value && Physics.Raycast(transform.position + Vector3.up * 0.6f,
                        Vector3.up, out RaycastHit hit, 14f, Mask,
                        QueryTriggerInteraction.Ignore))
                {
                    float distance = hit.distance;
                    float ceiling = distance + 0.6f;
                    float fraction = Mathf.Clamp(config.SizeFraction.Value, 0.3f, 1f);
                    target = Mathf.Clamp(ceiling * fraction / ModelHeight, min, max);
                    if (!loggedCeiling)
                    {
                        loggedCeiling = true;
                        LogIfDebugBuild($"Dachhöhe {distance:F1} m, Größe {target:F2} (aus {ModelHeight:F2} m Modellhöhe).");
                    }
                }
                else
                {
                    target = Mathf.Clamp(config.SizeFixed.Value, min, max);
                }
                // The first measurement is accepted immediately.
                if (!scaleInitialized)
                {
                    scaleInitialized = true;
                    targetScale = target;
                    pendingSince = Time.time;
                }
                else if (Mathf.Abs(target - targetScale) < 0.03f)
                {
                    // A target within 0.03 of the current goal counts as no change and keeps
                    // restarting the pending timer.
                    pendingSince = Time.time;
                }
                else if (Mathf.Abs(target - pendingScale) > 0.05f)
                {
                    // A new candidate more than 0.05 from the pending one restarts the wait.
                    pendingScale = target;
                    pendingSince = Time.time;
                }
                else if (Time.time - pendingSince > (target < targetScale ? 2.5f : 1f))
                {
                    // A candidate that stayed within 0.05 is accepted after 2.5 s when shrinking
                    // or 1 s when growing, counted from pendingSince.
                    targetScale = target;
                }
            }
            // At 0.8 per second, a change from 1.0 to 0.6 takes half a second.
            modelScale = Mathf.MoveTowards(modelScale, targetScale, Time.deltaTime * 0.8f);
            model!.localScale = Vector3.one * modelScale;
        }

        // Höhe des Scheitels über dem Boden beim Ducken (Skalierung 1, gemessen am Modell).
        // Hüfte um 0.78 x modelScale senken + 25 cm Rückneigung, max. 90° Neigung.
        static float DuckHeight(float t)
        {
            // Head height at scale one for duck t from 0 to 1. At t = 0 the terms sum to 1.3 +
            // 0.32 + 0.28 + 0.34 + 0.3 + 0.04 = 2.58, equal to ModelHeight. At t = 1 (90° lean)
            // they give about 1.19 m, the lowest the creature can get.
            float lean = DuckLean * t * Mathf.Deg2Rad;
            return 1.3f * (1f - DuckDrop * t)
                + 0.32f * Mathf.Cos(0.55f * lean) + 0.28f * Mathf.Cos(0.8f * lean)
                + 0.34f * Mathf.Cos(lean) + 0.3f * Mathf.Cos(0.5f * lean)
                + 0.12f * Mathf.Sin(lean) + 0.04f;
        }

        // Kleinstes Ducken, bei dem die Figur unter die angegebene Deckenhöhe passt.
        static float DuckFor(float heightAtScaleOne)
        {
            // When even a full duck doesn't get below the given height, full duck is returned.
            // Otherwise ten halvings narrow t to within 1/1024, assuming height falls as t rises;
            // returning high keeps the side whose height fits.
            if (DuckHeight(1f) >= heightAtScaleOne) return 1f;
            float low = 0f, high = 1f;
            for (int i = 0; i < 10; i++)
            {
                float mid = (low + high) * 0.5f;
                if (DuckHeight(mid) > heightAtScaleOne) low = mid; else high = mid;
            }
            return high;
        }

        static void ProbeClearance(Vector3 p, float offset, float maxUp, ref float minClear, ref float minOffset)
        {
            // The probe starts 0.5 m above the feet, so 0.5 is added to turn the hit distance into
            // clearance above the floor. A miss leaves both minima unchanged.
            if (Physics.Raycast(p, Vector3.up, out RaycastHit hit, maxUp, Mask, QueryTriggerInteraction.Ignore))
            {
                float clear = hit.distance + 0.5f;
                if (clear < minClear) { minClear = clear; minOffset = offset; }
            }
        }

        // Ducken sobald der Kopf an eine Decke stößt; das Ducken klingt mit Veränderung der
        // gemessenen Deckenhöhe ab.
        void UpdateClearance()
        {
            // On a ladder the duck request drops to zero and no measurements are taken.
            if (climbing) { duckTarget = 0f; return; }
            clearTimer -= Time.deltaTime;
            if (clearTimer > 0f) return;
            // Measures ten times a second.
            clearTimer = 0.1f;
            float scale = modelScale;
            float modelHeight = ModelHeight * scale;
            Vector3 fwd = transform.forward;
            Vector3 eye = transform.position + Vector3.up * 0.5f;
            // Samples run from behind the creature to ahead of it: at scale 1, from -0.6 m to +1.8
            // m in ceil(2.4 / 0.25) = 10 steps of 0.24 m.
            float behind = 0.3f * scale + 0.3f;
            float probeLength = 0.9f * scale + 0.9f;

            float minClear = 99f;
            float minOffset = 0f;
            int steps = Mathf.CeilToInt((probeLength + behind) / 0.25f);
            for (int i = 0; i <= steps; i++)
            {
                float offset = -behind + (probeLength + behind) * i / steps;
                Vector3 p = eye + fwd * offset;
                // Each sample point must be reachable from the probe origin. A wall ahead ends the
                // scan there, while an obstructed point behind is only skipped.
                if (Mathf.Abs(offset) > 0.05f)
                {
                    if (Physics.Linecast(eye, p, Mask, QueryTriggerInteraction.Ignore))
                    {
                        if (offset > 0f) break;
                        continue;
                    }
                }
                ProbeClearance(p, offset, modelHeight + 0.6f, ref minClear, ref minOffset);
            }
            // Waagerechter Strahl in Kopfhöhe nach vorn
            Vector3 baseCheck = transform.position + Vector3.up * (modelHeight - 0.1f * scale);
            if (Physics.Raycast(baseCheck, fwd, out RaycastHit headHit, probeLength, Mask, QueryTriggerInteraction.Ignore))
            {
                float forward = headHit.distance + 0.06f;
                Vector3 q = eye + fwd * forward;
                if (!Physics.Linecast(eye, q, Mask, QueryTriggerInteraction.Ignore))
                    ProbeClearance(q, forward, modelHeight + 0.6f, ref minClear, ref minOffset);
            }
            // Blocked means a ceiling less than 5 cm above the head at current scale. The request
            // leaves 12 cm of margin and converts to scale one: at scale 1 with 2.0 m clearance,
            // DuckFor(1.88) is asked for.
            bool blocked = minClear < modelHeight + 0.05f;
            float request = blocked ? DuckFor((minClear - 0.12f) / scale) : 0f;
            if (blocked)
            {
                duckClear = minClear;
                LogIfDebugBuild($"Decke {minClear:F2} m, Ducken = {request:F2}");
            }

            // Deeper ducks apply at once and hold for 0.4 s. Shallower requests, including 0, only
            // take over once that hold has passed, which keeps the duck from twitching between
            // samples.
            if (request >= duckTarget)
            {
                duckTarget = request;
                duckHoldUntil = Time.time + 0.4f;
            }
            else if (Time.time > duckHoldUntil)
            {
                duckTarget = request;
            }

            // When the low spot is more than 0.3 m ahead, rays left and right at grab height look
            // for two walls within 2 m × scale; only if both hit are the hands planted 0.1 m ×
            // scale off them. Example: 2.0 m clearance at scale 1 gives grab height clamp(1.65,
            // 0.8, 1.6) = 1.6 m.
            if (blocked && !doorGrab && !openingDoor && minOffset > 0.3f && Time.time > doorGrabCooldown)
            {
                float grabHeight = Mathf.Clamp(minClear - 0.35f, 0.8f, 1.6f * scale);
                Vector3 grabBase = transform.position + fwd * (minOffset + 0.05f) + Vector3.up * grabHeight;
                float reach = 2f * scale;
                if (Physics.Raycast(grabBase, -transform.right, out RaycastHit left, reach, Mask, QueryTriggerInteraction.Ignore))
                {
                    if (Physics.Raycast(grabBase, transform.right, out RaycastHit right, reach, Mask, QueryTriggerInteraction.Ignore))
                    {
                        planted[0] = left.point + left.normal * (0.1f * scale);
                        planted[1] = right.point + right.normal * (0.1f * scale);
                        doorGrab = true;
                        doorGrabStart = Time.time;
                        LogIfDebugBuild($"Ducking, deploying 2m arms: {left.distance:F2}m / {right.distance:F2}m");
                        Sfx("slap", 0.9f);
                    }
                }
            }
        }

        // Ducken: Hüfte und Oberkörper sacken zur gemessenen Deckenhöhe ab, der Kopf neigt sich
        // vor, die Beine beugen sich.
        void ApplyDuck()
        {
            // Beim Tueroeffnen duckt sich der Oberkoerper leicht mit.
            float dFactor = curAttack != AttackKind.None ? 0f : Mathf.Max(duckTarget, 0.2f * doorBlend);
            // There is no ducking during attacks. An opening door adds a slight duck of
            // 0.2 × doorBlend. The blend moves at 4/s during attacks, 2.4/s when
            // going down and 1.4/s when rising.
            duck = Mathf.MoveTowards(duck, dFactor, Time.deltaTime * (curAttack != AttackKind.None ? 4f : dFactor > duck ? 2.4f : 1.4f));
            // Below a blend of 0.005 the pose is left as animated.
            if (duck < 0.005f || hipsBone == null) return;
            float scale = modelScale;
            Vector3 lateral = transform.right;

            // Fußknöchel behalten Position und Richtung (Füße bleiben am Boden).
            for (int i = 0; i < 2; i++)
                if (footBone[i] != null) { footPos[i] = footBone[i].position; footRot[i] = footBone[i].rotation; }

            // At duck 1 the total lean is 90°, split 0.55 hips, 0.25 spine and 0.2 chest, while
            // the head turns the opposite way by half. Per unit of duck and scale the hips drop
            // 0.78 m and move 0.25 m back: at duck 0.5, scale 1, that is 0.39 m down and 0.125 m
            // back.
            float lean = DuckLean * duck;
            hipsBone.position += Vector3.down * (0.78f * scale * duck) - transform.forward * (0.25f * scale * duck);
            hipsBone.rotation = Quaternion.AngleAxis(lean * 0.55f, lateral) * hipsBone.rotation;
            if (spineBone != null) spineBone.rotation = Quaternion.AngleAxis(lean * 0.25f, lateral) * spineBone.rotation;
            if (chestBone != null) chestBone.rotation = Quaternion.AngleAxis(lean * 0.2f, lateral) * chestBone.rotation;
            if (headBone != null) headBone.rotation = Quaternion.AngleAxis(-lean * 0.5f, lateral) * headBone.rotation;

            // Beine nachziehen, damit die Füße an ihrer Stelle bleiben.
            for (int i = 0; i < 2; i++)
            {
                // Weight 1 pins each foot to its captured spot. -lateral as hint gives both knees
                // the same fixed bend axis.
                if (thighBone[i] == null || shinBone[i] == null || footBone[i] == null) continue;
                SolveLimb(thighBone[i]!, shinBone[i]!, footBone[i]!, footPos[i], 1f, -lateral);
                // The rotation is restored last because solving the leg turns the foot with it.
                footBone[i].rotation = footRot[i];
            }
        }

        // Korrigierten Stand messen und am Ende zurücknehmen, damit die Animation beim
        // nächsten Frame auf der Original-Pose weiterarbeitet.
        void BeginPose()
        {
            // A bone still holding the rotation written last frame is treated as not re-animated,
            // so the saved base is put back and corrections don't pile up frame after frame. Any
            // other value is a fresh animator pose and becomes the new base. Both cases use exact
            // equality.
            for (int i = 0; i < poseBones.Count; i++)
            {
                Transform bone = poseBones[i];
                if (bone == null) continue;
                if (bone.localRotation == poseApplied[i]) bone.localRotation = poseBase[i]; else poseBase[i] = bone.localRotation;
            }
            if (hipsBone != null)
            {
                if (hipsBone.localPosition == hipsApplied) hipsBone.localPosition = hipsBase; else hipsBase = hipsBone.localPosition;
            }
        }

        /// <summary>
        /// Records the corrected pose that BeginPose compares against next frame; it must run after
        /// every pose change in LateUpdate.
        /// </summary>
        void EndPose()
        {
            for (int i = 0; i < poseBones.Count; i++)
                if (poseBones[i] != null) poseApplied[i] = poseBones[i].localRotation;
            if (hipsBone != null) hipsApplied = hipsBone.localPosition;
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            // No state changes while an attack or recovery runs; UpdateAttackOwner controls speed
            // then.
            if (curAttack != AttackKind.None) return;
            switch (currentBehaviourStateIndex)
            {
                case (int)State.Roaming:
                    agent.speed = RoamSpeed;
                    // For 4 s after moving away from a light the current destination is kept and
                    // nothing else is checked.
                    if (Time.time < avoidLightUntil) break;
                    PlayerControllerB? litPlayer = NearbyPlayerWithLight();
                    // A lit player within 8 m takes priority over hunting. Any search stops so it
                    // doesn't replace the new destination.
                    if (litPlayer != null)
                    {
                        if (currentSearch.inProgress) StopSearch(currentSearch);
                        MoveAwayFrom(litPlayer.transform.position);
                        avoidLightUntil = Time.time + 4f;
                        break;
                    }
                    // The target is set before the state switch so Stalking has it on the next
                    // interval.
                    PlayerControllerB? prey = FindPreyInDarkness();
                    if (prey != null)
                    {
                        targetPlayer = prey;
                        if (currentSearch.inProgress) StopSearch(currentSearch);
                        SwitchToBehaviourClientRpc((int)State.Stalking);
                        break;
                    }
                    // LadderRoamStep returns true while it steers toward a ladder. Only otherwise
                    // is a search started, and a running search is left alone.
                    if (!LadderRoamStep() && !currentSearch.inProgress)
                    {
                        StartSearch(transform.position);
                    }
                    break;

                case (int)State.Stalking:
                    agent.speed = StalkSpeed;
                    // Stalking ends when the target stops being active, turns any light on or gets
                    // beyond 18 m; the creature then roams again.
                    if (targetPlayer == null || !IsActivePlayer(targetPlayer) ||
                        PlayerHasLightOn(targetPlayer) ||
                        Vector3.Distance(transform.position, targetPlayer.transform.position) > FlashRange)
                    {
                        targetPlayer = null;
                        SwitchToBehaviourClientRpc((int)State.Roaming);
                        break;
                    }
                    // Chases directly unless LadderChaseStep is handling a height gap.
                    if (!LadderChaseStep()) SetDestinationToPosition(targetPlayer.transform.position, checkForPath: false);
                    break;

                case (int)State.Fleeing:
                    // Stands still until the scream ends, then runs. The escape destination was
                    // set once in OnFlashed.
                    agent.speed = Time.time < screamUntil ? 0f : FleeSpeed;
                    if (Time.time >= fleeUntil)
                    {
                        SwitchToBehaviourClientRpc((int)State.Roaming);
                    }
                    break;

                // Enraged ignores lights and distance and ends only when the target stops being an
                // active player. The rage target is then cleared on every client too.
                case (int)State.Enraged:
                    agent.speed = Time.time < screamUntil ? 0f : RageSpeed;
                    if (targetPlayer == null || !IsActivePlayer(targetPlayer))
                    {
                        targetPlayer = null;
                        SetRageTargetClientRpc(-1);
                        SwitchToBehaviourClientRpc((int)State.Roaming);
                        break;
                    }
                    if (!LadderChaseStep()) SetDestinationToPosition(targetPlayer.transform.position, checkForPath: false);
                    break;
            }
        }

        void CheckFlashlights()
        {
            // No flash counting while enraged, attacking or climbing. The accumulator is cleared
            // so a later flash starts from zero.
            if (currentBehaviourStateIndex == (int)State.Enraged || curAttack != AttackKind.None || climbing)
            {
                flashTimer = 0f;
                return;
            }

            PlayerControllerB? flasher = GetPlayerShiningAtMe();
            if (flasher == null)
            {
                // Darkness drains the accumulator at half speed: 0.15 s of light then 0.1 s of
                // dark leaves 0.1 s. After 0.6 s of darkness the next flash is allowed.
                flashTimer = Mathf.Max(0f, flashTimer - Time.deltaTime * 0.5f);
                unlitTime += Time.deltaTime;
                if (unlitTime >= FlashRelease) flashReleased = true;
                return;
            }
            unlitTime = 0f;
            // Until released, the accumulator is held at zero, so the beam has to leave the
            // creature for 0.6 s before it can build a new flash.
            if (!flashReleased) { flashTimer = 0f; return; }
            flashTimer += Time.deltaTime;
            // A flash counts once 0.2 s of light has built up and at least 2 s have passed since
            // the previous one.
            if (flashTimer < FlashTimeNeeded || timeSinceLastFlash < FlashCooldown) return;

            flashTimer = 0f;
            timeSinceLastFlash = 0f;
            flashReleased = false;
            OnFlashed(flasher);
        }

        // Eingeschaltete Taschenlampe in der Hand oder im Inventar.
        static bool HasFlashlightOn(PlayerControllerB player)
        {
            // A switched-on flashlight anywhere in the inventory counts, not only the one in hand.
            if (player.currentlyHeldObjectServer is FlashlightItem held && held.isBeingUsed) return true;
            if (player.ItemSlots != null)
                foreach (GrabbableObject item in player.ItemSlots)
                    if (item is FlashlightItem flashlight && flashlight.isBeingUsed) return true;
            return false;
        }

        PlayerControllerB? GetPlayerShiningAtMe()
        {
            // Head and chest points fall back to 2.2 m and 1.7 m above the feet, scaled, when
            // those bones are missing. Either point being lit is enough.
            Vector3 head = headBone != null ? headBone.position : transform.position + Vector3.up * 2.2f * modelScale;
            Vector3 chest = chestBone != null ? chestBone.position : transform.position + Vector3.up * 1.7f * modelScale;
            // Returns the first qualifying player in allPlayerScripts order, not the nearest.
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsActivePlayer(player) || !HasFlashlightOn(player)) continue;
                Transform cam = player.gameplayCamera.transform;
                if (LitFrom(cam, head) || LitFrom(cam, chest)) return player;
            }
            return null;
        }

        static bool LitFrom(Transform cam, Vector3 point)
        {
            // Lit means within 18 m, within 24° of camera forward, and with no collider of the
            // room mask between camera and point.
            Vector3 toMe = point - cam.position;
            if (toMe.magnitude > FlashRange) return false;
            if (Vector3.Angle(cam.forward, toMe) > FlashAngle) return false;
            return !Physics.Linecast(cam.position, point, Mask, QueryTriggerInteraction.Ignore);
        }

        void OnFlashed(PlayerControllerB flasher)
        {
            // Every flash stops any search and drops any ladder plan.
            flashCount++;

            int flashesUntilRage = Plugin.BoundConfig.FlashesUntilRage.Value;
            if (currentSearch.inProgress) StopSearch(currentSearch);
            goalLadder = null;
            // With FlashesUntilRage 3, flashes one and two cause a scream and flight and the third
            // starts a rage; a setting of 1 or less enrages on the first flash.
            if (flashCount >= flashesUntilRage)
            {
                StartRage(flasher);
                return;
            }

            // Freeze and flee deadlines are set on the owner, and ScreamClientRpc sets the freeze
            // on clients too. The flight target is picked away from the flasher's position.
            ScreamClientRpc(false);
            screamUntil = Time.time + ScreamFreeze;
            fleeUntil = screamUntil + FleeDuration;
            SwitchToBehaviourClientRpc((int)State.Fleeing);
            MoveAwayFrom(flasher.transform.position);
        }

        void StartRage(PlayerControllerB target)
        {
            // The count restarts, so after a rage the full number of flashes is needed again.
            flashCount = 0;
            targetPlayer = target;
            screamUntil = Time.time + ScreamFreeze;
            ScreamClientRpc(true);
            // Sent as playerClientId; SetRageTargetClientRpc uses it as an index into
            // allPlayerScripts on each client.
            SetRageTargetClientRpc((int)target.playerClientId);
            SwitchToBehaviourClientRpc((int)State.Enraged);
        }

        void MoveAwayFrom(Vector3 position)
        {
            // Picks the AI node farthest from the position without regard to line of sight. If
            // none is found the destination stays as it was.
            Transform? node = ChooseFarthestNodeFromPosition(position, avoidLineOfSight: false);
            if (node != null) SetDestinationToPosition(node.position, checkForPath: false);
        }

        static bool IsActivePlayer(PlayerControllerB? player)
        {
            // Only controlled, living players inside the building count; everyone else is ignored
            // by every search here.
            return player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory;
        }

        static bool PlayerHasLightOn(PlayerControllerB player)
        {
            if (HasFlashlightOn(player)) return true;
            // An enabled helmet light counts for roaming and stalking, though not for flashes.
            return player.helmetLight != null && player.helmetLight.enabled;
        }

        PlayerControllerB? NearbyPlayerWithLight()
        {
            // Returns the first lit player within 8 m, in list order.
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsActivePlayer(player) || !PlayerHasLightOn(player)) continue;
                if (Vector3.Distance(transform.position, player.transform.position) < LightAvoidRange) return player;
            }
            return null;
        }

        PlayerControllerB? FindPreyInDarkness()
        {
            PlayerControllerB? closest = null;
            // Starts at 12 m and shrinks to each accepted distance, so the closest qualifying
            // player is returned. The cheap distance test runs before the line-of-sight check to
            // the player's camera.
            float closestDistance = StalkDetectRange;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!IsActivePlayer(player) || PlayerHasLightOn(player)) continue;
                // Players within 3 m of a powered room light are not hunted.
                if (IsNearRoomLight(player.transform.position)) continue;
                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance >= closestDistance) continue;
                if (!CheckLineOfSightForPosition(player.gameplayCamera.transform.position)) continue;
                closest = player;
                closestDistance = distance;
            }
            return closest;
        }

        static bool IsNearRoomLight(Vector3 position)
        {
            // Lights that are null, disabled, inactive or at zero intensity are ignored; a null
            // list means no player is near any room light.
            List<Light>? lights = RoundManager.Instance.allPoweredLights;
            if (lights == null) return false;
            foreach (Light light in lights)
            {
                if (light == null || !light.enabled || !light.gameObject.activeInHierarchy || light.intensity <= 0f) continue;
                if ((light.transform.position - position).sqrMagnitude < RoomLightRadius * RoomLightRadius) return true;
            }
            return false;
        }

        // Zwischen zwei nahen Waenden stuetzen sich die Haende links und rechts ab.
        void UpdateWallCrawl()
        {
            // Rays start 1.55 m × scale above the feet and reach ArmReach × scale, 2 m at scale 1.
            float reach = ArmReach * modelScale;
            Vector3 shoulderLine = transform.position + Vector3.up * (1.55f * modelScale);

            wallCheckTimer -= Time.deltaTime;
            if (wallCheckTimer <= 0f)
            {
                // The wall check runs ten times a second. Hands are planted only when crawling
                // switches on, 0.2 m × scale off each wall, unless a wall grab already owns them.
                wallCheckTimer = 0.1f;
                bool leftHit = Physics.Raycast(shoulderLine, -transform.right, out RaycastHit left,
                    reach, Mask, QueryTriggerInteraction.Ignore);
                bool rightHit = Physics.Raycast(shoulderLine, transform.right, out RaycastHit right,
                    reach, Mask, QueryTriggerInteraction.Ignore);
                bool crawl = leftHit && rightHit;
                if (crawl != isWallCrawling)
                {
                    isWallCrawling = crawl;
                    if (hasWallCrawlParam) creatureAnimator.SetBool("WallCrawl", crawl);
                    if (crawl && !doorGrab)
                    {
                        planted[0] = left.point + left.normal * (0.2f * modelScale);
                        planted[1] = right.point + right.normal * (0.2f * modelScale);
                        // If the blend is still near zero the hands jump straight to the walls
                        // instead of sweeping in from an old position.
                        if (wallCrawlBlend < 0.05f) { handPos[0] = planted[0]; handPos[1] = planted[1]; }
                    }
                }
            }
            wallCrawlBlend = Mathf.MoveTowards(wallCrawlBlend, isWallCrawling ? 1f : 0f, Time.deltaTime * 3f);
            // duckHands moves toward its goal at 3 per second, like wallCrawlBlend.
            duckHands = Mathf.MoveTowards(duckHands, doorGrab || duck > 0.05f ? 1f : 0f, Time.deltaTime * 3f);
            // Climbing and door opening set planted themselves and skip the wall logic below.
            if (climbing) { SetClimbLimbs(); return; }
            if (openingDoor) { SetDoorHands(); return; }
            if (doorGrab)
            {
                // A grab lets go after 5 s, after 0.6 s once the ceiling no longer asks for a
                // duck, or when a hand is more than 0.35 m × scale behind its shoulder. Another
                // grab then waits 1 s.
                bool letGo = Time.time - doorGrabStart > 5f || (duckTarget <= 0f && duck < 0.05f && Time.time - doorGrabStart > 0.6f);
                for (int i = 0; i < 2; i++)
                {
                    Vector3 shoulderI = upperArm[i] != null ? upperArm[i]!.position : shoulderLine;
                    if (Vector3.Dot(planted[i] - shoulderI, transform.forward) < -0.35f * modelScale) letGo = true;
                }
                if (letGo) { doorGrab = false; doorGrabCooldown = Time.time + 1f; }
                return;
            }
            if (!isWallCrawling)
            {
                // While ducking without walls, both hands sit 1 m × scale ahead and 0.45 m × scale
                // to each side. Their height is half the measured clearance, clamped to 0.5–1.2 ×
                // scale metres.
                if (duck > 0.05f)
                {
                    // Beim Ducken die Hände vor dem Körper halten, in halber Deckenhöhe.
                    float height = Mathf.Clamp(duckClear * 0.5f, 0.5f, 1.2f * modelScale);
                    for (int i = 0; i < 2; i++)
                        planted[i] = transform.position + transform.forward * (1f * modelScale)
                            + transform.right * ((i == 0 ? -0.45f : 0.45f) * modelScale) + Vector3.up * height;
                }
                return;
            }
            // At scale 1 a hand is re-planted once it is more than 1.6975 m (97% of 1.75 m) from
            // its shoulder.
            float reachLimit = ArmLength * modelScale;
            int outOfReach = -1;
            for (int i = 0; i < 2; i++)
            {
                Vector3 shoulderI = upperArm[i] != null ? upperArm[i]!.position : shoulderLine;
                if ((planted[i] - shoulderI).magnitude > reachLimit * 0.97f) outOfReach = i;
            }
            handStepTimer -= Time.deltaTime;
            // Otherwise a step waits for the timer and for at least 0.2 m/s of movement.
            if (outOfReach < 0 && (handStepTimer > 0f || moveSpeed < 0.2f)) return;
            // The step interval shrinks with speed: at scale 1 and 3.5 m/s it is 1.4 / 3.5 = 0.4
            // s, kept between 0.3 and 1.3 s.
            handStepTimer = Mathf.Clamp(1.4f * modelScale / Mathf.Max(moveSpeed, 0.5f), 0.3f, 1.3f);

            // The overstretched hand moves first; regular steps alternate hands.
            int hand = outOfReach >= 0 ? outOfReach : nextHand;
            // The new hold is looked for 0.9 m × scale ahead of the shoulders, with random
            // vertical jitter, out to 1.15 × reach. On a miss the hand stays where it was.
            Vector3 origin = shoulderLine + transform.forward * (0.9f * modelScale)
                + Vector3.up * (UnityEngine.Random.Range(-0.25f, 0.4f) * modelScale);
            Vector3 side = hand == 0 ? -transform.right : transform.right;
            if (Physics.Raycast(origin, side, out RaycastHit hit, reach * 1.15f, Mask, QueryTriggerInteraction.Ignore))
            {
                planted[hand] = hit.point + hit.normal * (0.2f * modelScale);
                Sfx("slap", 0.7f);
            }
            if (outOfReach < 0) nextHand = 1 - nextHand;
        }

        // Nach dem Animator: Ducken, Klettern und Arm-IK auf die Pose anwenden.
        void LateUpdate()
        {
            // Runs before the model check and even when dead, so lamps that were flickering still
            // return to normal.
            UpdateFlicker();
            if (model == null) return;
            // Pairs with EndPose below; every bone change in between is treated as a correction on
            // top of the animator.
            BeginPose();
            if (!isEnemyDead)
            {
                // Beim Tueroeffnen neigt sich der Kopf nach vorn.
                doorBlend = Mathf.MoveTowards(doorBlend, openingDoor ? 1f : 0f, Time.deltaTime * 3f);
                // Duck goes first because it moves the hips, so the arm solving below starts from
                // the lowered shoulders.
                ApplyDuck();
                // While opening a door the head tips up to 22° about the creature's right axis.
                if (doorBlend > 0.01f && headBone != null)
                    headBone.rotation = Quaternion.AngleAxis(22f * doorBlend, transform.right) * headBone.rotation;
                // An enraged creature keeps hand IK only for ducking and grabs, not for wall
                // crawling.
                float targetBlend = currentBehaviourStateIndex == (int)State.Enraged ? duckHands : Mathf.Max(wallCrawlBlend, duckHands);
                if (openingDoor) targetBlend = 1f;
                ApplyClimb();
                // On a ladder the hands are used during approach and climbing and released for the
                // step-off. A scream or attack drops hand IK entirely.
                if (climbing) targetBlend = climbPhase <= 1 ? 1f : 0f;
                else if (Time.time < screamUntil || curAttack != AttackKind.None) targetBlend = 0f;
                // The weight moves at 4 per second.
                ikWeight = Mathf.MoveTowards(ikWeight, targetBlend, Time.deltaTime * 4f);
                for (int i = 0; i < 2; i++)
                {
                    // Hands slide toward their goals at 9 m × scale per second. With the weight
                    // near zero they snap, so they are already in place when IK returns.
                    handPos[i] = ikWeight < 0.02f ? planted[i] : Vector3.MoveTowards(handPos[i], planted[i], Time.deltaTime * 9f * modelScale);
                    if (ikWeight > 0.01f && upperArm[i] != null && foreArm[i] != null && handBone[i] != null)
                        SolveLimb(upperArm[i]!, foreArm[i]!, handBone[i]!, handPos[i], ikWeight, Vector3.zero);
                }
            }
            // The base class's eye transform is moved onto the head bone after posing.
            if (eye != null && headBone != null) eye.position = headBone.position;
            // EndPose records the pose before the hand targets are published; the targets use the
            // smoothed handPos.
            EndPose();
            if (leftHandTarget != null) leftHandTarget.position = handPos[0];
            if (rightHandTarget != null) rightHandTarget.position = handPos[1];
        }

        // Zwei-Knochen-IK: oberen und unteren Knochen auf das Ziel ausrichten; weight überblendet
        // Animator- und IK-Pose, hint gibt die Beugeachse vor.
        static void SolveLimb(Transform upper, Transform lower, Transform hand, Vector3 target, float weight, Vector3 hint)
        {
            // weight blends the goal from the current hand position, so 0 keeps the animated limb
            // and 1 reaches the target.
            Vector3 a = upper.position, b = lower.position, c = hand.position;
            Vector3 goal = Vector3.Lerp(c, target, weight);
            float L1 = (b - a).magnitude, L2 = (b - c).magnitude;
            // Bones of near-zero length abort the solve.
            if (L1 < 0.001f || L2 < 0.001f) return;
            // The target distance is clamped just below full length, so an unreachable goal gives
            // a nearly straight limb aimed at it.
            float ad = Mathf.Clamp((goal - a).magnitude, 0.01f, L1 + L2 - 0.01f);
            // Winkel im Dreieck Schulter-Ellbogen-Handgelenk
            float Ea = Mathf.Acos(Mathf.Clamp(Vector3.Dot((c - a).normalized, (b - a).normalized), -1f, 1f));
            float Ec = Mathf.Acos(Mathf.Clamp(Vector3.Dot((a - b).normalized, (c - b).normalized), -1f, 1f));
            float goalAngle = Mathf.Acos(Mathf.Clamp(Vector3.Dot((c - a).normalized, (goal - a).normalized), -1f, 1f));
            // The law of cosines gives the shoulder and elbow angles for a triangle with sides L1,
            // L2 and ad. With L1 = L2 = ad = 1 both come out at 60°, an equilateral triangle.
            float Ea2 = Mathf.Acos(Mathf.Clamp((L2 * L2 - L1 * L1 - ad * ad) / (-2f * L1 * ad), -1f, 1f));
            float Ec2 = Mathf.Acos(Mathf.Clamp((ad * ad - L1 * L1 - L2 * L2) / (-2f * L1 * L2), -1f, 1f));
            // The bend axis comes from the current limb. The hint replaces it when the axis is
            // nearly zero (limb almost straight) or opposes the hint; without a hint, a straight
            // limb bends about an axis found by crossing with up.
            Vector3 axis = Vector3.Cross((c - a).normalized, (b - a).normalized);
            if (hint != Vector3.zero && (axis.magnitude < 0.02f || Vector3.Dot(axis, hint) <= 0f)) axis = hint;
            else if (axis.magnitude < 0.0001f) axis = Vector3.Cross(c - a, Vector3.up);
            axis.Normalize();
            Vector3 goalAxis = Vector3.Cross(c - a, goal - a);
            // First both joints turn by the difference between current and wanted angles. Then the
            // upper bone swings by the angle between the old shoulder-to-hand direction and the
            // goal, skipped when the two are parallel.
            upper.rotation = Quaternion.AngleAxis((Ea2 - Ea) * Mathf.Rad2Deg, axis) * upper.rotation;
            lower.rotation = Quaternion.AngleAxis((Ec2 - Ec) * Mathf.Rad2Deg, axis) * lower.rotation;
            if (goalAxis.sqrMagnitude > 1e-8f)
                upper.rotation = Quaternion.AngleAxis(goalAngle * Mathf.Rad2Deg, goalAxis.normalized) * upper.rotation;
        }

        // Taschenlampen, die die Figur anleuchten, flackern; die Ausgangshelligkeit wird gemerkt.
        class Flicker
        {
            /// <summary>
            /// bulb, glow and helmetBase are the intensities seen when flickering began, and they
            /// are what gets restored. until is when flickering stops unless it is renewed.
            /// </summary>
            public float bulb, glow, helmetBase;
            public float until, nextToggle, nextBuzz;
            public bool off;
            public Light? helmet;
        }
        /// <summary>
        /// Keyed by flashlight item. flickerDone collects expired keys so the dictionary isn't
        /// changed while it is enumerated.
        /// </summary>
        readonly Dictionary<FlashlightItem, Flicker> flickers = new();
        readonly List<FlashlightItem> flickerDone = new();

        static FlashlightItem? ActiveFlashlight(PlayerControllerB player)
        {
            // Same rules as HasFlashlightOn, but returns the item.
            if (player.currentlyHeldObjectServer is FlashlightItem held && held.isBeingUsed) return held;
            if (player.ItemSlots != null)
                foreach (GrabbableObject item in player.ItemSlots)
                    if (item is FlashlightItem fl && fl.isBeingUsed) return fl;
            return null;
        }

        // So lange flackert eine Lampe nach dem letzten Treffer weiter.
        const float FlickerHold = 0.35f;

        void UpdateFlicker()
        {
            // Runs on every client; which lamps flicker is decided locally with the same light
            // tests used for flashes.
            flickerCheckTimer -= Time.deltaTime;
            if (flickerCheckTimer <= 0f && !isEnemyDead && model != null && StartOfRound.Instance != null)
            {
                // Checks 12.5 times a second; each hit renews the hold to 0.35 s from now.
                flickerCheckTimer = 0.08f;
                Vector3 head = headBone != null ? headBone.position : transform.position + Vector3.up * 2.2f * modelScale;
                Vector3 chest = chestBone != null ? chestBone.position : transform.position + Vector3.up * 1.7f * modelScale;
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (!IsActivePlayer(player)) continue;
                    FlashlightItem? fl = ActiveFlashlight(player);
                    if (fl == null) continue;
                    Transform cam = player.gameplayCamera.transform;
                    if (!LitFrom(cam, head) && !LitFrom(cam, chest)) continue;
                    if (!flickers.TryGetValue(fl, out Flicker? f))
                    {
                        // Starting intensities are captured only on a lamp's first hit, so a lamp
                        // already dimmed by flicker is never stored as its normal brightness. The
                        // lamp starts dark and toggles on after 0.05 s.
                        f = new Flicker
                        {
                            bulb = fl.flashlightBulb != null ? fl.flashlightBulb.intensity : 0f,
                            glow = fl.flashlightBulbGlow != null ? fl.flashlightBulbGlow.intensity : 0f,
                            helmet = player.helmetLight,
                            helmetBase = player.helmetLight != null ? player.helmetLight.intensity : 0f,
                            off = true,
                            nextToggle = Time.time + 0.05f
                        };
                        flickers[fl] = f;
                    }
                    f.until = Time.time + FlickerHold;
                }
            }

            if (flickers.Count == 0) return;
            flickerDone.Clear();
            foreach (KeyValuePair<FlashlightItem, Flicker> pair in flickers)
            {
                FlashlightItem fl = pair.Key;
                Flicker f = pair.Value;
                // A lamp expires when destroyed, switched off, or not lit by the creature for 0.35
                // s.
                bool expired = fl == null || !fl.isBeingUsed || Time.time >= f.until;
                if (!expired && Time.time >= f.nextToggle)
                {
                    // Toggles every 0.03–0.1 s at random; the buzz repeats every 0.42 s through
                    // the lamp's own audio source.
                    f.off = !f.off;
                    f.nextToggle = Time.time + UnityEngine.Random.Range(0.03f, 0.1f);
                }
                if (!expired && fl != null && Time.time >= f.nextBuzz)
                {
                    f.nextBuzz = Time.time + 0.42f;
                    AudioClip? buzz = Sounds.Get("flicker");
                    if (buzz != null && fl.flashlightAudio != null) fl.flashlightAudio.PlayOneShot(buzz, 0.8f);
                }
                // Level 1 means full saved brightness; 0 blacks out bulb, glow and helmet light
                // together.
                float level = expired || !f.off ? 1f : 0f;
                if (fl != null)
                {
                    if (fl.flashlightBulb != null) fl.flashlightBulb.intensity = f.bulb * level;
                    if (fl.flashlightBulbGlow != null) fl.flashlightBulbGlow.intensity = f.glow * level;
                }
                if (f.helmet != null) f.helmet.intensity = f.helmetBase * level;
                // Expired entries are restored in this pass and removed after it.
                if (expired) flickerDone.Add(fl);
            }
            foreach (FlashlightItem fl in flickerDone) flickers.Remove(fl);
        }

        // Ursprüngliche Helligkeit aller flackernden Lampen wiederherstellen.
        void RestoreFlicker()
        {
            // Puts back saved intensities for every entry and empties the dictionary, covering
            // lamps still mid-flicker when the creature goes away.
            foreach (KeyValuePair<FlashlightItem, Flicker> pair in flickers)
            {
                FlashlightItem fl = pair.Key;
                Flicker f = pair.Value;
                if (fl != null)
                {
                    if (fl.flashlightBulb != null) fl.flashlightBulb.intensity = f.bulb;
                    if (fl.flashlightBulbGlow != null) fl.flashlightBulbGlow.intensity = f.glow;
                }
                if (f.helmet != null) f.helmet.intensity = f.helmetBase;
            }
            flickers.Clear();
        }

        public override void OnDestroy()
        {
            // Runs before base.OnDestroy.
            RestoreFlicker();
            base.OnDestroy();
        }

        void FaceTowards(Vector3 position, float degreesPerSecond)
        {
            // Turns only about the vertical axis. Targets within 0.1 m horizontally are ignored,
            // since they give no usable direction.
            Vector3 flat = position - transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat),
                degreesPerSecond * Time.deltaTime);
        }

        void UpdateAttackOwner()
        {
            float scale = modelScale;
            bool enraged = currentBehaviourStateIndex == (int)State.Enraged;

            if (curAttack != AttackKind.None)
            {
                // During an attack this method only steers.
                float elapsed = Time.time - attackStart;
                bool swingActive = curAttack == AttackKind.Bite
                    ? elapsed < 0.25f
                    : curAttack == AttackKind.Lunge && elapsed < 0.45f;
                // A lunge stands still. An enraged bite keeps moving at 70% of RageSpeed (6.65
                // m/s) until it lands at 0.33 s; everything else stands still.
                agent.speed = curAttack == AttackKind.Lunge ? 0f :
                              curAttack == AttackKind.Bite && enraged && elapsed < BiteHitTime ? RageSpeed * 0.7f : 0f;
                // Turns toward the target at 300°/s for the first 0.25 s of a bite or 0.45 s of a
                // lunge.
                if (swingActive && targetPlayer != null) FaceTowards(targetPlayer.transform.position, 300f);
                // Once, 1.1 s after a lunge starts, the owner ends it. Lunges are barred for 10 s,
                // and every client switches to a long or short recovery depending on whether a hit
                // report arrived; the hit itself is checked at 0.66 s.
                if (curAttack == AttackKind.Lunge && !lungeResolved && elapsed >= 1.1f)
                {
                    lungeResolved = true;
                    lungeCooldownUntil = Time.time + 10f;
                    RecoverClientRpc(lungeHit);
                }
                return;
            }

            // New attacks happen only while stalking or enraged. They are also blocked during
            // doors, climbs, screams, ducks deeper than 0.25, or before nextAttackTime.
            if (!enraged && currentBehaviourStateIndex != (int)State.Stalking) return;
            if (openingDoor || climbing) return;
            if (targetPlayer == null || !IsActivePlayer(targetPlayer) || Time.time < nextAttackTime ||
                Time.time < screamUntil || duck > 0.25f) return;

            Vector3 toTarget = targetPlayer.transform.position - transform.position;
            // Targets more than 2.5 m above or below are ignored; distance is then measured flat.
            if (Mathf.Abs(toTarget.y) > 2.5f) return;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            // Bite range is checked first. At scale 1 a target at 1.2 m is bitten; at 2.0 m a
            // lunge may be rolled.
            if (distance < BiteRange * scale)
            {
                AttackClientRpc((int)AttackKind.Bite);
                return;
            }
            // A lunge is rolled at most once a second and fails during its 10 s cooldown or when
            // Random.value exceeds LungeChance. With LungeChance 0.3 about three in ten rolls
            // pass.
            if (distance < LungeRange * scale && Time.time >= nextLungeRoll)
            {
                nextLungeRoll = Time.time + 1f;
                if (Time.time < lungeCooldownUntil || UnityEngine.Random.value > Plugin.BoundConfig.LungeChance.Value) return;
                // A lunge needs 2.3 m × scale of free space toward the target at 1 m height.
                Vector3 chestLine = transform.position + Vector3.up;
                if (Physics.Linecast(chestLine, chestLine + toTarget.normalized * (2.3f * scale), Mask, QueryTriggerInteraction.Ignore))
                    return;
                AttackClientRpc((int)AttackKind.Lunge);
            }
        }

        void UpdateAttack()
        {
            // Runs on every client.
            if (curAttack == AttackKind.None) return;
            float elapsed = Time.time - attackStart;
            bool lunge = curAttack == AttackKind.Lunge;
            if (lunge || curAttack == AttackKind.Bite)
            {
                // Each client tests only its own local player, once per attack at the hit time, so
                // damage is applied on the victim's client.
                if (!attackHitDone && elapsed >= (lunge ? LungeHitTime : BiteHitTime))
                {
                    attackHitDone = true;
                    if (lunge) Sfx("thud", 1f);
                    PlayerControllerB? local = GameNetworkManager.Instance.localPlayerController;
                    // The lunge impact shakes the camera of a local player within 12 m.
                    if (lunge && local != null && Vector3.Distance(local.transform.position, transform.position) < 12f)
                        HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                    if (local != null && IsActivePlayer(local) && InAttackZone(local.transform.position, curAttack))
                    {
                        // Enraged attacks kill outright; otherwise a lunge deals 50 and a bite 30.
                        if (currentBehaviourStateIndex == (int)State.Enraged)
                        {
                            local.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0, default(Vector3));
                        }
                        else
                        {
                            local.DamagePlayer(lunge ? 50 : 30, true, true, CauseOfDeath.Mauling, 0, false, default(Vector3));
                        }
                        // Reported to the server so RecoverClientRpc can choose the short
                        // recovery.
                        if (lunge) LungeHitServerRpc();
                    }
                }
            }
            // After a miss two groans sound: 1.5 s after recovery starts, then 1.9 s later.
            if (curAttack == AttackKind.Recover && groansLeft > 0 && Time.time >= nextGroanTime)
            {
                groansLeft--;
                nextGroanTime = Time.time + 1.9f;
                Voice("groan", 0.9f);
            }
            // Each client clears the attack itself at attackEnd.
            if (Time.time >= attackEnd) curAttack = AttackKind.None;
        }

        // Prüft, ob eine Position im Trefferbereich vor der Figur liegt.
        bool InAttackZone(Vector3 position, AttackKind kind)
        {
            float scale = modelScale;
            Vector3 toPlayer = position - transform.position;
            // A height difference over 3 m never hits.
            if (Mathf.Abs(toPlayer.y) > 3f) return false;
            float forward = Vector3.Dot(toPlayer, transform.forward);
            float lateral = Mathf.Abs(Vector3.Dot(toPlayer, transform.right));
            // Bite zone at scale 1: from 0.3 m behind to 1.75 m ahead and within 0.8 m to either
            // side. The lunge zone runs from 0 to 2.75 m ahead, within 0.82 m sideways.
            if (kind == AttackKind.Bite) return forward > -0.3f && forward < BiteReach * scale && lateral < 0.5f * scale + 0.3f;
            return forward > 0f && forward < LungeReach * scale && lateral < 0.42f * scale + 0.4f;
        }

        [ClientRpc]
        public void AttackClientRpc(int kind)
        {
            // Resets per-attack state on every client. A bite lasts 0.9 s; a lunge is given 3.9 s
            // but is replaced by Recover when the owner resolves it at 1.1 s. New attacks wait a
            // further 0.7 s.
            curAttack = (AttackKind)kind;
            bool bite = curAttack == AttackKind.Bite;
            attackStart = Time.time;
            attackHitDone = false;
            lungeHit = false;
            lungeResolved = false;
            attackEnd = Time.time + (bite ? BiteDuration : 3.9f);
            nextAttackTime = attackEnd + 0.7f;
            if (bite ? hasBiteParam : hasLungeParam) creatureAnimator.SetTrigger(bite ? "Bite" : "Lunge");
            Voice(bite ? "bite" : "lunge", 1f, true);
        }

        /// <summary>
        /// RequireOwnership false lets the victim's client report a hit whoever owns the creature.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void LungeHitServerRpc()
        {
            // Read on the server when the lunge is resolved.
            lungeHit = true;
        }

        [ClientRpc]
        public void RecoverClientRpc(bool hit)
        {
            // Replaces the lunge on every client. After a hit the recovery lasts 2.2 s and the
            // Recover animation starts 3.3 s in; after a miss it lasts 5.5 s from the start, with
            // two groans.
            curAttack = AttackKind.Recover;
            attackStart = Time.time;
            attackEnd = Time.time + (hit ? RecoverHit : RecoverMiss);
            nextAttackTime = attackEnd + 0.5f;
            groansLeft = hit ? 0 : 2;
            nextGroanTime = Time.time + 1.5f;
            // Nach einem Treffer nur das Ende der Erholungsanimation spielen
            if (hasRecoverState) creatureAnimator.CrossFadeInFixedTime("Recover", 0.1f, 0,
                hit ? 3.3f : 0f);
        }

        /// <summary>
        /// Clamped to 0.3–10 s.
        /// </summary>
        static float DoorOpenSeconds => Mathf.Clamp(Plugin.BoundConfig.DoorOpenTime.Value, 0.3f, 10f);

        /// <summary>
        /// Returns 0 when the field can't be read by reflection; the cast expects a float field.
        /// </summary>
        static float GetDoorMeter(DoorLock door) => DoorMeterField != null ? (float)DoorMeterField.GetValue(door) : 0f;

        static void SetDoorMeter(DoorLock door, float value)
        {
            if (DoorMeterField != null) DoorMeterField.SetValue(door, value);
        }

        static bool IsDoorOpen(DoorLock door)
        {
            // Falls back to the door's AnimatedObjectTrigger.boolValue when the field isn't
            // available; a door without a trigger counts as closed.
            if (DoorOpenedField != null) return (bool)DoorOpenedField.GetValue(door);
            AnimatedObjectTrigger trigger = door.GetComponent<AnimatedObjectTrigger>();
            return trigger != null && trigger.boolValue;
        }

        // Zentrum der Tuer (Mitte des NavMesh-Hindernisses, sonst Collider-Mitte), nicht die Scharnier-Position.
        static Vector3 DoorCenter(DoorLock door)
        {
            // NavMeshObstacle.center is in local space, hence TransformPoint.
            NavMeshObstacle? obstacle = door.GetComponent<NavMeshObstacle>();
            if (obstacle != null) return door.transform.TransformPoint(obstacle.center);
            Collider? collider = door.GetComponent<Collider>();
            return collider != null ? collider.bounds.center : door.transform.position;
        }

        DoorLock? FindClosedDoorNearby()
        {
            // The scene search runs at most every 8 s.
            if (Time.time >= doorsRefreshAt)
            {
                doorsRefreshAt = Time.time + 8f;
                doors = UnityEngine.Object.FindObjectsOfType<DoorLock>();
            }
            Vector3 origin = transform.position;
            // The radius is 3.0 m at scale 1.
            float radius = 2.2f + 0.8f * modelScale;
            DoorLock? best = null;
            foreach (DoorLock door in doors)
            {
                if (door == null || door.isLocked) continue;
                Vector3 groundFlat = door.transform.position - origin;
                // Doors more than 3 m below or 5 m above are skipped. The transform test is a
                // cheap pre-filter 2 m wider than the real test on the door centre.
                if (groundFlat.y < -3f || groundFlat.y > 5f) continue;
                groundFlat.y = 0f;
                if (groundFlat.magnitude > radius + 2f) continue; // weit außerhalb überspringen
                Vector3 toCenter = DoorCenter(door) - origin;
                toCenter.y = 0f;
                float distance = toCenter.magnitude;
                if (distance >= radius || IsDoorOpen(door)) continue;
                // The radius shrinks to each match, so the closest closed, unlocked door inside it
                // wins.
                radius = distance;
                best = door;
            }
            return best;
        }

        void UpdateDoorOwner()
        {
            // Door handling runs only on the server and never while climbing.
            if (!IsServer || climbing) return;
            if (openingDoor)
            {
                // While opening, the creature stands and turns to the contact point at 240°/s. It
                // gives up when the door is gone, locked or already open, or when an attack or
                // scream begins.
                agent.speed = 0f;
                FaceTowards(openContact, 240f);
                bool aborted = doorTarget == null || doorTarget.isLocked || IsDoorOpen(doorTarget) ||
                               curAttack != AttackKind.None || Time.time < screamUntil;
                if (aborted) { EndDoor(); return; }
                // Den Tuerzaehler des Spiels zuruecksetzen, damit die Tuer erst nach der Animation aufgeht.
                SetDoorMeter(doorTarget!, 0f);
                // When the configured time is over the door is opened and the sequence ends on all
                // clients.
                if (Time.time - openStart >= openDuration)
                {
                    OpenDoorNow(doorTarget!);
                    EndDoor();
                }
                return;
            }

            // Detection needs the meter field. It also pauses during the cooldown after each
            // opening and while attacking or screaming.
            if (DoorMeterField == null || Time.time < doorCooldownUntil ||
                curAttack != AttackKind.None || Time.time < screamUntil) return;
            doorScanTimer -= Time.deltaTime;
            if (doorScanTimer <= 0f)
            {
                // Rescans every 0.15 s. A new candidate's meter is snapshotted so growth is
                // measured from then.
                doorScanTimer = 0.15f;
                openDoorSpeedMultiplier = 1f / DoorOpenSeconds;
                DoorLock? nearby = FindClosedDoorNearby();
                if (nearby != doorCandidate)
                {
                    doorCandidate = nearby;
                    doorCandidateMeter = nearby != null ? GetDoorMeter(nearby) : 0f;
                }
            }
            if (doorCandidate == null) return;
            float meter = GetDoorMeter(doorCandidate);
            // Growth of the door's meter since the previous frame starts the sequence. The contact
            // must be within 1 m, or roughly ahead (cosine at least 0.3, about 72° off forward).
            bool pushing = meter > doorCandidateMeter + 0.0001f;
            doorCandidateMeter = meter;
            if (!pushing) return;
            Vector3 contact = DoorCenter(doorCandidate);
            Vector3 toContact = contact - transform.position;
            toContact.y = 0f;
            if (toContact.magnitude > 1f && Vector3.Dot(toContact.normalized, transform.forward) < 0.3f) return;
            StartDoor(doorCandidate, contact);
        }

        void StartDoor(DoorLock door, Vector3 center)
        {
            // Beruehrpunkt an der Tuerflaeche in Klinkenhoehe bestimmen.
            Vector3 origin = transform.position;
            // The contact lies on the line to the door centre, found by a ray at handle height.
            // The hit distance is clamped between centreDist − 0.6 (at least 0.2) and centreDist +
            // 0.3; example: centre 1.0 m away and face hit at 0.7 m puts the contact at 0.7 m.
            Vector3 fwd = center - origin;
            fwd.y = 0f;
            float centerDist = fwd.magnitude;
            fwd = centerDist > 0.05f ? fwd / centerDist : transform.forward;
            float contactDist = centerDist;
            if (Physics.Raycast(origin + Vector3.up * DoorHandleHeight, fwd, out RaycastHit hit, centerDist + 0.6f,
                Mask, QueryTriggerInteraction.Ignore))
                contactDist = Mathf.Clamp(hit.distance, Mathf.Max(centerDist - 0.6f, 0.2f), centerDist + 0.3f);
            float duration = DoorOpenSeconds;
            doorTarget = door;
            // Another door waits until one second after this opening's duration.
            doorCooldownUntil = Time.time + duration + 1f;
            Vector3 contact = origin + fwd * contactDist;
            // The server starts locally, then tells every client the same contact, direction and
            // duration.
            BeginDoor(contact, fwd, duration);
            DoorStartClientRpc(contact, fwd, duration);
        }

        void OpenDoorNow(DoorLock door)
        {
            // Returns if the door became locked or open in the meantime.
            if (door.isLocked || IsDoorOpen(door)) return;
            // Animation und Ton der Tuer ausloesen, dann die Tuer ueber den Server oeffnen.
            AnimatedObjectTrigger trigger = door.GetComponent<AnimatedObjectTrigger>();
            // Animation and sound are triggered as a non-player, then the door opens through its
            // own server RPC.
            if (trigger != null) trigger.TriggerAnimationNonPlayer(useSecondaryAudiosOnAnimatedObjects, overrideBool: true);
            door.OpenDoorAsEnemyServerRpc();
        }

        void EndDoor()
        {
            // Server-side clearing, followed by the client-side end on every client.
            doorTarget = null;
            doorCandidate = null;
            FinishDoor();
            DoorEndClientRpc();
        }
        void BeginDoor(Vector3 contact, Vector3 dir, float duration)
        {
            // Cancels a wall grab so the hands are free for the door.
            openingDoor = true;
            openStart = Time.time;
            openDuration = duration;
            openContact = contact;
            openDir = dir;
            openSlaps = 0;
            doorGrab = false;
        }

        void FinishDoor()
        {
            openingDoor = false;
            // A short 0.3 s pause before a wall grab can start again.
            doorGrabCooldown = Time.time + 0.3f;
        }

        [ClientRpc]
        public void DoorStartClientRpc(Vector3 contact, Vector3 dir, float duration)
        {
            BeginDoor(contact, dir, duration);
        }

        [ClientRpc]
        public void DoorEndClientRpc()
        {
            FinishDoor();
        }

        void UpdateDoor()
        {
            if (!openingDoor) return;
            float elapsed = Time.time - openStart;
            // Each client plays two slaps: at 0.3 s and at 55% of the duration.
            if (openSlaps == 0 && elapsed >= 0.3f) { openSlaps = 1; Sfx("slap", 0.6f); }
            else if (openSlaps == 1 && elapsed >= openDuration * 0.55f) { openSlaps = 2; Sfx("slap", 0.45f); }
            // Ends the sequence locally one second past its duration, even if no end message came.
            if (elapsed > openDuration + 1f) FinishDoor();
        }

        // Haende beim Tueroeffnen: die linke hoch an der Tuer, die rechte an der Klinke.
        static float Bump(float u, float center, float width) => Mathf.Clamp01(1f - Mathf.Abs(u - center) / width);

        /// <summary>
        /// Progress u runs from 0 to 1 over the duration, and lateral points to the right of the
        /// opening direction. Bump peaks at 32% and 62% press the right hand 9 cm down at the
        /// handle: with a 2 s duration it sits at 0.96 m at 0.64 s. In the last 15% both hands
        /// spread up to 0.3 m further apart, and the left hand drops from 1.6 m to 1.3 m halfway.
        /// </summary>
        void SetDoorHands()
        {
            float u = Mathf.Clamp01((Time.time - openStart) / Mathf.Max(openDuration, 0.1f));
            Vector3 lateral = Vector3.Cross(Vector3.up, openDir);
            float pulse = Mathf.Max(Bump(u, 0.32f, 0.12f), Bump(u, 0.62f, 0.12f));
            float press = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1f, u));
            // Hands rest 6 cm short of the contact point.
            Vector3 sitsAt = openContact - openDir * 0.06f;
            // Linke Hand erst hoch, dann tiefer; rechte Hand an der Klinke
            planted[0] = sitsAt - lateral * (0.24f + 0.3f * press) + Vector3.up * (u < 0.55f ? 1.6f : 1.3f);
            planted[1] = sitsAt + lateral * (0.28f + 0.3f * press) + Vector3.up * (DoorHandleHeight - 0.09f * pulse);
        }

        /// <summary>
        /// Read from config on every use.
        /// </summary>
        static bool LaddersEnabled => Plugin.BoundConfig.ClimbLadders.Value;
        void RefreshLadders()
        {
            if (Time.time < laddersRefreshAt) return;
            laddersRefreshAt = Time.time + 5f;
            // The ladder list is refreshed at most every 5 s.
            ladders = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().Where(t => t.isLadder).ToArray();
        }

        // Liest Fuß, Kopf und Blickrichtung einer Leiter und sucht die NavMesh-Punkte an beiden Enden.
        bool TryGetLadder(InteractTrigger trigger, out Ladder ladder)
        {
            // Rejects ladders under 1.2 m. face is the direction the climber looks. It is flipped
            // so it does not point away from the trigger. The standing spot is sampled 0.4 m
            // behind the bottom, and the landing 0.9 m beyond the top, within 2.5 m
            // and no more than 1.5 m off in height. If the landing can't be found there, the top
            // itself is tried.
            ladder = default;
            // Inactive, disabled or non-interactable triggers, and those missing either end
            // marker, are rejected.
            if (trigger == null || !trigger.isLadder || !trigger.isActiveAndEnabled || !trigger.interactable) return false;
            if (trigger.topOfLadderPosition == null || trigger.bottomOfLadderPosition == null) return false;
            ladder.bottom = trigger.bottomOfLadderPosition.position;
            ladder.top = trigger.topOfLadderPosition.position;
            if (ladder.top.y - ladder.bottom.y < 1.2f) return false;
            Vector3 face = trigger.ladderPlayerPositionNode != null ? trigger.ladderPlayerPositionNode.forward : trigger.transform.forward;
            face.y = 0f;
            Vector3 beside = trigger.transform.position - ladder.bottom;
            beside.y = 0f;
            if (face.sqrMagnitude < 0.01f) face = beside;
            if (face.sqrMagnitude < 0.01f) return false;
            face.Normalize();
            // The flip happens when face points more than about 107° (cosine below -0.3) away from
            // the trigger's offset from the bottom, and only if that offset exceeds 0.25 m.
            if (beside.magnitude > 0.25f && Vector3.Dot(face, beside.normalized) < -0.3f) face = -face;
            ladder.face = face;
            // Samples use the agent's own type and area mask, so only points this agent can stand
            // on are accepted.
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            if (!NavMesh.SamplePosition(ladder.bottom - face * 0.4f, out NavMeshHit low, 2.5f, filter) ||
                Mathf.Abs(low.position.y - ladder.bottom.y) > 1.5f) return false;
            if (!NavMesh.SamplePosition(ladder.top + face * (0.2f + 0.7f), out NavMeshHit high, 2.5f, filter) ||
                Mathf.Abs(high.position.y - ladder.top.y) > 1.5f)
            {
                if (!NavMesh.SamplePosition(ladder.top, out high, 2.5f, filter) ||
                    Mathf.Abs(high.position.y - ladder.top.y) > 1.5f) return false;
            }
            // The two NavMesh ends must still be 1.2 m apart in height.
            if (high.position.y - low.position.y < 1.2f) return false;
            ladder.bottomNav = low.position;
            ladder.topNav = high.position;
            return true;
        }

        static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // Projects onto the segment and clamps to its ends; a zero-length segment measures to
            // a. Example: ends (0,0,0) and (0,4,0) with point (1,2,0) give u 0.5 and distance 1.
            float u = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(point, a + ab * u);
        }

        InteractTrigger? NearestLadderTo(Vector3 point, float maxDistance)
        {
            InteractTrigger? found = null;
            // The limit shrinks with each match, so the nearest ladder closer than maxDistance is
            // returned, or null.
            foreach (InteractTrigger ladder in ladders)
            {
                if (ladder == null || ladder.topOfLadderPosition == null || ladder.bottomOfLadderPosition == null) continue;
                float distance = DistanceToSegment(point, ladder.bottomOfLadderPosition.position, ladder.topOfLadderPosition.position);
                if (distance >= maxDistance) continue;
                maxDistance = distance;
                found = ladder;
            }
            return found;
        }

        static bool LeadsTowards(Ladder ladder, float fromY, float targetY)
        {
            // The end nearer in height to fromY is the start, and the ladder leads toward targetY
            // if its other end is closer to it. Example: standing at 0 with ends at 0 and 4 and
            // target at 5, |4 − 5| = 1 beats |0 − 5| = 5.
            bool bottomIsNear = Mathf.Abs(fromY - ladder.bottomNav.y) <= Mathf.Abs(fromY - ladder.topNav.y);
            float startY = bottomIsNear ? ladder.bottomNav.y : ladder.topNav.y;
            float endY = bottomIsNear ? ladder.topNav.y : ladder.bottomNav.y;
            return Mathf.Abs(endY - targetY) < Mathf.Abs(startY - targetY);
        }

        bool CanWalkTo(Vector3 position)
        {
            // False while the agent is disabled or off the NavMesh, or before Start; only complete
            // paths count.
            if (ladderPath == null || !agent.enabled || !agent.isOnNavMesh) return false;
            return agent.CalculatePath(position, ladderPath) && ladderPath.status == NavMeshPathStatus.PathComplete;
        }

        InteractTrigger? FindLadderTowards(Vector3 target)
        {
            Vector3 pos = transform.position;
            InteractTrigger? found = null;
            const float MaxDist = 40f;
            int checks = 0;
            // Ladders are visited nearest first, nulls sorting as 999 m, and the loop stops past
            // 40 m. At most four that pass the geometry tests get a path check, and the first
            // whose near end is walkable is chosen.
            foreach (InteractTrigger ladder in ladders.OrderBy(t => t == null ? 999f : Vector3.Distance(pos, t.transform.position)))
            {
                if (ladder == null) break;
                if (Vector3.Distance(pos, ladder.transform.position) > MaxDist) break;
                if (!TryGetLadder(ladder, out Ladder data)) continue;
                if (!LeadsTowards(data, pos.y, target.y)) continue;
                bool bottomIsNear = Mathf.Abs(pos.y - data.bottomNav.y) <= Mathf.Abs(pos.y - data.topNav.y);
                if (++checks > 4) break;
                if (!CanWalkTo(bottomIsNear ? data.bottomNav : data.topNav)) continue;
                found = ladder;
                break;
            }
            return found;
        }

        // Leiter als Ziel
        InteractTrigger? FindVisibleLadder()
        {
            Vector3 pos = transform.position;
            Vector3 eye = pos + Vector3.up * 1.5f;
            foreach (InteractTrigger ladder in ladders)
            {
                // Visited in list order, so the first match is returned rather than the nearest.
                // The near end must be within 1.5 m of height and 8 m, and visible from 1.5 m eye
                // height to 1.2 m above it.
                if (ladder == null || Vector3.Distance(pos, ladder.transform.position) > 14f) continue;
                if (!TryGetLadder(ladder, out Ladder data)) continue;
                bool bottomIsNear = Mathf.Abs(pos.y - data.bottomNav.y) <= Mathf.Abs(pos.y - data.topNav.y);
                Vector3 nearEnd = bottomIsNear ? data.bottomNav : data.topNav;
                if (Mathf.Abs(nearEnd.y - pos.y) > 1.5f || Vector3.Distance(pos, nearEnd) > 8f) continue;
                if (Physics.Linecast(eye, nearEnd + Vector3.up * 1.2f, Mask, QueryTriggerInteraction.Ignore)) continue;
                return ladder;
            }
            return null;
        }

        bool LadderRoamStep()
        {
            // Returns true when a ladder now drives movement, so the roaming caller skips its
            // search.
            if (!LaddersEnabled) return false;
            RefreshLadders();
            if (goalLadder == null)
            {
                // While roaming, the first ladder trip comes 10–25 s after spawn and later ones
                // 35–70 s apart. Each trip is given 12 s.
                if (Time.time < nextRoamLadderTime || Time.time < nextLadderSearch) return false;
                // One search per second, once the roam timer allows.
                nextLadderSearch = Time.time + 1f;
                InteractTrigger? visible = FindVisibleLadder();
                if (visible == null) return false;
                goalLadder = visible;
                goalLadderUntil = Time.time + 12f;
                nextRoamLadderTime = Time.time + UnityEngine.Random.Range(35f, 70f);
                if (currentSearch.inProgress) StopSearch(currentSearch);
            }
            // Each trip has 12 s; after that the goal is dropped.
            if (Time.time > goalLadderUntil) { goalLadder = null; return false; }
            return GoToLadder();
        }

        // Beute auf anderem Höhenniveau
        bool LadderChaseStep()
        {
            if (!LaddersEnabled || targetPlayer == null) return false;
            RefreshLadders();
            Vector3 pos = transform.position;
            Vector3 targetPos = targetPlayer.transform.position;
            // A player on a ladder matches within 3 m of it, otherwise within 1.1 m; the match is
            // remembered for 10 s.
            InteractTrigger? atTarget = NearestLadderTo(targetPos, targetPlayer.isClimbingLadder ? 3f : 1.1f);
            if (atTarget != null)
            {
                lastTargetLadder = atTarget;
                lastTargetLadderTime = Time.time;
            }
            float heightGap = Mathf.Abs(targetPos.y - pos.y);
            // A ladder is sought only for a height gap over 1.5 m, once nextClimbTime has passed.
            // A recently seen target ladder that leads toward them is preferred; otherwise, once a
            // second and only if the target can't be reached on foot, FindLadderTowards looks for
            // one.
            if (goalLadder == null && heightGap > 1.5f && Time.time >= nextClimbTime)
            {
                if (lastTargetLadder != null && Time.time - lastTargetLadderTime < 10f &&
                    TryGetLadder(lastTargetLadder, out Ladder remembered) && LeadsTowards(remembered, pos.y, targetPos.y))
                {
                    goalLadder = lastTargetLadder;
                    goalLadderUntil = Time.time + 15f;
                }
                else if (Time.time >= nextLadderSearch)
                {
                    nextLadderSearch = Time.time + 1f;
                    // Nur wenn die Beute zu Fuß nicht erreichbar ist, eine Leiter suchen.
                    if (!CanWalkTo(targetPos))
                    {
                        goalLadder = FindLadderTowards(targetPos);
                        goalLadderUntil = Time.time + 15f;
                    }
                }
            }
            if (goalLadder == null) return false;
            // Goals expire after 15 s or once within 1 m of the target's height; either way direct
            // chasing resumes.
            if (Time.time > goalLadderUntil || heightGap < 1f) { goalLadder = null; return false; }
            return GoToLadder();
        }

        bool GoToLadder()
        {
            // Dropped when the ladder no longer qualifies.
            if (!TryGetLadder(goalLadder!, out Ladder ladder)) { goalLadder = null; return false; }
            Vector3 pos = transform.position;
            bool bottomIsNear = Mathf.Abs(pos.y - ladder.bottomNav.y) <= Mathf.Abs(pos.y - ladder.topNav.y);
            Vector3 entry = bottomIsNear ? ladder.bottomNav : ladder.topNav;
            Vector3 toEntry = entry - pos;
            float heightOff = Mathf.Abs(toEntry.y);
            toEntry.y = 0f;
            // Within 1.4 m horizontally and 1.5 m vertically of the near end, the climb starts
            // once nothing else is busy. True is returned even while waiting, so the caller
            // doesn't set another destination.
            if (toEntry.magnitude < 1.4f && heightOff < 1.5f)
            {
                if (Time.time >= nextClimbTime && !openingDoor && curAttack == AttackKind.None && Time.time >= screamUntil)
                    StartClimb(ladder, bottomIsNear);
                return true;
            }
            // A failed path check abandons the ladder.
            if (!SetDestinationToPosition(entry, checkForPath: true)) { goalLadder = null; return false; }
            return true;
        }

        void StartClimb(Ladder ladder, bool up)
        {
            // Start and end points sit 0.2 m × scale back from the ladder along face. The low end
            // is at least at NavMesh height and the top just above the top NavMesh point.
            float away = 0.2f * modelScale; // einen Schritt vor dem Holm, nicht in ihm
            Vector3 bottom = ladder.bottom - ladder.face * away;
            Vector3 top = ladder.top - ladder.face * away;
            bottom.y = Mathf.Max(ladder.bottom.y, ladder.bottomNav.y);
            top.y = ladder.topNav.y + 0.05f; // knapp über dem NavMesh-Punkt oben
            float speed = currentBehaviourStateIndex == (int)State.Enraged ? ClimbSpeedRage : ClimbSpeed;
            goalLadder = null;
            // Both ladder goals are cleared so the chase doesn't aim at this ladder again right
            // away.
            lastTargetLadder = null;
            if (currentSearch.inProgress) StopSearch(currentSearch);
            // The agent is switched off so UpdateClimb can move the transform; FinishClimb
            // switches it back on for the owner.
            agent.enabled = false;
            // a is the start end and b the far end in travel order; dest is the NavMesh point past
            // b.
            Vector3 a = up ? bottom : top;
            Vector3 b = up ? top : bottom;
            Vector3 dest = up ? ladder.topNav : ladder.bottomNav;
            BeginClimb(a, b, dest, ladder.face, speed);
            // Starts locally, then on every client.
            ClimbClientRpc(a, b, dest, ladder.face, speed);
        }

        [ClientRpc]
        public void ClimbClientRpc(Vector3 a, Vector3 b, Vector3 dest, Vector3 face, float speed)
        {
            // An owner already climbing, having started in StartClimb, doesn't restart its
            // timeline.
            if (IsOwner && climbing) return;
            BeginClimb(a, b, dest, face, speed);
        }

        void BeginClimb(Vector3 a, Vector3 b, Vector3 dest, Vector3 face, float speed)
        {
            climbing = true;
            inSpecialAnimation = true; // die Position wird ab jetzt hier gesteuert
            climbStart = Time.time;
            climbP0 = transform.position;
            climbA = a;
            climbB = b;
            climbDest = dest;
            climbFace = face;
            // Tiefster Punkt des Weges, falls die Figur beim Klettern stirbt.
            climbLow = b.y >= a.y ? climbP0 : dest;
            // Approach takes distance / 3 s within 0.3–0.9 s, and the ladder takes length / speed,
            // at least 0.2 s: 4 m at 2.6 m/s is about 1.54 s. Stepping off takes distance / 2.5 s
            // within 0.35–0.9 s.
            climbT1 = Mathf.Clamp(Vector3.Distance(climbP0, a) / 3f, 0.3f, 0.9f);
            climbT2 = Mathf.Max(Vector3.Distance(a, b) / Mathf.Max(speed, 0.5f), 0.2f);
            climbT3 = Mathf.Clamp(Vector3.Distance(b, dest) / 2.5f, 0.35f, 0.9f);
            climbPhase = 0;
            climbLimbsSet = false;
            // Any door sequence or wall grab is cancelled on this client.
            openingDoor = false;
            doorGrab = false;
        }

        void UpdateClimb()
        {
            // Runs on every client. Position depends only on time since the start, so every client
            // replays the same path.
            if (!climbing) return;
            float elapsed = Time.time - climbStart;
            Vector3 pos;
            if (elapsed < climbT1)
            {
                climbPhase = 0; // anlaufen zur Einstiegssprosse
                // Approach and step-off ease in and out; the ladder part is linear.
                pos = Vector3.Lerp(climbP0, climbA, Mathf.SmoothStep(0f, 1f, elapsed / climbT1));
            }
            else if (elapsed < climbT1 + climbT2)
            {
                climbPhase = 1;
                pos = Vector3.Lerp(climbA, climbB, (elapsed - climbT1) / climbT2);
            }
            else
            {
                climbPhase = 2;
                pos = Vector3.Lerp(climbB, climbDest, Mathf.SmoothStep(0f, 1f, (elapsed - climbT1 - climbT2) / climbT3));
            }
            transform.position = pos;
            // Turns toward face at 360°/s.
            if (climbFace.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(climbFace), 360f * Time.deltaTime);
            if (elapsed >= climbT1 + climbT2 + climbT3) FinishClimb();
        }

        void FinishClimb()
        {
            climbing = false;
            // Snaps exactly to the landing point and sets serverPosition to match.
            transform.position = climbDest;
            serverPosition = climbDest;
            // 2 s must pass before another climb.
            nextClimbTime = Time.time + 2f;
            // Only the owner re-enables and warps the agent.
            if (IsOwner)
            {
                agent.enabled = true;
                agent.Warp(climbDest);
            }
            inSpecialAnimation = false;
        }

        // Punkt an der Leiter in gegebener Höhe, vor dem Holm und seitlich versetzt.
        Vector3 RailPoint(float y, Vector3 offset)
        {
            // Finds the point on the a–b line at height y, pushes it 0.2 m × scale + 0.35 m along
            // face (0.55 m at scale 1), adds the offset, then forces y.
            float dy = climbB.y - climbA.y;
            float u = Mathf.Abs(dy) > 0.01f ? Mathf.Clamp01((y - climbA.y) / dy) : 0f;
            Vector3 p = Vector3.Lerp(climbA, climbB, u) + climbFace * (0.2f * modelScale + 0.35f) + offset;
            p.y = y;
            return p;
        }

        void SetClimbLimbs()
        {
            float scale = modelScale;
            Vector3 lateral = Vector3.Cross(Vector3.up, climbFace);
            float bottomY = Mathf.Min(climbA.y, climbB.y), topY = Mathf.Max(climbA.y, climbB.y);
            bool upward = climbB.y >= climbA.y;
            // Schulterhöhe als Bezug für die Griffe
            float shoulderY = upperArm[0] != null ? upperArm[0]!.position.y : transform.position.y + 2.05f * scale;
            // Hands stay between 0.8 m above the lower end and 0.6 m above the upper one. Feet
            // stay between the lower end and 0.1 m above the upper one.
            float lowGrip = bottomY + 0.8f, highGrip = topY + 0.6f;
            float highFoot = topY + 0.1f; // Füße höchstens knapp über dem oberen Ende
            float lateralSpread = 0.22f;
            float footSpread = 0.16f * Mathf.Min(scale, 1.4f);
            // The first call of each climb places the left hand 0.55 × scale and the right 0.25 ×
            // scale above the shoulder, and staggers the feet by 0.3 × scale.
            if (!climbLimbsSet)
            {
                climbLimbsSet = true;
                for (int i = 0; i < 2; i++)
                {
                    float side = i == 0 ? -1f : 1f;
                    planted[i] = RailPoint(Mathf.Clamp(shoulderY + (i == 0 ? 0.55f : 0.25f) * scale, lowGrip, highGrip), lateral * (side * lateralSpread));
                    footPlant[i] = RailPoint(Mathf.Clamp(transform.position.y + (i == 0 ? 0f : 0.3f * scale), bottomY, highFoot), lateral * (side * footSpread) - climbFace * 0.1f);
                }
                climbHandTime = climbFootTime = Time.time;
                climbNextHand = 0;
                climbNextFoot = 1;
                Sfx("slap", 0.6f);
            }
            // Limbs only step during the ladder phase.
            if (climbPhase != 1) return;
            // At most one hand moves per 0.22 s. Going up, a hand below shoulder + 0.1 × scale
            // moves to shoulder + 0.7 × scale; going down, one above shoulder + 0.6 × scale drops
            // to shoulder height. The preferred hand is tried first, moves under 0.15 m are
            // skipped, and a moved hand passes preference to the other.
            if (Time.time - climbHandTime > 0.22f)
            {
                for (int check = 0; check < 2; check++)
                {
                    int i = (climbNextHand + check) % 2;
                    float y = planted[i].y;
                    float next = y;
                    if (upward && y < shoulderY + 0.1f * scale) next = shoulderY + 0.7f * scale;
                    else if (!upward && y > shoulderY + 0.6f * scale) next = shoulderY;
                    next = Mathf.Clamp(next, lowGrip, highGrip);
                    if (Mathf.Abs(next - y) < 0.15f) continue;
                    planted[i] = RailPoint(next, lateral * ((i == 0 ? -1f : 1f) * lateralSpread));
                    climbHandTime = Time.time;
                    climbNextHand = 1 - i;
                    Sfx("slap", 0.5f);
                    break;
                }
            }
            // Feet work the same way on their own timer. Going up, a foot below the body moves to
            // 0.45 m × scale above it; going down, one higher than that drops to body height.
            if (Time.time - climbFootTime > 0.22f)
            {
                for (int check = 0; check < 2; check++)
                {
                    int i = (climbNextFoot + check) % 2;
                    float y = footPlant[i].y;
                    float next = y;
                    if (upward && y < transform.position.y - 0.02f) next = transform.position.y + 0.45f * scale;
                    else if (!upward && y > transform.position.y + 0.45f * scale) next = transform.position.y;
                    next = Mathf.Clamp(next, bottomY, highFoot);
                    if (Mathf.Abs(next - y) < 0.15f) continue;
                    footPlant[i] = RailPoint(next, lateral * ((i == 0 ? -1f : 1f) * footSpread) - climbFace * 0.1f);
                    climbFootTime = Time.time;
                    climbNextFoot = 1 - i;
                    Sfx("step", 0.35f);
                    break;
                }
            }
        }

        void ApplyClimb()
        {
            // climbFeet rises only in the ladder phase after the limbs are placed, so the legs are
            // never solved toward unset goals.
            climbBlend = Mathf.MoveTowards(climbBlend, climbing ? 1f : 0f, Time.deltaTime * 4f);
            climbFeet = Mathf.MoveTowards(climbFeet, climbing && climbPhase == 1 && climbLimbsSet ? 1f : 0f, Time.deltaTime * 5f);
            if (climbBlend < 0.01f) return;
            Vector3 lateral = transform.right;
            // The hips tilt up to 10°; the head turns by -28° on upward climbs and 12° on downward
            // ones, scaled by the blend.
            if (hipsBone != null) hipsBone.rotation = Quaternion.AngleAxis(10f * climbBlend, lateral) * hipsBone.rotation;
            if (headBone != null) headBone.rotation = Quaternion.AngleAxis((climbB.y >= climbA.y ? -28f : 12f) * climbBlend, lateral) * headBone.rotation;
            if (climbFeet < 0.01f) return;
            for (int i = 0; i < 2; i++)
            {
                if (thighBone[i] == null || shinBone[i] == null || footBone[i] == null) continue;
                // Same knee hint as in ApplyDuck.
                SolveLimb(thighBone[i]!, shinBone[i]!, footBone[i]!, footPlant[i], climbFeet, -lateral);
            }
        }

        [ClientRpc]
        public void LightsOutClientRpc()
        {
            RoundManager roundManager = RoundManager.Instance;
            // Runs at most once per creature on each client; without a RoundManager it does
            // nothing.
            if (roundManager == null || lightsTurnedOff) return;
            lightsTurnedOff = true;
            // Remembers whether power was already off for good, so RestoreLights won't switch it
            // back on.
            lightsWereOffBefore = roundManager.powerOffPermanently;
            // Records docked LungProps; if any is later undocked or gone, power stays off.
            dockedLungs.Clear();
            foreach (LungProp lung in UnityEngine.Object.FindObjectsOfType<LungProp>())
                if (lung.isLungDocked) dockedLungs.Add(lung);
            roundManager.powerOffPermanently = true;
            roundManager.TurnOnAllLights(false);
            BreakerBox? breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            if (breaker != null && breaker.breakerBoxHum != null) breaker.breakerBoxHum.Stop();
        }

        void RestoreLights()
        {
            // Only undoes what this creature did, and only once.
            if (!lightsTurnedOff) return;
            lightsTurnedOff = false;
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null || lightsWereOffBefore) return;
            foreach (LungProp lung in dockedLungs)
                if (lung == null || !lung.isLungDocked) return; // die Apparatur wurde entfernt, der Strom bleibt aus
            // Once the flag is cleared, lights come back unless a breaker lever is switched off,
            // in which case they stay dark.
            roundManager.powerOffPermanently = false;
            BreakerBox? breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            if (breaker != null && breaker.leversSwitchedOff > 0) return;
            roundManager.TurnOnAllLights(true);
            if (breaker != null && breaker.breakerBoxHum != null) breaker.breakerBoxHum.Play();
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // A death mid-climb drops the body to climbLow: the start of an upward climb or the
            // landing of a downward one.
            if (climbing)
            {
                climbing = false;
                inSpecialAnimation = false;
                transform.position = climbLow;
                serverPosition = climbLow;
            }
            if (humSource != null) humSource.Stop();
            // Restores power when the checks in RestoreLights allow it.
            RestoreLights();
        }

        static void SetupAudio(AudioSource? source, float maxDistance)
        {
            if (source == null) return;
            // Fully 3D with linear fall-off from 4 m to maxDistance and no Doppler.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
        }

        void Voice(string sound, float volume, bool transmit = false)
        {
            // Missing clips are skipped without error; transmit also relays the sound to
            // walkie-talkies.
            AudioClip? clip = Sounds.Get(sound);
            if (clip == null || creatureVoice == null) return;
            creatureVoice.PlayOneShot(clip, volume);
            if (transmit) WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, volume);
        }

        void Sfx(string sound, float volume)
        {
            AudioClip? clip = Sounds.Get(sound);
            if (clip == null || creatureSFX == null) return;
            // Random pitch within ±8%; it stays set on creatureSFX for whatever plays next.
            creatureSFX.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            creatureSFX.PlayOneShot(clip, volume);
        }

        // Eigene Quelle für das Summen beim Umherstreifen.
        AudioSource? CreateHumSource()
        {
            // Returns null when there is no voice source. The child source shares the voice mixer
            // group, doesn't loop, and fades from full at 2 m to silence at 30 m.
            if (creatureVoice == null) return null;
            var go = new GameObject("LongArmHum");
            go.transform.SetParent(creatureVoice.transform, false);
            var source = go.AddComponent<AudioSource>();
            source.outputAudioMixerGroup = creatureVoice.outputAudioMixerGroup;
            source.playOnAwake = false;
            source.loop = false;
            SetupAudio(source, 30f);
            source.minDistance = 2f;
            return source;
        }

        void UpdateHum(bool busy)
        {
            if (humSource == null) return;
            // The hum plays only while roaming, not busy, not stunned, and when enabled in config.
            bool humming = !busy && currentBehaviourStateIndex == (int)State.Roaming && stunNormalizedTimer <= 0f && Plugin.BoundConfig.Humming.Value;
            if (!humming)
            {
                if (humSource.isPlaying)
                {
                    // Otherwise it fades out at 4 per second (0.55 to silence in about 0.14 s) and
                    // the next hum is pushed at least 3 s away.
                    humSource.volume = Mathf.MoveTowards(humSource.volume, 0f, Time.deltaTime * 4f);
                    if (humSource.volume <= 0.001f) humSource.Stop();
                }
                nextHumTime = Mathf.Max(nextHumTime, Time.time + 3f);
                return;
            }
            if (humSource.isPlaying)
            {
                // While playing, the volume returns to HumVolume at 2 per second.
                humSource.volume = Mathf.MoveTowards(humSource.volume, HumVolume, Time.deltaTime * 2f);
                return;
            }
            if (Time.time < nextHumTime) return;
            AudioClip? clip = Sounds.Get("hum");
            // Without a clip, the hum is retried in 30 s.
            if (clip == null) { nextHumTime = Time.time + 30f; return; }
            humSource.clip = clip;
            humSource.volume = HumVolume;
            humSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
            humSource.Play();
            WalkieTalkie.TransmitOneShotAudio(humSource, clip, HumVolume);
            // The next hum starts 3.5–9 s after this one ends.
            nextHumTime = Time.time + clip.length + UnityEngine.Random.Range(3.5f, 9f);
        }

        void UpdateSounds()
        {
            int state = currentBehaviourStateIndex;
            // busy covers attacks, recovery and screams.
            bool busy = curAttack != AttackKind.None || Time.time < screamUntil;
            // Footsteps follow distance walked: every 1.35 m, or 2.1 m when enraged, and never
            // closer than 0.2 s apart.
            if (!busy && !climbing && moveSpeed > 0.4f)
            {
                stepDistance += moveSpeed * Time.deltaTime;
                bool heavy = state == (int)State.Enraged;
                if (stepDistance >= (heavy ? 2.1f : 1.35f) && Time.time - lastStepTime > 0.2f)
                {
                    stepDistance = 0f;
                    lastStepTime = Time.time;
                    // Volume is 1 when enraged and 0.35 when stalking; otherwise 0.4 + 0.07 ×
                    // speed, clamped to 0.5–0.9, which is 0.645 at 3.5 m/s.
                    Sfx("step", heavy ? 1f : state == (int)State.Stalking ? 0.35f : Mathf.Clamp(0.4f + moveSpeed * 0.07f, 0.5f, 0.9f));
                }
            }
            // While enraged, wail and sob alternate, the next one due at 93% of the current clip's
            // length (2 s if missing). They pause during screams, lunges and recovery.
            if (state == (int)State.Enraged && Time.time >= nextWailTime && Time.time >= screamUntil &&
                curAttack != AttackKind.Lunge && curAttack != AttackKind.Recover)
            {
                wailToggle = !wailToggle;
                AudioClip? clip = Sounds.Get(wailToggle ? "wail" : "sob");
                nextWailTime = Time.time + (clip != null ? clip.length * 0.93f : 2f);
                if (clip != null && creatureVoice != null) creatureVoice.PlayOneShot(clip, 1f);
            }
            // Croaks come every 6–14 s, louder while roaming and quieter while stalking, never
            // while fleeing or enraged. During a hum the roaming croak is retried a second later.
            if (Time.time >= nextCroakTime)
            {
                nextCroakTime = Time.time + UnityEngine.Random.Range(6f, 14f);
                if (!busy && state == (int)State.Roaming)
                {
                    if (humSource != null && humSource.isPlaying) nextCroakTime = Time.time + 1f; // während des Summens nicht krächzen
                    else Voice("croak", 0.75f);
                }
                else if (!busy && state == (int)State.Stalking)
                {
                    Voice("croak", 0.4f);
                }
            }
            UpdateHum(busy);
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            // Schaden nur über die Angriffe, nicht über Körperkontakt.
        }

        public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // A creature that is already dead does nothing further after the base call.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            Voice("hurt", 0.9f);
            // Health drops by force; only the owner carries out the kill.
            enemyHP -= force;
            if (IsOwner && enemyHP <= 0)
            {
                if (currentSearch.inProgress) StopSearch(currentSearch);
                KillEnemyOnOwnerClient();
            }
        }

        [ClientRpc]
        public void ScreamClientRpc(bool rage)
        {
            // Max keeps a longer freeze already running.
            screamUntil = Mathf.Max(screamUntil, Time.time + ScreamFreeze);
            if (rage ? hasRageParam : hasScreamParam) creatureAnimator.SetTrigger(rage ? "RageScream" : "Scream");
            // Uses the Sounds clip first, then rageSFX for a rage, then screamSFX.
            AudioClip? clip = Sounds.Get(rage ? "rage" : "scream") ?? (rage && rageSFX != null ? rageSFX : screamSFX);
            if (clip != null)
            {
                creatureVoice.PlayOneShot(clip);
                WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip);
            }
            PlayerControllerB? local = GameNetworkManager.Instance.localPlayerController;
            // Shakes the camera of a local player within 15 m: big for rage, small for a plain
            // scream.
            if (local != null && Vector3.Distance(local.transform.position, transform.position) < 15f)
                HUDManager.Instance.ShakeCamera(rage ? ScreenShakeType.Big : ScreenShakeType.Small);
        }

        [ClientRpc]
        public void SetRageTargetClientRpc(int playerId)
        {
            // Setting a target delays the first wail 1.4 s, just after the 1.3 s scream freeze.
            if (playerId >= 0) nextWailTime = Time.time + 1.4f;
            // -1 clears the target; other values index allPlayerScripts.
            targetPlayer = playerId < 0 ? null : StartOfRound.Instance.allPlayerScripts[playerId];
        }
    }
}
