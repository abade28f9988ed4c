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
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public bool isScrap;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public PlayerControllerB targetPlayer;
    public int enemyHP = 3;
    public int currentBehaviourStateIndex;
    /// <summary>What the enemy last heard, and how many noises it has heard.</summary>
    public Vector3 lastHeardNoisePosition;
    public int noisesHeard;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesNoisePlayedInOneSpot = 0, int noiseID = 0)
    {
        lastHeardNoisePosition = noisePosition;
        noisesHeard++;
    }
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
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; internal set; }
    public SelectableLevel currentLevel;
    void Awake() => Instance = this;

    public void SpawnEnemyOnServer(Vector3 spawnPosition, float yRot, int enemyNumber = -1) { }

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

    public void UpdateHealthUI(int health, bool hurtPlayer = true) => shownHealth = health;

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
        public int health = 100;
        public bool isPlayerDead;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public float sprintMeter = 1f;
        public bool isExhausted;
        public bool isTypingChat;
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
                criticallyInjured = true;
                bleedingHeavily = true;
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
            health = 0;
            isPlayerDead = true;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() { }
    }
}
