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
    public int enemyHP = 3;
    public int currentBehaviourStateIndex;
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

public class InteractTrigger : MonoBehaviour { }

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; internal set; }
    public PlayerControllerB localPlayerController;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; internal set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public Transform elevatorTransform;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; internal set; }
    public SelectableLevel currentLevel;
    public void SpawnEnemyOnServer(Vector3 spawnPosition, float yRot, int enemyNumber = -1) { }

    /// <summary>The game calls this when the level's floor is generated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratedFloorPostProcessing() { }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; internal set; }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; internal set; }
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int health = 100;
        public bool isPlayerDead;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public float sprintMeter = 1f;
        public Image sprintMeterUI;
    }
}
