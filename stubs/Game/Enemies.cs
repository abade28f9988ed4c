// Stand-in for the game's enemies: a plain EnemyAI base and one subclass per kind that the
// plug-in treats apart, under the type names it looks up. Each holds, as plain fields and
// methods, what the plug-in reads, writes or calls on it; the behaviour is a few lines each, so
// the plug-in's effect on them can be seen. Not the game's AI.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public PlayerControllerB targetPlayer;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public int previousBehaviourState;
    public bool isOutside;
    public bool ventAnimationFinished;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public bool lostPlayerInChase;
    public Vector3 destination;
    public Vector3 serverPosition;
    public float timeSinceSpawn;
    public EnemyAINestSpawnObject nestObject;
    /// <summary>What the enemy last heard, and how many noises it has heard.</summary>
    public Vector3 lastHeardNoisePosition;
    public int noisesHeard;
    public NavMeshAgent agent;
    public Animator creatureAnimator;

    /// <summary>An enemy that needs a nest takes a matching one from the round's list.</summary>
    public override void OnNetworkSpawn()
    {
        if (enemyType == null || !enemyType.requireNestObjectsToSpawn || RoundManager.Instance == null) return;
        nestObject = RoundManager.Instance.enemyNestSpawnObjects.FirstOrDefault(n => n != null && n.enemyType == enemyType);
        if (nestObject == null)
        {
            Debug.Log(name + " found no nest and despawns.");
            GetComponent<NetworkObject>().Despawn();
            return;
        }
        RoundManager.Instance.enemyNestSpawnObjects.Remove(nestObject);
    }

    public virtual void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        creatureAnimator = GetComponentInChildren<Animator>();
        serverPosition = transform.position;
    }

    /// <summary>Walks toward the target player, else toward its destination.</summary>
    public virtual void Update()
    {
        timeSinceSpawn += Time.deltaTime;
        if (isEnemyDead || inSpecialAnimation) return;
        if (targetPlayer != null && targetPlayer.isPlayerDead) { targetPlayer = null; movingTowardsTargetPlayer = false; }
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (agent != null && agent.enabled && agent.isOnNavMesh && (movingTowardsTargetPlayer || moveTowardsDestination)) agent.SetDestination(destination);
        serverPosition = transform.position;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        previousBehaviourState = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    /// <summary>
    /// The checkForPath argument is ignored here and true is always returned. In the game's
    /// version, a call with checkForPath asks the navigation mesh for a path and returns false when
    /// no full path to the position exists.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        destination = position;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        return true;
    }

    /// <summary>
    /// Only null and death are checked here, and cannotBeInShip is ignored. The game's version also
    /// rejects players who are not controlled, players already in an animation with an enemy, and
    /// players inside when the enemy is outside or the reverse. With cannotBeInShip, it also
    /// rejects players in the ship room.
    /// </summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false) => playerScript != null && !playerScript.isPlayerDead;

    /// <summary>A player standing at the noise becomes the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesNoisePlayedInOneSpot = 0, int noiseID = 0)
    {
        lastHeardNoisePosition = noisePosition;
        noisesHeard++;
        if (isEnemyDead || StartOfRound.Instance == null) return;
        PlayerControllerB heard = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && PlayerIsTargetable(p) && Vector3.Distance(p.transform.position, noisePosition) < 3f);
        if (heard == null) return;
        SetMovingTowardsTargetPlayer(heard);
        lostPlayerInChase = false;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    /// <summary>The host's part: an enemy beside the player kills it with its own attack.</summary>
    public virtual bool TryKillPlayerInReach(PlayerControllerB player) => false;

    protected bool NearTarget(float distance) => targetPlayer != null && !targetPlayer.isPlayerDead && Vector3.Distance(transform.position, targetPlayer.transform.position) <= distance;
}

/// <summary>The trigger through which an enemy touches players.</summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
}

/// <summary>Shared kill animation: the victim dies after half a second unless it is cancelled.</summary>
public abstract class KillingEnemyAI : EnemyAI
{
    public bool inKillAnimation;
    public bool startingKillAnimationLocalClient;
    public Coroutine killAnimationCoroutine;

    protected bool StartKill(PlayerControllerB player)
    {
        if (player == null || player.isPlayerDead || isEnemyDead || inKillAnimation) return false;
        inKillAnimation = true;
        inSpecialAnimation = true;
        inSpecialAnimationWithPlayer = player;
        targetPlayer = player;
        killAnimationCoroutine = StartCoroutine(KillAnimation(player));
        return true;
    }

    IEnumerator KillAnimation(PlayerControllerB player)
    {
        yield return new WaitForSeconds(0.5f);
        player.KillPlayer(Vector3.zero);
        killAnimationCoroutine = null;
        FinishKillAnimation(player.isPlayerDead);
    }

    /// <summary>The kill is over; after a kill the enemy has lost its target.</summary>
    public virtual void FinishKillAnimation(bool killedPlayer)
    {
        inKillAnimation = false;
        inSpecialAnimation = false;
        inSpecialAnimationWithPlayer = null;
        if (!killedPlayer) return;
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        lostPlayerInChase = true;
    }

    public void CancelSpecialAnimationWithPlayer()
    {
        if (killAnimationCoroutine != null) StopCoroutine(killAnimationCoroutine);
        killAnimationCoroutine = null;
        inKillAnimation = false;
        inSpecialAnimation = false;
        inSpecialAnimationWithPlayer = null;
    }
}

public class MaskedPlayerEnemy : KillingEnemyAI
{
    public PlayerControllerB lastPlayerKilled;
    public List<int> playersKilled = new List<int>();

    public override bool TryKillPlayerInReach(PlayerControllerB player)
    {
        if (!StartKill(player)) return false;
        playersKilled.Add((int)player.playerClientId);
        lastPlayerKilled = player;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FinishKillAnimation(bool killedPlayer) => base.FinishKillAnimation(killedPlayer);

    /// <summary>Touching a player starts the kill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other) => TryKillPlayerInReach(other.GetComponentInParent<PlayerControllerB>());
}

public class FlowermanAI : KillingEnemyAI
{
    public bool killingPlayer;
    public float angerMeter;

    public override bool TryKillPlayerInReach(PlayerControllerB player)
    {
        StartKillAnimation((int)player.playerClientId);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartKillAnimation(int playerObjectId) => StartKill(StartOfRound.Instance.allPlayerScripts[playerObjectId]);
}

/// <summary>The Maneater: a baby (state 0) that becomes an adult (state 1 and up) and only then hunts and kills.</summary>
public class CaveDwellerAI : KillingEnemyAI
{
    public int focusLevel;
    public bool leaping;
    public bool screaming;
    public bool chasingAfterLeap;
    public bool beganCooldown;
    public float leapTimer;
    public float screamTimer;
    public float noPlayersTimer;
    public bool isFakingBabyVoice;
    public bool hasPlayerFoundBaby;
    public bool nearTransforming;
    public bool inTransformingAnimation;
    public float chaseSpeed = 10f;
    public float attackRunSpeed = 14f;
    public GameObject adultContainer;
    public GameObject babyContainer;
    public Transform BabyEye;
    public Animator babyCreatureAnimator;
    public Coroutine killPlayerAnimCoroutine;

    public override void Update()
    {
        if (currentBehaviourStateIndex < 1) { movingTowardsTargetPlayer = false; moveTowardsDestination = false; }
        base.Update();
    }

    public override bool TryKillPlayerInReach(PlayerControllerB player)
    {
        if (currentBehaviourStateIndex < 1) return false;
        KillPlayerAnimationServerRpc((int)player.playerClientId);
        return inKillAnimation;
    }

    /// <summary>
    /// This is a plain method with no ServerRpc attribute, so it runs at once on the caller. With
    /// that attribute, Netcode for GameObjects would instead send the call to the server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerAnimationServerRpc(int playerObjectId)
    {
        if (StartKill(StartOfRound.Instance.allPlayerScripts[playerObjectId])) killPlayerAnimCoroutine = killAnimationCoroutine;
    }

    /// <summary>
    /// The name says ClientRpc, but nothing is sent here: the animation is cancelled only on the
    /// object it is called on. With the ClientRpc attribute, Netcode for GameObjects would run it
    /// on every client.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelKillAnimationClientRpc() => CancelSpecialAnimationWithPlayer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FinishKillAnimation(bool killedPlayer) => base.FinishKillAnimation(killedPlayer);
}

public class CrawlerAI : EnemyAI { }

public class FlowerSnakeEnemy : EnemyAI { }

/// <summary>
/// The Jester: a box (state 0) that starts cranking once it has a target, cranks (state 1) until
/// popUpTimer runs out, then pops (state 2) and chases; without a target it resets to the box.
/// </summary>
public class JesterAI : EnemyAI
{
    public float beginCrankingTimer;
    public float popUpTimer;
    public float noPlayersToChaseTimer;
    public bool targetingPlayer;
    public bool inKillAnimation;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        SetJesterInitialValues();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetJesterInitialValues()
    {
        beginCrankingTimer = 6f;
        popUpTimer = 8f;
        noPlayersToChaseTimer = 0f;
        targetingPlayer = false;
        Animator animator = GetComponentInChildren<Animator>();
        animator.SetBool("turningCrank", false);
        animator.SetBool("poppedOut", false);
    }

    public override void Update()
    {
        if (currentBehaviourStateIndex == 0 && targetPlayer != null && (beginCrankingTimer -= Time.deltaTime) <= 0f)
        {
            SwitchToBehaviourState(1);
            creatureAnimator.SetBool("turningCrank", true);
        }
        else if (currentBehaviourStateIndex == 1 && (popUpTimer -= Time.deltaTime) <= 0f)
        {
            SwitchToBehaviourState(2);
            creatureAnimator.SetBool("turningCrank", false);
            creatureAnimator.SetBool("poppedOut", true);
        }
        else if (currentBehaviourStateIndex == 2 && targetPlayer == null && (noPlayersToChaseTimer -= Time.deltaTime) <= 0f)
        {
            SwitchToBehaviourState(0);
            SetJesterInitialValues();
        }
        if (currentBehaviourStateIndex < 2) { movingTowardsTargetPlayer = false; moveTowardsDestination = false; }
        base.Update();
    }
}

/// <summary>The eyeless dog: it lunges at a target within six units and kills on reaching it.</summary>
public class MouthDogAI : EnemyAI
{
    public bool inLunge;
    public bool hasEnteredChaseMode;
    public float suspicionLevel;
    public float lungeCooldown;
    public float stunNormalizedTimer;
    public int stunnedIndefinitely;
    public PlayerControllerB stunnedByPlayer;

    /// <summary>The dog hunts by sound: each noise raises its suspicion.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesNoisePlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesNoisePlayedInOneSpot, noiseID);
        suspicionLevel += noiseLoudness;
        if (targetPlayer != null) hasEnteredChaseMode = true;
    }

    public override void Update()
    {
        base.Update();
        lungeCooldown -= Time.deltaTime;
        if (!inLunge && lungeCooldown <= 0f && NearTarget(6f)) EnterLunge();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterLunge()
    {
        inLunge = true;
        hasEnteredChaseMode = true;
        lungeCooldown = 2f;
        StartCoroutine(Lunge());
    }

    IEnumerator Lunge()
    {
        yield return new WaitForSeconds(0.4f);
        if (NearTarget(2f)) KillPlayer((int)targetPlayer.playerClientId);
        EndLungeServerRpc();
    }

    /// <summary>
    /// Both lunge-ending calls are direct calls here, so inLunge is cleared in the same frame.
    /// Under Netcode for GameObjects, the server and client hops would each go over the network.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndLungeServerRpc() => EndLungeClientRpc();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndLungeClientRpc() => inLunge = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayer(int playerId) => StartOfRound.Instance.allPlayerScripts[playerId].KillPlayer(Vector3.zero);

    public void PlayAnimationOfCurrentState() => creatureAnimator?.SetBool("inSpawningAnimation", false);
}

/// <summary>Baboon hawks gather into a scouting group under the highest leadership level.</summary>
public class BaboonBirdAI : EnemyAI
{
    public class BaboonHawkGroup
    {
        public BaboonBirdAI leader;
        public List<BaboonBirdAI> members = new List<BaboonBirdAI>();
    }

    public int leadershipLevel;
    public BaboonHawkGroup scoutingGroup;
    public Vector3 baboonCampPosition;

    public override void Start()
    {
        base.Start();
        leadershipLevel = Random.Range(0, 100);
    }

    public void StartScoutingGroup(BaboonBirdAI firstMember, bool syncWithClients)
    {
        scoutingGroup = new BaboonHawkGroup { leader = this };
        scoutingGroup.members.Add(this);
        firstMember.JoinScoutingGroup(this);
    }

    public void JoinScoutingGroup(BaboonBirdAI otherBaboon)
    {
        if (otherBaboon.scoutingGroup == null) return;
        scoutingGroup = otherBaboon.scoutingGroup;
        if (!scoutingGroup.members.Contains(this)) scoutingGroup.members.Add(this);
    }
}

/// <summary>
/// The forest giant: it looks for players every fifth of a second and chases (state 1) the one
/// it sees; its animator's velocity blend is left to whoever drives it.
/// </summary>
public class ForestGiantAI : EnemyAI
{
    public PlayerControllerB chasingPlayer;
    public PlayerControllerB watchingPlayer;
    public Transform eye;
    float nextLookTime;

    public override void Update()
    {
        if (Time.time >= nextLookTime && currentBehaviourStateIndex == 0)
        {
            nextLookTime = Time.time + 0.2f;
            LookForPlayers();
        }
        if (chasingPlayer != null) SetMovingTowardsTargetPlayer(chasingPlayer);
        base.Update();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookForPlayers()
    {
        Transform from = eye != null ? eye : transform;
        if (GetAllPlayersInLineOfSightNonAlloc(70f, 30f, from, 3f, ~0) == 0) return;
        chasingPlayer = StartOfRound.Instance.allPlayerScripts.First(p => PlayerIsTargetable(p) && Vector3.Distance(p.transform.position, from.position) <= 30f);
        SwitchToBehaviourState(1);
        HasFoundPlayerInChaseClientRpc();
    }

    /// <summary>
    /// The layerMask argument is unused and no ray is cast, so walls never hide a player here. The
    /// game's version also drops players whose line from the eye is blocked by geometry on that
    /// mask.
    /// </summary>
    public int GetAllPlayersInLineOfSightNonAlloc(float width, float range, Transform eyeObject, float proximityCheck, int layerMask)
    {
        if (StartOfRound.Instance == null) return 0;
        return StartOfRound.Instance.allPlayerScripts.Count(p => PlayerIsTargetable(p)
            && Vector3.Distance(p.transform.position, eyeObject.position) <= range
            && (Vector3.Distance(p.transform.position, eyeObject.position) <= proximityCheck || Vector3.Angle(eyeObject.forward, p.transform.position - eyeObject.position) <= width));
    }

    public void HasFoundPlayerInChaseClientRpc() => creatureAnimator?.SetBool("Chasing", true);
}

/// <summary>
/// The Old Bird: dormant in its nest (state 0) until woken, then it roams (state 1) and keeps the
/// nearest other enemy as a threat; it fires no missiles here, but a missile of its can be made.
/// </summary>
public class RadMechAI : EnemyAI
{
    public bool inTorchPlayerAnimation;
    public bool disableWalking;
    public bool attemptingGrab;
    public Coroutine torchPlayerCoroutine;
    public Transform focusedThreatTransform;
    public int explosionsStarted;

    public override void Update()
    {
        if (currentBehaviourStateIndex == 0) { moveTowardsDestination = false; return; }
        EnemyAI nearest = FindObjectsOfType<EnemyAI>().Where(e => e != this && !e.isEnemyDead).OrderBy(e => Vector3.Distance(e.transform.position, transform.position)).FirstOrDefault();
        focusedThreatTransform = nearest != null && Vector3.Distance(nearest.transform.position, transform.position) <= 25f ? nearest.transform : null;
        base.Update();
    }

    public void CancelTorchPlayerAnimation()
    {
        if (torchPlayerCoroutine != null) StopCoroutine(torchPlayerCoroutine);
        torchPlayerCoroutine = null;
        inTorchPlayerAnimation = false;
        inSpecialAnimation = false;
        inSpecialAnimationWithPlayer = null;
    }

    public void StartExplosion(Vector3 explosionPosition, Vector3 forwardRotation, bool calledByClient) => explosionsStarted++;
}

/// <summary>A missile of the Old Bird's: each flight step moves it along its forward.</summary>
public class RadMechMissile : MonoBehaviour
{
    public RadMechAI RadMechScript;
    public float currentMissileSpeed = 20f;
    public bool hitWall;

    void Update() => FlyStep();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlyStep()
    {
        if (hitWall) return;
        transform.position += transform.forward * (currentMissileSpeed * Time.deltaTime);
    }
}

/// <summary>
/// The kidnapper fox: it hides in its mold; a target within twelve units is caught by its tongue,
/// dragged to it (state 2) and killed there.
/// </summary>
public class BushWolfEnemy : EnemyAI
{
    public bool isHiding = true;
    public Transform tongueTarget;
    public PlayerControllerB draggingPlayer;
    public bool dragging;
    public bool startedShootingTongue;
    public bool inKillAnimation;
    public Coroutine killPlayerCoroutine;
    public Vector3 currentHidingSpot;
    public Vector3 mostHiddenPosition;
    public Vector3 aggressivePosition;

    public override void Update()
    {
        base.Update();
        if (isEnemyDead || inKillAnimation) return;
        if (!dragging && NearTarget(12f))
        {
            startedShootingTongue = true;
            tongueTarget = targetPlayer.transform;
            draggingPlayer = targetPlayer;
            dragging = true;
            SwitchToBehaviourState(2);
        }
        if (!dragging || draggingPlayer == null) return;
        Transform dragged = draggingPlayer.transform;
        dragged.position = Vector3.MoveTowards(dragged.position, transform.position, 6f * Time.deltaTime);
        if (Vector3.Distance(dragged.position, transform.position) <= 1.5f)
        {
            inKillAnimation = true;
            killPlayerCoroutine = StartCoroutine(KillPlayerAnimation(draggingPlayer));
        }
    }

    IEnumerator KillPlayerAnimation(PlayerControllerB player)
    {
        yield return new WaitForSeconds(0.5f);
        player.KillPlayer(Vector3.zero);
        CancelKillAnimation();
        CancelReelingPlayerIn();
    }

    public void CancelReelingPlayerIn()
    {
        tongueTarget = null;
        draggingPlayer = null;
        dragging = false;
        startedShootingTongue = false;
    }

    public void CancelKillAnimation()
    {
        if (killPlayerCoroutine != null) StopCoroutine(killPlayerCoroutine);
        killPlayerCoroutine = null;
        inKillAnimation = false;
    }

    public void CalculateNestRange(bool useCurrentHidingSpot) { }
}

/// <summary>Circuit bees: their hive is spawned beside them the moment they spawn.</summary>
public class RedLocustBees : EnemyAI
{
    public GrabbableObject hive;
    public bool hasSpawnedHive;
    public Item hivePrefabItem;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (hasSpawnedHive || hivePrefabItem == null) return;
        hive = Instantiate(hivePrefabItem.spawnPrefab, transform.position + transform.right * 1.5f, Quaternion.identity).GetComponent<GrabbableObject>();
        hive.GetComponent<NetworkObject>().Spawn();
        hasSpawnedHive = true;
    }
}

/// <summary>The giant sapsucker: it takes its nest when it spawns and lays its eggs there when it starts.</summary>
public class GiantKiwiAI : EnemyAI
{
    public GameObject birdNest;
    public List<GrabbableObject> eggs = new List<GrabbableObject>();
    public Item eggItem;

    public override void Start()
    {
        base.Start();
        if (nestObject != null) PlaceBirdNest();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceBirdNest()
    {
        birdNest = nestObject.gameObject;
        for (int i = 0; i < 3; i++)
        {
            GrabbableObject egg = Instantiate(eggItem.spawnPrefab, birdNest.transform.position + new Vector3(i * 0.6f - 0.6f, 0.3f, 0f), Quaternion.identity).GetComponent<GrabbableObject>();
            egg.GetComponent<NetworkObject>().Spawn();
            eggs.Add(egg);
        }
    }
}
