/*
 * Holds the shared mutable state of the static PracticeController class: feature flags, time
 * deadlines, per-enemy bookkeeping collections and fixed lookup tables for enemy and item names.
 * Every field is static, so its value lasts as long as the loaded type and is shared by the
 * class's methods in every partial file, and nothing here resets it. Every float field starts at
 * 0, and every collection starts empty except the three name tables. Initializers run once, on
 * first use of the type, top to bottom within this file, while C# leaves the order between partial
 * parts unspecified.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// These first three fields and PracticeManualMoldGenerationInProgress are internal, so
        /// other types in the assembly can read and set them directly; every other field in this
        /// file is private to the class.
        /// </summary>
        internal static bool PracticeQueued = false;
        internal static bool ManualEnemySpawnInProgress = false;
        internal static readonly List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
        private static readonly List<PracticeSpecialSpawnGroup> PracticeSpecialSpawnGroups = new List<PracticeSpecialSpawnGroup>();
        /// <summary>
        /// Keyed by an int; assigning through the indexer replaces an existing record for a key
        /// while Add throws on a duplicate, so whichever call stores entries decides how a repeated
        /// key is handled.
        /// </summary>
        private static readonly Dictionary<int, PracticeSpecialLootRecord> PracticeSpecialLootByInstanceId = new Dictionary<int, PracticeSpecialLootRecord>();
        /// <summary>
        /// Destroying a GameObject does not remove it from this list: the entry stays and compares
        /// equal to null under Unity's overloaded equality, so code walking the list has to allow
        /// for such entries.
        /// </summary>
        private static readonly List<GameObject> PracticeSpecialStructuralObjects = new List<GameObject>();
        private static readonly List<PracticeHitboxVisual> PracticeHitboxVisuals = new List<PracticeHitboxVisual>();
        /// <summary>
        /// The Giant Kiwi collections from here down to the kill-stack set are separate int-keyed
        /// maps and sets, and nothing in their declarations ties one to another, so clearing state
        /// for a key means removing it from each collection that holds it.
        /// </summary>
        private static readonly Dictionary<int, Vector3> PracticeGiantKiwiNestTargets = new Dictionary<int, Vector3>();
        /// <summary>
        /// HashSet.Add returns false when the int is already present, so this set and the other
        /// ...LoggedIds sets can mark a key once and report repeats.
        /// </summary>
        private static readonly HashSet<int> PracticeGiantKiwiNestOverrideLoggedIds = new HashSet<int>();
        private static readonly Dictionary<int, Vector3> PracticeGiantKiwiNestOriginalPositions = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, Vector3> PracticeGiantKiwiNestMoveDeltas = new Dictionary<int, Vector3>();
        private static readonly HashSet<int> PracticeGiantKiwiNestRelocatedIds = new HashSet<int>();
        private static readonly HashSet<int> PracticeGiantKiwiEggRelocatedIds = new HashSet<int>();
        private static readonly Dictionary<int, Vector3> PracticeGiantKiwiHomePositions = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, float> PracticeGiantKiwiHomeRestoreDueTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> PracticeGiantKiwiHomeRestoreLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> PracticeGiantKiwiKillStackLoggedIds = new HashSet<int>();
        internal static bool PracticeManualMoldGenerationInProgress = false;
        private static float nextInvAbyssRescueAllowedTime = 0f;
        private static int nextSpecialSpawnGroupId = 1;
        private static bool PracticeStatsOverlayEnabled = true;
        private static bool PracticeHitboxOverlayEnabled = false;
        /// <summary>
        /// As with every float deadline here, starting at 0 means a comparison of a non-negative
        /// clock against it passes on the first check.
        /// </summary>
        private static float nextSpecialSpawnResolveTime = 0f;
        private static bool hitboxRefreshDirty = false;
        /// <summary>
        /// Starts as "initial" while hitboxRefreshDirty starts false, so the reason string alone
        /// does not show whether a refresh is pending.
        /// </summary>
        private static string hitboxDirtyReason = "initial";
        private static float nextHitboxTransformUpdateTime = 0f;
        private static float nextHitboxPlayerRosterCheckTime = 0f;
        /// <summary>
        /// Starts at -1, a value no real count can take, so the first comparison with an actual
        /// remote player count always finds a difference.
        /// </summary>
        private static int lastHitboxRemotePlayerCount = -1;
        private static float nextSpecialLootVisualUpdateTime = 0f;
        private static float nextFastBoundaryTickTime = 0f;
        private static float nextPlayerFacilityFlagTime = 0f;
        private static float nextAwarenessFastTickTime = 0f;
        private static float nextStatsOverlayDiagTime = 0f;
        private static float nextHitboxRuntimeDiagTime = 0f;
        private static bool statsOverlayFirstDrawLogged = false;
        private static int hitboxCreateFailureCount = 0;
        private static string hitboxLastCreateError = "";
        private static bool practiceChatHandledThisSubmit = false;
        private static string practicePendingChatResult = "";
        private static int practiceChatSequence = 0;
        /// <summary>
        /// Keyed by string rather than by an int id, so every caller that builds the same key
        /// string shares one entry, whatever enemy it concerns.
        /// </summary>
        private static readonly Dictionary<string, float> OldBirdThreatEventNextLogTimes = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> GiantKiwiThreatEventNextLogTimes = new Dictionary<string, float>();
        private static readonly Dictionary<int, float> OldBirdThreatSnapshotNextTimes = new Dictionary<int, float>();
        /// <summary>
        /// Holds one MemberInfo array per Type; the runtime keeps a single Type object per loaded
        /// type, so all enemies of the same class resolve to the same entry and one stored
        /// reflection scan serves all of them.
        /// </summary>
        private static readonly Dictionary<Type, MemberInfo[]> OldBirdThreatMembersByType = new Dictionary<Type, MemberInfo[]>();
        private static readonly Dictionary<int, string> OldBirdThreatCapabilityByEnemyId = new Dictionary<int, string>();
        private static readonly Dictionary<int, float> OldBirdNonPlayerThreatSeenSince = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> OldBirdEntityAlertAssistCooldownUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> OldBirdEntityAttackSeenSince = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> OldBirdEntityAttackAssistCooldownUntil = new Dictionary<int, float>();
        private static readonly HashSet<int> BrackenMemberInventoryLoggedIds = new HashSet<int>();
        private static readonly Dictionary<int, int> BrackenLastBehaviourStateById = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> BrackenLastStateLogTimeById = new Dictionary<int, float>();
        private static bool baboonGroupRefreshPending = false;
        private static float baboonGroupRefreshAt = 0f;
        private static string baboonGroupLastSignature = "";
        private static bool practiceAmbientEffectsDisabled = false;
        private static readonly HashSet<int> PracticeManuallySpawnedItemIds = new HashSet<int>();
        private static readonly List<GameObject> PendingFoxGrassObjects = new List<GameObject>();
        private static Vector3 PendingFoxGrassCenter = Vector3.zero;
        private static bool ambientSourceInventoryLogged = false;
        /// <summary>
        /// Starts at -1 so it differs from any non-negative frame number on its first comparison.
        /// </summary>
        private static int lastRuntimeFrameTick = -1;
        private static float nextRuntimeDriverDiagTime = 0f;
        private static string lastRuntimeDriverSource = "none";
        private static float nextStatsHudDiagTime = 0f;
        private static float nextStatsHudUpdateTime = 0f;
        private static bool practiceStatsFixedPositionCaptured = false;
        /// <summary>
        /// Starting anchored position of the stats panel; practiceStatsFixedPositionCaptured starts
        /// false alongside it, so at startup no captured value has replaced this default.
        /// </summary>
        private static Vector2 practiceStatsFixedAnchoredPosition = new Vector2(210f, -70f);
        private static bool statsHudCreatedLogged = false;
        private static string practiceStatsLastRenderedText = "";
        private static readonly List<Renderer> DisabledMapRenderers = new List<Renderer>();
        private static readonly List<Collider> DisabledMapColliders = new List<Collider>();
        private static readonly List<Terrain> DisabledTerrains = new List<Terrain>();
        /// <summary>
        /// NavMeshDataInstance is a handle value: data added to Unity's navigation system stays
        /// there until its handle is passed back for removal, so dropping an entry from this list
        /// loses the only handle kept here.
        /// </summary>
        private static readonly List<NavMeshData> PracticeNavMeshDataList = new List<NavMeshData>();
        private static readonly List<NavMeshDataInstance> PracticeNavMeshInstances = new List<NavMeshDataInstance>();
        private static readonly Dictionary<int, float> EnemyBarrierPushCooldown = new Dictionary<int, float>();
        private static readonly HashSet<int> JesterPracticePoppedIds = new HashSet<int>();
        private static readonly HashSet<int> JesterPracticeNoResetArmedIds = new HashSet<int>();
        private static readonly HashSet<int> JesterPracticePreCrankIds = new HashSet<int>();
        private static readonly HashSet<int> JesterInitializationSeenIds = new HashSet<int>();
        private static readonly HashSet<int> JesterCrankStartedIds = new HashSet<int>();
        private static readonly Dictionary<int, float> JesterSequenceNextDiagTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> JesterMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> ForcedAdultManeaterIds = new HashSet<int>();
        private static readonly Dictionary<int, float> MouthDogDirectLungeNextTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> DogDeepDiagNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> DogMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly Dictionary<int, float> ManeaterRecoveryUntilTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> ManeaterDeepDiagNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> ManeaterMethodInventoryLoggedIds = new HashSet<int>();
        /// <summary>
        /// ManeaterDeferredResetIds and ManeaterDeferredResetReasons are separate collections, so a
        /// key in the set need not have a stored reason, and a reason lookup should not assume one
        /// exists.
        /// </summary>
        private static readonly HashSet<int> ManeaterDeferredResetIds = new HashSet<int>();
        private static readonly HashSet<int> ManeaterResetInProgressIds = new HashSet<int>();
        private static readonly Dictionary<int, string> ManeaterDeferredResetReasons = new Dictionary<int, string>();
        private static readonly Dictionary<int, float> OldBirdDiagNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> OldBirdMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> OldBirdWakeAttemptedIds = new HashSet<int>();
        private static readonly Dictionary<int, float> ForestGiantDiagNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> ForestGiantMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> EnemyPostSpawnIdentityLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> DogKeywordMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> OldBirdKeywordMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> ForestGiantKeywordMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly Dictionary<int, int> ForestGiantZeroAnimatorMotionFrames = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> ForestGiantAnimatorFixNextLogTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> ForestGiantLifecycleHookNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> ForestGiantStaleEatRecoveryAttemptedIds = new HashSet<int>();
        private static readonly Dictionary<int, float> ForestGiantVisionAssistNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> DogSpawnAnimatorRecoveredIds = new HashSet<int>();
        private static readonly Dictionary<int, float> OldBirdSpawnRealtimeById = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> OldBirdEarlyKillLogNextTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> MaskedDiagNextTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> MaskedLifecycleHookNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> MaskedMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> MaskedKeywordMethodInventoryLoggedIds = new HashSet<int>();
        private static readonly Dictionary<int, float> MaskedResetDueTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, string> MaskedResetReasons = new Dictionary<int, string>();
        private static readonly HashSet<int> MaskedPendingPostFinishResetIds = new HashSet<int>();
        private static readonly HashSet<int> MaskedCancelStackLoggedIds = new HashSet<int>();
        private static readonly HashSet<int> OldBirdDespawnStackLoggedIds = new HashSet<int>();
        private static readonly Dictionary<int, float> ForestGiantPassiveDiagNextTimes = new Dictionary<int, float>();
        private static readonly List<GameObject> PracticeOldBirdNestObjects = new List<GameObject>();
        private static readonly Dictionary<int, float> ForestGiantVisionProbeNextTimes = new Dictionary<int, float>();
        private static readonly HashSet<int> ForestGiantSpawnFinishedLoggedIds = new HashSet<int>();
        private static readonly Dictionary<int, float> MaskedCollisionSuppressUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, string> MaskedNextFrameRearmReasons = new Dictionary<int, string>();
        private static bool PracticeDeletionInProgress = false;
        /// <summary>
        /// These string-keyed caches use the default ordinal, case-sensitive comparer, so a lookup
        /// must match the stored key's spelling exactly, for example "goldbar" and not "Gold bar".
        /// </summary>
        private static readonly Dictionary<string, PracticeItemDefinition> CachedItemsByNormalizedName = new Dictionary<string, PracticeItemDefinition>();
        private static readonly Dictionary<string, int> StoreItemOrderByNormalizedName = new Dictionary<string, int>();
        private static readonly HashSet<string> LevelSpawnableScrapNormalizedNames = new HashSet<string>();
        private static readonly List<PracticeItemDefinition> CachedPracticeItems = new List<PracticeItemDefinition>();
        private static float nextRuntimeTickTime = 0f;
        private static float nextSlowTickTime = 0f;
        private static float nextEnemyRescanTime = 0f;
        private static float arenaCreationAllowedTime = 0f;
        private static float nextTerminalInteractionRepairTime = 0f;
        private static readonly HashSet<int> ShipTerminalProtectedObjectIds = new HashSet<int>();
        private static float lateWorldCleanupDueTime = 0f;
        private static bool lateWorldCleanupPending = false;
        private static readonly Dictionary<int, float> OldBirdDeepDiagNextTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> BushWolfPostRescueResetDueTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> BushWolfPostRescueResetAttempts = new Dictionary<int, int>();
        private static GameObject PracticeFoxGrassTemplate = null;
        private static readonly Dictionary<int, float> BushWolfOriginalBaseOffsets = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> BushWolfGrowlCounts = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> BushWolfGrowlLastTimes = new Dictionary<int, float>();
        private static float nextNoonTimeForceTime = 0f;
        private static float localPlayerPostHealCleanupUntilTime = 0f;
        private static float nextPluginUpdateDiagnosticTime = 0f;
        private static float nextArenaDiagnosticLogTime = 0f;
        private static float nextNavMeshDiagnosticLogTime = 0f;
        private static float nextEnemySummaryDiagnosticTime = 0f;
        private static readonly Dictionary<int, float> EnemyDiagnosticNextLogTimes = new Dictionary<int, float>();
        private static bool floorPostProcessingArenaAttempted = false;

        /// <summary>
        /// Of the ...Enabled flags in this block, ManeaterHardRefreshEnabled,
        /// ManeaterForceAdultVisualEnabled and EnemyLeashEnabled start false and the rest start
        /// true; LocalPlayerInvincible and TulipContinuousCollisionDiagnostics also start false.
        /// Being static, each keeps its value until it is set again.
        /// </summary>
        private static bool LocalPlayerInvincible = false;
        private static float nextInvincibleDetailedDiagTime = 0f;
        private static bool lastInvincibleObservedDeadState = false;
        private static bool invincibleFieldInventoryLogged = false;
        private static bool AutoRescueEnabled = true;
        private static bool PracticeCriticalInjuryEnabled = true;
        private static bool CriticalVisualHealthGateEnabled = true;
        private static float nextCriticalVisualHealthGateTime = 0f;
        /// <summary>
        /// Starts at -1, below any non-negative health reading, so a first non-negative reading
        /// never equals it.
        /// </summary>
        private static int lastCriticalGateObservedHealth = -1;
        private static bool lastCriticalGateObservedCritical = false;
        private static bool criticalVisualClearAppliedForHealthyState = false;
        private static bool ManeaterHardRefreshEnabled = false;
        private static bool ManeaterForceAdultVisualEnabled = false;
        private static bool ManeaterAdultRespawnFromAdultEnabled = true;
        private static bool JesterPracticeAggroEnabled = true;
        private static bool JesterPracticeNoResetEnabled = true;
        private static bool MouthDogPracticeChargeEnabled = true;
        private static bool EnemyRedBoundaryGuardEnabled = true;
        private static bool EnemyLeashEnabled = false;
        private static bool TulipContinuousCollisionDiagnostics = false;
        private static bool TulipBoundaryGuardEnabled = true;
        private static bool HidePlayersOutsideEnemyAreaFromEnemies = true;
        private static bool pendingLocalPlayerRescueScheduled = false;
        private static float pendingLocalPlayerRescueTime = 0f;
        private static string pendingLocalPlayerRescueReason = "";
        private static float nextAwarenessSuppressionTime = 0f;

        /// <summary>
        /// Starts at EnemyOnlyCageMode.Off with both cage lists empty, so the starting state has no
        /// cage objects or colliders.
        /// </summary>
        private static EnemyOnlyCageMode CurrentEnemyOnlyCageMode = EnemyOnlyCageMode.Off;
        private static readonly List<GameObject> EnemyOnlyCageObjects = new List<GameObject>();
        private static readonly List<Collider> EnemyOnlyCageColliders = new List<Collider>();
        private static readonly Dictionary<int, float> CageDiagnosticNextLogTimes = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> TulipBoundaryGuardNextTimes = new Dictionary<int, float>();
        private static bool roundManagerRefreshAttempted = false;
        /// <summary>
        /// Starts true while CachedPracticeItems and the other item caches start empty.
        /// </summary>
        private static bool itemCacheDirty = true;

        /// <summary>
        /// Each entry gives a name, a short code, a bool, a spawn mode, an alias array and, for
        /// some entries, one or two further string arrays. Most short codes are the first three
        /// letters of the name; maskhornets uses "hor", because its first three letters would
        /// repeat masked's "mas", and cadaverbloom uses "blo". The two locust entries each carry a
        /// third array listing words found in the other's aliases. Some aliases, such as "giant",
        /// are prefixes of another entry's aliases.
        /// </summary>
        private static readonly List<EnemyDefinition> EnemyDefinitions = new List<EnemyDefinition>
        {
            new EnemyDefinition("masked", "mas", false, PracticeSpawnMode.Normal, new[] { "masked" }),
            new EnemyDefinition("nutcracker", "nut", false, PracticeSpawnMode.Normal, new[] { "nutcracker" }),
            new EnemyDefinition("bracken", "bra", false, PracticeSpawnMode.Normal, new[] { "bracken", "flowerman" }, new[] { "da-" }),
            new EnemyDefinition("coilhead", "coi", false, PracticeSpawnMode.Normal, new[] { "coilhead", "springman", "spring" }),
            new EnemyDefinition("thumper", "thu", false, PracticeSpawnMode.Normal, new[] { "thumper", "crawler" }, new[] { "tam" }),
            new EnemyDefinition("spider", "spi", false, PracticeSpawnMode.Normal, new[] { "spider", "bunkerspider", "bunker spider" }),
            new EnemyDefinition("hoarder", "hoa", false, PracticeSpawnMode.Normal, new[] { "hoarder", "hoardingbug", "hoarding bug" }),
            new EnemyDefinition("hygrodere", "hyg", false, PracticeSpawnMode.Normal, new[] { "hygrodere", "slime", "blob" }),
            new EnemyDefinition("jester", "jes", false, PracticeSpawnMode.Normal, new[] { "jester" }),
            new EnemyDefinition("butler", "but", false, PracticeSpawnMode.Normal, new[] { "butler" }),
            new EnemyDefinition("dog", "dog", true, PracticeSpawnMode.Normal, new[] { "mouthdog", "mouth dog", "eyelessdog", "eyeless dog", "dog" }, new[] { "eye", "mouthdog", "mouth dog", "eyelessdog", "eyeless dog" }),
            new EnemyDefinition("baboonhawk", "bab", true, PracticeSpawnMode.Normal, new[] { "baboonhawk", "baboon hawk", "baboon" }),
            new EnemyDefinition("forestgiant", "for", true, PracticeSpawnMode.Normal, new[] { "forestgiant", "forest giant", "giant" }),
            new EnemyDefinition("oldbird", "old", true, PracticeSpawnMode.Normal, new[] { "oldbird", "old bird", "radmech", "rad mech" }, new[] { "bird", "oldbird", "old bird", "radmech", "rad mech" }),
            new EnemyDefinition("maneater", "man", false, PracticeSpawnMode.Normal, new[] { "maneater", "maneaterbaby", "maneater baby" }),
            new EnemyDefinition("barber", "bar", false, PracticeSpawnMode.Normal, new[] { "barber", "claysurgeon", "clay surgeon" }),
            new EnemyDefinition("tulipsnake", "tul", true, PracticeSpawnMode.Normal, new[] { "tulipsnake", "tulip snake" }),
            new EnemyDefinition("kidnapperfox", "kid", true, PracticeSpawnMode.KidnapperFox, new[] { "kidnapperfox", "kidnapper fox", "bushwolf", "bush wolf", "fox" }, new[] { "fox" }),
            new EnemyDefinition("circuitbees", "cir", true, PracticeSpawnMode.CircuitBees, new[] { "redlocustbees", "red locust bees", "redlocust", "circuitbees", "circuit bees", "circuit" }, new[] { "bee" }, new[] { "docile", "roaming" }),
            new EnemyDefinition("giantsapsucker", "gia", true, PracticeSpawnMode.GiantSapsucker, new[] { "giantsapsucker", "giant sapsucker", "sapsucker", "giantkiwi", "giant kiwi", "kiwi", "giantkiwiai" }, new[] { "sap" }),
            new EnemyDefinition("roaminglocust", "roa", true, PracticeSpawnMode.Normal, new[] { "docilelocustbees", "docile locust bees", "docilelocust", "roaminglocust", "roaming locust" }, new[] { "loc" }, new[] { "redlocust", "circuit" }),
            new EnemyDefinition("maskhornets", "hor", true, PracticeSpawnMode.Normal, new[] { "maskhornets", "mask hornets", "butlerbees", "butler bees" }),
            new EnemyDefinition("cadaverbloom", "blo", false, PracticeSpawnMode.Normal, new[] { "cadaverbloom", "cadaver bloom" }, new[] { "cad" }),
            new EnemyDefinition("lassoman", "las", false, PracticeSpawnMode.Normal, new[] { "lassoman", "lasso man" }),
            new EnemyDefinition("redpill", "red", false, PracticeSpawnMode.Normal, new[] { "redpill", "red pill", "redpillanomaly", "testenemy", "test enemy" }),
            new EnemyDefinition("ghostgirl", "gho", false, PracticeSpawnMode.Normal, new[] { "ghostgirl", "ghost girl", "dressgirl", "dress girl", "girl" }, new[] { "gir" })
        };

        /// <summary>
        /// Maps item names, written lowercase with no spaces, to short codes of three or four
        /// characters. Keys are distinct but values need not be: "beehive" and "hive" both map to
        /// "beh", and two jar keys both map to "jar", so reversing the map loses entries. Some
        /// codes are prefixes of others, such as shovel's "sho" and shotgun's "shot".
        /// </summary>
        private static readonly Dictionary<string, string> SpecialItemAliases = new Dictionary<string, string>
        {
            { "shovel", "sho" },
            { "shotgun", "shot" },
            { "goldbar", "gbar" },
            { "goldencup", "gcup" },
            { "hairbrush", "hbru" },
            { "hairdryer", "hdry" },
            { "plasticcup", "pcup" },
            { "plasticfish", "pfis" },
            { "toycube", "toyc" },
            { "toytrain", "toyt" },
            { "toyrobot", "toyr" },
            { "eggbeater", "eggb" },
            { "clownhorn", "clow" },
            { "clock", "cloc" },
            { "magic7ball", "m7b" },
            { "magnifyingglass", "magn" },
            { "shotgunshells", "shs" },
            { "beehive", "beh" },
            { "hive", "beh" },
            { "oldphone", "phon" },
            { "brassbell", "bell" },
            { "vtypeengine", "vte" },
            { "doublebarrelshotgun", "dbsg" },
            { "yieldsign", "yie" },
            { "stopsign", "sto" },
            { "largeaxle", "lar" },
            { "tatteredmetalsheet", "tat" },
            { "diyflashbang", "diy" },
            { "whoopiecushion", "who" },
            { "jarchofpickles", "jar" },
            { "jarofpickles", "jar" },
            { "cashregister", "cas" },
            { "apparatus", "app" }
        };

        /// <summary>
        /// Nine names; six of them, such as "apparatus" and "shotgunshells", are also keys of
        /// SpecialItemAliases, while "key", "keys" and "knife" appear only here. The HashSet uses
        /// the default comparer, so membership is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> SpecialOrSystemScrapNormalizedNames = new HashSet<string>
        {
            "apparatus",
            "key",
            "keys",
            "beehive",
            "hive",
            "shotgun",
            "doublebarrelshotgun",
            "shotgunshells",
            "knife"
        };

        /// <summary>
        /// Built once during type initialization. The earlier initializers in this file have run by
        /// then, but fields initialized in other partial files may still hold their defaults, since
        /// C# leaves the order between parts unspecified.
        /// </summary>
        private static readonly int[] BoundsBoxTriangleTemplate = BuildBoundsBoxTriangleTemplate();
        /// <summary>
        /// readonly fixes only the array reference; elements can still be overwritten in place.
        /// </summary>
        private static readonly string[] ManeaterDiagnosticKeywords = new[] { "attack", "kill", "charge", "lunge", "eat", "eating", "maul", "grab", "held", "hold", "target", "player", "animation", "state", "baby", "anger", "rage", "cooldown", "timer" };
        private static readonly Dictionary<int, float> DogAnimationCalculationNextTimes = new Dictionary<int, float>();
        /// <summary>
        /// Shares "kill", "animation", "player", "target" and "cooldown" with the maneater keyword
        /// array; the rest appear only here.
        /// </summary>
        private static readonly string[] MaskedDiagnosticKeywords = new[] { "kill", "animation", "player", "target", "special", "coroutine", "cooldown", "stun", "chase", "mimic", "mask" };
    }
}
