// Stand-in for the game's assets: the level with its enemy types and scrap, the store's items,
// their prefabs and the HUD font. Made once per process, as the game's are; not in the scene.
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace StandIn
{
    public static class GameAssets
    {
        public static SelectableLevel Level { get; private set; }
        public static TMP_FontAsset HudFont { get; private set; }
        public static readonly List<Item> StoreItems = new List<Item>();
        /// <summary>Loose items the dungeon holds at landing (a key and an apparatus).</summary>
        public static readonly List<Item> DungeonLoot = new List<Item>();

        public static void EnsureCreated()
        {
            if (Level != null) return;
            SceneRegistry.MakingAssets = true;
            try
            {
                HudFont = new TMP_FontAsset { name = "HudFont SDF" };
                Level = ScriptableObject.CreateInstance<SelectableLevel>();
                Level.name = "PracticeMoonLevel";
                Level.PlanetName = "Stand-in Moon";

                StoreItems.Add(MakeItem("Shovel", false, 0));
                StoreItems.Add(MakeItem("Flashlight", false, 0));
                StoreItems.Add(MakeItem("Walkie-talkie", false, 0));
                foreach (string scrap in new[] { "Gold bar", "Golden cup", "Plastic fish", "Large axle" })
                    Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = MakeItem(scrap, true, 40), rarity = 10 });
                MakeItem("Shotgun", true, 60);
                DungeonLoot.Add(MakeItem("Key", true, 3));
                DungeonLoot.Add(MakeItem("Apparatus", true, 80));
            }
            finally
            {
                SceneRegistry.MakingAssets = false;
            }
        }

        static Item MakeItem(string itemName, bool isScrap, int value)
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = itemName.Replace(" ", "").Replace("-", "");
            item.itemName = itemName;
            item.isScrap = isScrap;
            item.minValue = value;
            item.maxValue = value * 2;
            GameObject prefab = new GameObject(item.name + "Item");
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.5f);
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<NetworkObject>();
            GrabbableObject grabbable = prefab.AddComponent<GrabbableObject>();
            grabbable.itemProperties = item;
            grabbable.scrapValue = value;
            item.spawnPrefab = prefab;
            return item;
        }
    }
}
