// Stand-in for the game's own assembly (its enemy base class, players, items, doors, ladders, lights
// and round managers), which no registry serves. Plain, with the members the plug-in and the host call.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Mauling }

public enum ScreenShakeType { Small, Big }

public class EnemyBehaviourState
{
    public string name;
    public string parameterString;
}

public class AISearchRoutine
{
    public bool inProgress;
    internal readonly List<GameObject> unsearchedNodes = new List<GameObject>();
    internal GameObject currentTargetNode;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class EnemyAI : NetworkBehaviour
{
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public AudioClip dieSFX;
    public Transform eye;
    public NavMeshAgent agent;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;
    public EnemyBehaviourState currentBehaviourState;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public AISearchRoutine currentSearch = new AISearchRoutine();
    public GameObject[] allAINodes = new GameObject[0];
    public float stunNormalizedTimer;
    public float openDoorSpeedMultiplier = 1f;
    public bool useSecondaryAudiosOnAnimatedObjects;
    public bool inSpecialAnimation;
    public Vector3 serverPosition;
    float intervalTimer;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        allAINodes = GameObject.FindGameObjectsWithTag("AINode");
        serverPosition = transform.position;
        if (enemyBehaviourStates != null && enemyBehaviourStates.Length > currentBehaviourStateIndex)
            currentBehaviourState = enemyBehaviourStates[currentBehaviourStateIndex];
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        intervalTimer -= Time.deltaTime;
        if (intervalTimer > 0f || !IsOwner) return;
        intervalTimer = 0.2f;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
        if (currentSearch.inProgress) SearchStep(currentSearch);
    }

    public void StartSearch(Vector3 startOfSearch)
    {
        currentSearch = new AISearchRoutine();
        currentSearch.inProgress = true;
        SearchStep(currentSearch);
    }

    public void StopSearch(AISearchRoutine search)
    {
        search.inProgress = false;
        search.currentTargetNode = null;
    }

    // A node on this floor; doors and walls between are left to the walk.
    bool Reachable(GameObject node) => Mathf.Abs(node.transform.position.y - transform.position.y) <= 1f;

    // The unsearched nodes on this floor, nearest first; when all are searched the search begins again.
    void SearchStep(AISearchRoutine search)
    {
        GameObject node = search.currentTargetNode;
        if (node != null && Vector3.Distance(transform.position, node.transform.position) > 1f && Reachable(node)) return;
        if (!search.unsearchedNodes.Any(Reachable)) search.unsearchedNodes.AddRange(allAINodes.Where(n => n != null && !search.unsearchedNodes.Contains(n)));
        node = search.unsearchedNodes.Where(Reachable).OrderBy(n => Vector3.Distance(transform.position, n.transform.position)).FirstOrDefault();
        search.currentTargetNode = node;
        if (node == null) return;
        search.unsearchedNodes.Remove(node);
        SetDestinationToPosition(node.transform.position);
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            var path = new NavMeshPath();
            if (!agent.CalculatePath(position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        }
        agent.SetDestination(position);
        return true;
    }

    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false)
    {
        var path = new NavMeshPath();
        foreach (GameObject node in allAINodes.Where(n => n != null).OrderByDescending(n => Vector3.Distance(pos, n.transform.position)))
        {
            if (avoidLineOfSight && !Physics.Linecast(node.transform.position + Vector3.up, pos + Vector3.up, ~0, QueryTriggerInteraction.Ignore)) continue;
            if (agent.CalculatePath(node.transform.position, path) && path.status == NavMeshPathStatus.PathComplete) return node.transform;
        }
        return null;
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60)
    {
        Transform from = eye != null ? eye : transform;
        Vector3 to = objectPosition - from.position;
        if (to.magnitude > range || Vector3.Angle(from.forward, to) > width) return false;
        return !Physics.Linecast(from.position, objectPosition, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Switches at once on this object only, unlike the game's version, which is a ClientRpc sent
    /// over Netcode to every client.
    /// </summary>
    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        if (stateIndex == currentBehaviourStateIndex) return;
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = enemyBehaviourStates[stateIndex];
        Debug.Log($"{name}: state {currentBehaviourState.name}");
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead) return;
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        Debug.Log($"{name}: stunned for {stunNormalizedTimer:F1} s");
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        Debug.Log($"{name}: dies");
        if (creatureVoice != null && dieSFX != null) creatureVoice.PlayOneShot(dieSFX);
        if (agent != null) agent.enabled = false;
        if (destroy) Destroy(gameObject);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        Debug.Log($"{name}: hit with force {force}");

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void OnDestroy() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool allPlayersDead;
    public int collidersAndRoomMask = ~0;
    void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<Light> allPoweredLights = new List<Light>();
    public bool powerOffPermanently;
    void Awake() => Instance = this;

    public void TurnOnAllLights(bool on)
    {
        foreach (Light light in allPoweredLights) light.enabled = on;
        Debug.Log("lights " + (on ? "on" : "off"));
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    void Awake() => Instance = this;
    public void ShakeCamera(ScreenShakeType shakeType) => Debug.Log($"camera shake {shakeType}");
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed;
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
    public AudioSource flashlightAudio;
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;
}

public class WalkieTalkie : GrabbableObject
{
    /// <summary>Sends a sound to the walkie-talkies in use; the host's levels have none, so nothing is heard.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie walkie in FindObjectsOfType<WalkieTalkie>().Where(w => w.isBeingUsed))
            Debug.Log($"{walkie.name}: transmits {clip.name}");
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) =>
        boolValue = !setBoolFalse && (overrideBool || !boolValue);
}

/// <summary>An enemy within 1.5 m raises the meter by its openDoorSpeedMultiplier a second; past 1 the door opens.</summary>
public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    float enemyDoorMeter;
    bool isDoorOpened;

    /// <summary>
    /// Here enemies are found by distance each frame and opening only disables the collider. In the
    /// game, the meter grows in OnTriggerStay while an enemy's collider is inside the door's
    /// trigger, and opening plays the door's animation.
    /// </summary>
    void Update()
    {
        if (isDoorOpened || isLocked) return;
        foreach (EnemyAI enemy in FindObjectsOfType<EnemyAI>())
        {
            if (enemy.isEnemyDead || Vector3.Distance(enemy.transform.position, transform.position) > 1.5f) continue;
            enemyDoorMeter += Time.deltaTime * enemy.openDoorSpeedMultiplier;
            if (enemyDoorMeter > 1f) OpenDoorAsEnemyServerRpc();
        }
    }

    public void OpenDoorAsEnemyServerRpc()
    {
        if (isDoorOpened) return;
        isDoorOpened = true;
        enemyDoorMeter = 0f;
        Collider collider = GetComponent<Collider>();
        if (collider != null) collider.enabled = false;
        Debug.Log($"{name}: opened by an enemy");
    }
}

public class InteractTrigger : NetworkBehaviour
{
    public bool isLadder;
    public bool interactable = true;
    public Transform topOfLadderPosition;
    public Transform bottomOfLadderPosition;
    public Transform ladderPlayerPositionNode;
}

public class BreakerBox : NetworkBehaviour
{
    public int leversSwitchedOff;
    public AudioSource breakerBoxHum;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public ulong playerClientId;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInsideFactory = true;
        public bool isClimbingLadder;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public Light helmetLight;
        public Camera gameplayCamera;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            Debug.Log($"player {playerClientId}: {damageNumber} damage ({causeOfDeath}), health {health}");
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation, default);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            Debug.Log($"player {playerClientId}: killed ({causeOfDeath})");
            StartOfRound round = StartOfRound.Instance;
            round.allPlayersDead = round.allPlayerScripts.All(p => p.isPlayerDead);
        }
    }
}
