/*
 * Defines the data the practice controller uses. It holds the spawn-mode, Jester-mode and cage
 * enums, enemy and item definitions, and a parsed command with a count. It also holds mutable
 * records for a special spawn group, its loot, and bounds-box and hitbox visuals. Names and
 * aliases in the definitions go through PracticeController.Normalize when they are built. Among
 * the definition properties, only EnemyType has a public setter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace PracticeSandbox
{
    internal enum PracticeSpawnMode
    {
        Normal,
        KidnapperFox,
        CircuitBees,
        GiantSapsucker
    }

    internal enum PracticeJesterSpawnMode
    {
        Default,
        Immediate,
        PreCrank,
        Popped
    }

    internal enum EnemyOnlyCageMode
    {
        Off,
        Floor,
        Full
    }

    /// <summary>
    /// Names an enemy for lookup. PrimaryAlias, Aliases, SearchWords and ExcludeWords are all
    /// normalized and hold no duplicates.
    /// </summary>
    internal sealed class EnemyDefinition
    {
        public string DisplayName { get; }
        public string PrimaryAlias { get; }
        public string[] Aliases { get; }
        public string[] SearchWords { get; }
        public string[] ExcludeWords { get; }
        /// <summary>
        /// Not set by the constructor, so it starts null until a caller assigns the game's
        /// EnemyType.
        /// </summary>
        public EnemyType EnemyType { get; set; }
        public bool PreferOutside { get; }
        public PracticeSpawnMode SpawnMode { get; }

        public EnemyDefinition(string displayName, string primaryAlias, bool preferOutside, PracticeSpawnMode spawnMode, string[] searchWords, string[] extraAliases = null, string[] excludeWords = null)
        {
            DisplayName = displayName;
            PrimaryAlias = PracticeController.Normalize(primaryAlias);
            PreferOutside = preferOutside;
            SpawnMode = spawnMode;
            // The primary alias goes in ahead of the extra aliases. After normalizing, blank
            // entries are dropped and duplicates are removed.
            List<string> aliases = new List<string> { PrimaryAlias };
            if (extraAliases != null) aliases.AddRange(extraAliases.Select(PracticeController.Normalize));
            Aliases = aliases.Where(@alias => !string.IsNullOrWhiteSpace(@alias)).Distinct().ToArray();
            // The display name is always offered as a search word, and a null searchWords counts
            // as empty. Here blank words are filtered before normalizing, not after.
            List<string> words = new List<string> { displayName };
            words.AddRange(searchWords ?? Array.Empty<string>());
            SearchWords = words.Where(word => !string.IsNullOrWhiteSpace(word)).Select(PracticeController.Normalize).Distinct().ToArray();
            // A null excludeWords gives an empty array, so ExcludeWords is never null.
            ExcludeWords = (excludeWords ?? Array.Empty<string>()).Where(word => !string.IsNullOrWhiteSpace(word)).Select(PracticeController.Normalize).Distinct().ToArray();
        }
    }

    internal sealed class PracticeItemDefinition
    {
        public string DisplayName { get; }
        public string NormalizedName { get; }
        public string Alias { get; }
        public Item Item { get; }
        public bool IsBuyable { get; }
        public bool IsScrap { get; }

        /// <summary>
        /// The item must be non-null. DisplayName falls back from itemName to the Unity object
        /// name, then to a fixed placeholder, so NormalizedName is computed from a non-null string.
        /// </summary>
        public PracticeItemDefinition(Item item, string @alias, bool isBuyable, bool isScrap)
        {
            Item = item;
            DisplayName = item.itemName ?? item.name ?? "Unknown item";
            NormalizedName = PracticeController.Normalize(DisplayName);
            Alias = PracticeController.Normalize(@alias);
            IsBuyable = isBuyable;
            IsScrap = isScrap;
        }
    }

    /// <summary>
    /// An immutable name-and-count pair; a default instance has a null Name and a Count of zero.
    /// </summary>
    internal readonly struct ParsedCommand
    {
        public string Name { get; }
        public int Count { get; }
        public ParsedCommand(string name, int count) { Name = name; Count = count; }
    }

    /// <summary>
    /// Mutable record for one group spawned around an enemy. It holds the structural objects and
    /// their positions in two separate lists, a center, loot items, and the registered object ids.
    /// Nothing here keeps the two structural lists the same length.
    /// </summary>
    internal sealed class PracticeSpecialSpawnGroup
    {
        public int GroupId;
        public string Origin = "";
        public int EnemyInstanceId;
        public EnemyAI Enemy;
        public readonly List<GameObject> StructuralObjects = new List<GameObject>();
        public readonly List<Vector3> StructuralPositions = new List<Vector3>();
        public Vector3 Center;
        public readonly List<GrabbableObject> LootObjects = new List<GrabbableObject>();
        /// <summary>
        /// A set, so adding an id that is already registered leaves it unchanged.
        /// </summary>
        public readonly HashSet<int> RegisteredObjectIds = new HashSet<int>();
        public float ResolveUntilTime;
        public bool LayoutApplied;
        public float NextDiagnosticTime;
    }

    internal sealed class PracticeBoundsBoxVisual
    {
        public GameObject Root;
        public Mesh Mesh;
        public Renderer Renderer;
        public Material Material;
        /// <summary>
        /// Allocated up front as 96 zero vectors when the visual is created.
        /// </summary>
        public Vector3[] Vertices = new Vector3[96];
        public float Thickness;
        public string RenderMethod = "CombinedMeshEdges/CreateVisibleMaterial";
    }

    /// <summary>
    /// Ties one grabbable item to a spawn group by GroupId and optionally to a marker visual.
    /// </summary>
    internal sealed class PracticeSpecialLootRecord
    {
        public GrabbableObject Item;
        public int GroupId;
        public string Origin = "";
        public PracticeBoundsBoxVisual Marker;
        /// <summary>
        /// Holds "uninitialized" until some other code assigns a source label.
        /// </summary>
        public string MarkerBoundsSource = "uninitialized";
        public float NextMarkerDiagnosticTime;
    }

    /// <summary>
    /// Pairs one collider with its box visual. Attack flags whether that collider is treated as an
    /// attack hitbox.
    /// </summary>
    internal sealed class PracticeHitboxVisual
    {
        public Collider Collider;
        public PracticeBoundsBoxVisual Box;
        public bool Attack;
    }
}
