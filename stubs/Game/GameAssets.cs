// Stand-in for the game's assets: the level with its enemy types and scrap, the store's items,
// their prefabs and the HUD font. Made once per process, as the game's are; not in the scene.
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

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

                StoreItems.Add(MakeItem("Shovel", 0));
                StoreItems.Add(MakeItem("Flashlight", 0));
                StoreItems.Add(MakeItem("Walkie-talkie", 0));
                foreach (string scrap in new[] { "Gold bar", "Golden cup", "Plastic fish", "Large axle" })
                    Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = MakeItem(scrap, 40) });
                MakeItem("Shotgun", 60);
                DungeonLoot.Add(MakeItem("Key", 3));
                DungeonLoot.Add(MakeItem("Apparatus", 80));
                Item hive = MakeItem("Hive", 50);
                hive.name = hive.spawnPrefab.name = "Beehive";
                Item egg = MakeItem("Egg", 20);

                // Inside enemies, then outside ones; the forest giant comes before the sapsucker,
                // whose name also holds "giant".
                MakeEnemy<MaskedPlayerEnemy>(Level.Enemies, "Masked", null);
                MakeEnemy<FlowermanAI>(Level.Enemies, "Flowerman", a => a.AddParameter("killing", AnimatorControllerParameterType.Bool));
                MakeEnemy<CrawlerAI>(Level.Enemies, "Crawler", null);
                MakeEnemy<JesterAI>(Level.Enemies, "Jester", a => { a.AddParameter("turningCrank", AnimatorControllerParameterType.Bool); a.AddParameter("poppedOut", AnimatorControllerParameterType.Bool); });
                MakeEnemy<CaveDwellerAI>(Level.Enemies, "Maneater", a => { foreach (string flag in new[] { "killing", "Leaping", "Screaming", "FinishedLeaping", "Dead", "moving" }) a.AddParameter(flag, AnimatorControllerParameterType.Bool); }).AddComponent<CaveDwellerPhysicsProp>();
                MakeEnemy<MouthDogAI>(Level.OutsideEnemies, "MouthDog", a =>
                {
                    a.AddParameter("inSpawningAnimation", AnimatorControllerParameterType.Bool);
                    a.AddParameter("stunned", AnimatorControllerParameterType.Bool);
                    a.AddParameter("Lunge", AnimatorControllerParameterType.Trigger);
                    a.AddParameter("Chasing", AnimatorControllerParameterType.Bool);
                    foreach (string blend in new[] { "VelocityX", "VelocityY", "speedOfMovement" }) a.AddParameter(blend, AnimatorControllerParameterType.Float);
                    a.SetBool("inSpawningAnimation", true);
                });
                MakeEnemy<BaboonBirdAI>(Level.OutsideEnemies, "Baboon hawk", null);
                MakeEnemy<ForestGiantAI>(Level.OutsideEnemies, "ForestGiant", a =>
                {
                    a.AddParameter("Chasing", AnimatorControllerParameterType.Bool);
                    a.AddParameter("VelocityX", AnimatorControllerParameterType.Float);
                    a.AddParameter("VelocityY", AnimatorControllerParameterType.Float);
                    a.AddParameter("EatPlayer", AnimatorControllerParameterType.Trigger);
                    a.AddState("FGiantIdle");
                    a.AddState("FGiantChaseClose");
                });
                MakeEnemy<RadMechAI>(Level.OutsideEnemies, "RadMech", null);
                MakeEnemy<FlowerSnakeEnemy>(Level.DaytimeEnemies, "Tulip Snake", null).AddComponent<Rigidbody>();
                MakeEnemy<BushWolfEnemy>(Level.OutsideEnemies, "Bush Wolf", null);
                MakeEnemy<RedLocustBees>(Level.DaytimeEnemies, "Red Locust Bees", null).GetComponent<RedLocustBees>().hivePrefabItem = hive;
                MakeEnemy<GiantKiwiAI>(Level.OutsideEnemies, "GiantKiwi", null).GetComponent<GiantKiwiAI>().eggItem = egg;
            }
            finally
            {
                SceneRegistry.MakingAssets = false;
            }
        }

        /// <summary>
        /// An enemy type and its prefab: the kind's EnemyAI with a NavMeshAgent, an Animator with
        /// the kind's parameters when it has any, a body collider, an attack trigger and a NetworkObject.
        /// </summary>
        static GameObject MakeEnemy<T>(List<SpawnableEnemyWithRarity> list, string enemyName, Action<Animator> animator) where T : EnemyAI
        {
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = enemyName.Replace(" ", "");
            type.enemyName = enemyName;
            GameObject prefab = new GameObject(type.name + "Enemy");
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<CapsuleCollider>().center = Vector3.up;
            prefab.AddComponent<NavMeshAgent>();
            animator?.Invoke(prefab.AddComponent<Animator>());
            prefab.AddComponent<NetworkObject>();
            GameObject attack = new GameObject("AttackHitbox");
            attack.transform.SetParent(prefab.transform, false);
            BoxCollider trigger = attack.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 1f, 0.8f);
            EnemyAI enemy = prefab.AddComponent<T>();
            attack.AddComponent<EnemyAICollisionDetect>();
            enemy.enemyType = type;
            type.enemyPrefab = prefab;
            if (typeof(T) == typeof(RadMechAI) || typeof(T) == typeof(GiantKiwiAI)) type.nestSpawnPrefab = MakeNest(type);
            type.requireNestObjectsToSpawn = type.nestSpawnPrefab != null;
            // Every enemy gets the same rarity of 10 here, while the game's levels give each enemy
            // its own spawn weight.
            list.Add(new SpawnableEnemyWithRarity(type, 10));
            return prefab;
        }

        static GameObject MakeNest(EnemyType type)
        {
            GameObject nest = new GameObject(type.name + "Nest");
            nest.AddComponent<MeshRenderer>();
            nest.AddComponent<BoxCollider>().size = new Vector3(3f, 0.5f, 3f);
            nest.AddComponent<Rigidbody>().isKinematic = true;
            nest.AddComponent<NetworkObject>();
            nest.AddComponent<EnemyAINestSpawnObject>().enemyType = type;
            return nest;
        }

        static Item MakeItem(string itemName, int value)
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = itemName.Replace(" ", "").Replace("-", "");
            item.itemName = itemName;
            item.minValue = value;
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
