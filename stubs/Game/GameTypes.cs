// Stand-in for the game's own types: the fields and methods that the plug-in uses, directly or by
// name through reflection, with plain bodies. Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool requireNestObjectsToSpawn;
    public GameObject nestSpawnPrefab;
    public int nestsSpawned;
}

/// <summary>A nest placed in the level; an enemy that needs one takes it when it spawns.</summary>
public class EnemyAINestSpawnObject : MonoBehaviour
{
    public EnemyType enemyType;
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int minValue;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    /// <summary>
    /// The rarity argument is dropped in this stub, which keeps only the enemy type, unlike the
    /// game's class, which keeps a rarity weight.
    /// </summary>
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; }
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public bool canSpawnMold;
    public int moldSpreadIterations;
    public int moldStartPosition;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public float fallTime;
}

public class CaveDwellerPhysicsProp : GrabbableObject { }

/// <summary>A volume of local fog in the moon's environment.</summary>
public class LocalVolumetricFog : Behaviour { }

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; internal set; }
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; internal set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public Transform elevatorTransform;
    void Awake() => Instance = this;

    /// <summary>Every dead player comes back to life at full health.</summary>
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player == null || !player.isPlayerDead) continue;
            player.isPlayerDead = false;
            player.health = 100;
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; internal set; }
    public SelectableLevel currentLevel;
    public List<EnemyAINestSpawnObject> enemyNestSpawnObjects = new List<EnemyAINestSpawnObject>();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public MoldSpreadManager moldManager;
    void Awake() => Instance = this;

    /// <summary>Spawns the level's enemy number enemyNumber there, on the network, at once.</summary>
    public void SpawnEnemyOnServer(Vector3 spawnPosition, float yRot, int enemyNumber = -1)
    {
        GameObject prefab = currentLevel.Enemies[enemyNumber].enemyType.enemyPrefab;
        GameObject enemy = Instantiate(prefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.GetComponent<NetworkObject>().Spawn(true);
        if (enemy) SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
    }

    public void RefreshEnemiesList() => SpawnedEnemies.RemoveAll(e => e == null);

    /// <summary>The game calls this when the level's floor is generated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratedFloorPostProcessing() { }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; internal set; }
    public TMPro.TMP_InputField chatTextField;
    /// <summary>What DisplayTip showed, oldest first; the host reads and clears it.</summary>
    public readonly List<string> shownTips = new List<string>();
    void Awake() => Instance = this;

    public int shownHealth = 100;
    public Animator HUDAnimator;
    public bool playerIsCriticallyInjured;
    public CanvasGroup selfRedCanvasGroup;
    public AudioSource CriticalInjuryAudioSustain;

    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
        shownHealth = health;
        if (hurtPlayer) HUDAnimator.SetTrigger("takeDamage");
    }

    /// <summary>
    /// The tip is only recorded as "header: body" text; no panel is shown as in the game, and the
    /// warning, save and key arguments are ignored.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "")
    {
        shownTips.Add(headerText + ": " + bodyText);
    }

    /// <summary>The player pressed enter in the chat: the typed text is sent as a chat line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat()
    {
        string text = chatTextField.text;
        chatTextField.text = "";
        if (!string.IsNullOrWhiteSpace(text)) sentChat.Add(text);
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null) player.isTypingChat = false;
    }

    /// <summary>Chat lines sent to the other players.</summary>
    public readonly List<string> sentChat = new List<string>();
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; internal set; }
    public float totalTime = 1080f;
    public float globalTime;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public float timeUntilDeadline = 1080f;
    public float globalTimeAtStartOfDay;
    public bool currentDayTimeStarted = true;
    public bool weatherEffectsEnabled = true;
    public Animator sunAnimator;
    void Awake() => Instance = this;

    /// <summary>
    /// deactivateObjects is ignored and only a flag is cleared here, whereas the game's method also
    /// turns off its weather effect objects.
    /// </summary>
    public void DisableAllWeather(bool deactivateObjects) => weatherEffectsEnabled = false;
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];
    public TMPro.TMP_InputField screenText;
    /// <summary>How many characters the player typed since the last submit.</summary>
    public int textAdded;
    public InteractTrigger terminalTrigger;

    /// <summary>The game's own parser: the stand-in knows no terminal words.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded);
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "[There is no terminal command called \"" + typed.Trim() + "\".]";
        return node;
    }

    public void LoadNewNode(TerminalNode node)
    {
        screenText.text = (node.clearPreviousText ? "" : screenText.text + "\n") + node.displayText;
        textAdded = 0;
    }

    /// <summary>The player pressed enter: the sentence is parsed and its node shown.</summary>
    public void OnSubmit() => LoadNewNode(ParsePlayerSentence());
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyGrabbingObject;
        public bool isHoldingObject;
        public bool twoHanded;
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public float criticallyInjuredTime;
        public bool isMovementHindered;
        public float sprintMeter = 1f;
        public bool isExhausted;
        public bool isTypingChat;
        public bool inSpecialInteractAnimation;
        public bool inAnimationWithEnemy;
        public bool disableMoveInput;
        public float fallValue;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public Image sprintMeterUI;

        /// <summary>
        /// An enemy's hit. A first lethal hit under 50 leaves a player who is not yet critically
        /// injured at 5 HP, critically injured; otherwise health falls and the player dies at 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true)
        {
            if (isPlayerDead) return;
            if (health - damageNumber <= 0 && !criticallyInjured && damageNumber < 50)
            {
                health = 5;
                MakeCriticallyInjured(true);
            }
            else
            {
                health = Mathf.Max(0, health - damageNumber);
                if (health == 0) KillPlayer(Vector3.zero);
            }
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            if (isPlayerDead) return;
            // Only health and the dead flag change in this stub: no body is spawned and
            // bodyVelocity and spawnBody are ignored, unlike the game, which leaves a body behind.
            health = 0;
            isPlayerDead = true;
        }

        /// <summary>Bleeding, limping, and the HUD's red critical overlay and sound.</summary>
        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
            GetComponentInChildren<Animator>()?.SetBool("Limp", enable);
            HUDManager hud = HUDManager.Instance;
            if (hud == null) return;
            hud.playerIsCriticallyInjured = enable;
            hud.selfRedCanvasGroup.alpha = enable ? 1f : 0f;
            if (enable) { hud.HUDAnimator.SetTrigger("CriticalHit"); hud.CriticalInjuryAudioSustain.Play(); }
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            // The position is set directly; allowInteractTrigger and enableController are ignored
            // in this stub.
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() { }
    }
}

/// <summary>
/// The moon's mold: GenerateMold grows spores around a start point at once, each one recorded in
/// generatedMold, under moldContainer and in the grass instancer's positions.
/// </summary>
public class MoldSpreadManager : MonoBehaviour
{
    public class GrassInstancer
    {
        public List<Vector3> batchedPositions = new List<Vector3>();
        public void ClearBatchedMeshes() => batchedPositions.Clear();
    }

    public List<GameObject> generatedMold = new List<GameObject>();
    public Transform moldContainer;
    public GrassInstancer grassInstancer = new GrassInstancer();
    public int mostSurroundingSpores;
    public Vector3 mostHiddenPosition;
    public bool finishedGeneratingMold;

    public void GenerateMold(Vector3 startPosition, int iterations)
    {
        for (int i = 0; i < iterations * 3; i++)
        {
            float angle = i * 2.4f;
            Vector3 position = startPosition + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (1f + i * 0.4f);
            GameObject spore = new GameObject("MoldSpore");
            spore.transform.SetParent(moldContainer, false);
            spore.transform.position = position;
            spore.AddComponent<MeshRenderer>();
            generatedMold.Add(spore);
            grassInstancer.batchedPositions.Add(position);
        }
        mostSurroundingSpores = iterations * 3;
        mostHiddenPosition = startPosition;
        finishedGeneratingMold = true;
    }

    public void ResetMoldData()
    {
        foreach (GameObject spore in generatedMold) if (spore != null) Destroy(spore);
        generatedMold.Clear();
        grassInstancer.ClearBatchedMeshes();
        mostSurroundingSpores = 0;
        finishedGeneratingMold = false;
    }
}
