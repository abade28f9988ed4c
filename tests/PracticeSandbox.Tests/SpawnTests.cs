/*
 * Verifies terminal commands that spawn, delete and reset enemies and items in the practice arena,
 * including aliases, counts and error replies. Spawned enemies must stand inside the square
 * checked by InRedArea and on a NavMesh. Spawned items must be within one unit of the local
 * player. Replies are compared exactly or by prefix, so their wording is part of what is tested.
 */
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class SpawnTests : GameTest
    {
        static T[] Live<T>() where T : Object => Object.FindObjectsOfType<T>();

        /// <summary>
        /// Tests a square of half-width 26 in x and z around (46, 0, 0), ignoring height. For
        /// example, (70, 3, -10) gives local (24, 3, -10), which is inside, but x = 73 gives 27,
        /// which is outside.
        /// </summary>
        static bool InRedArea(Component enemy)
        {
            Vector3 local = enemy.transform.position - new Vector3(46f, 0f, 0f);
            return Mathf.Abs(local.x) <= 26f && Mathf.Abs(local.z) <= 26f;
        }

        [Fact]
        public void EnemiesSpawnByAliasAndCountOnThePracticeNavMesh()
        {
            // A count suffix as in mas3 and the form entity dog 2 are both accepted. Two frames
            // run before NavMesh placement is checked.
            Assert.StartsWith("Spawned 3 masked.", StandInGame.TypeInTerminal("mas3"));
            Assert.StartsWith("Spawned 2 dog.", StandInGame.TypeInTerminal("entity dog 2"));
            StandInGame.RunFrames(2);
            EnemyAI[] enemies = Live<EnemyAI>();
            Assert.Equal(3, enemies.OfType<MaskedPlayerEnemy>().Count());
            Assert.Equal(2, enemies.OfType<MouthDogAI>().Count());
            Assert.All(enemies, e => Assert.True(InRedArea(e) && e.GetComponent<NavMeshAgent>().isOnNavMesh));
        }

        [Fact]
        public void SpecialKindsComeWithTheirShroudHiveNestAndEggs()
        {
            // Each special kind brings a companion object: a shroud named with a fixed prefix, a
            // hive, or a named nest. The kiwi's three eggs appear after a one-second wait, within
            // 2 units of its nest and inside the area.
            Assert.StartsWith("Spawned 1 kidnapperfox.", StandInGame.TypeInTerminal("kid"));
            Assert.Contains(Live<GameObject>(), g => g.name.StartsWith("Practice_FoxVainShroud_"));
            StandInGame.TypeInTerminal("cir");
            Assert.NotNull(Live<RedLocustBees>().Single().hive);
            StandInGame.TypeInTerminal("old");
            Assert.Equal("Practice_OldBirdNest", Live<RadMechAI>().Single().nestObject.name);
            StandInGame.TypeInTerminal("gia");
            Wait(1f);
            GiantKiwiAI kiwi = Live<GiantKiwiAI>().Single();
            Assert.Equal(3, kiwi.eggs.Count);
            Assert.All(kiwi.eggs, egg => Assert.True(Vector3.Distance(egg.transform.position, kiwi.birdNest.transform.position) < 2f && InRedArea(egg)));
        }

        [Fact]
        public void ItemsSpawnAtThePlayersFeet()
        {
            // The three commands give 2 + 3 + 1 = 6 items, all within one unit of the player.
            Assert.Equal("Spawned 2 Shovel (store item) at your feet. Credits were not consumed.", StandInGame.TypeInTerminal("sho2"));
            Assert.StartsWith("Spawned 3 Gold bar (scrap)", StandInGame.TypeInTerminal("store gbar 3"));
            Assert.StartsWith("Spawned 1 Shotgun (scrap)", StandInGame.TypeInTerminal("item shotgun"));
            GrabbableObject[] spawned = Live<GrabbableObject>().Where(g => Vector3.Distance(g.transform.position, StandInGame.LocalPlayer.transform.position) < 1f).ToArray();
            Assert.Equal(6, spawned.Length);
            Assert.Equal(2, spawned.Count(g => g.itemProperties.itemName == "Shovel"));
        }

        [Fact]
        public void DeleteRemovesEnemiesByAliasCountOrAllWithTheirLoot()
        {
            StandInGame.TypeInTerminal("mas3");
            StandInGame.TypeInTerminal("cir");
            // A count deletes only that many enemies of the kind. Deleting the bees also removes
            // their hive. delete reports the one remaining masked and then leaves no enemies.
            Assert.StartsWith("Deleted 2 masked.", StandInGame.TypeInTerminal("del mas 2"));
            Assert.Single(Live<MaskedPlayerEnemy>());
            Assert.StartsWith("Deleted 1 circuitbees.", StandInGame.TypeInTerminal("del cir"));
            Assert.DoesNotContain(Live<GrabbableObject>(), g => g.itemProperties.itemName == "Hive");
            Assert.StartsWith("Deleted enemies and corpses.\nEnemies: 1", StandInGame.TypeInTerminal("delete"));
            Assert.Empty(Live<EnemyAI>());
        }

        [Fact]
        public void DeliKeepsHeldItemsAndLinkedEggs()
        {
            StandInGame.TypeInTerminal("gia");
            Wait(0.5f);
            StandInGame.TypeInTerminal("sho2");
            GrabbableObject held = Live<GrabbableObject>().First(g => g.itemProperties.itemName == "Shovel");
            StandInGame.LocalPlayer.ItemSlots[0] = held;
            // deli keeps the shovel placed in slot 0 and the three eggs linked to the kiwi, and
            // removes the other dropped shovel.
            Assert.StartsWith("Deleted dropped items only.", StandInGame.TypeInTerminal("deli"));
            Assert.Equal(new[] { "Egg", "Egg", "Egg", "Shovel" }, Live<GrabbableObject>().Select(g => g.itemProperties.itemName).OrderBy(n => n));
        }

        [Fact]
        public void ResetBringsEnemiesBackToTheSpawnGrid()
        {
            StandInGame.TypeInTerminal("mas 2");
            MaskedPlayerEnemy strayed = Live<MaskedPlayerEnemy>()[0];
            strayed.transform.position += new Vector3(15f, 0f, 15f);
            // The enemy moved 15 units along x and z comes back to within 10 units of (46, 0, 0)
            // in the horizontal plane.
            Assert.Equal("Moved enemies back to the enemy spawn area. Count: 2", StandInGame.TypeInTerminal("reset"));
            Assert.True(Vector3.Distance(strayed.transform.position, new Vector3(46f, strayed.transform.position.y, 0f)) < 10f);
        }

        [Fact]
        public void SpawnErrorsAreReported()
        {
            Assert.StartsWith("Unknown entity: foo.", StandInGame.TypeInTerminal("ent foo"));
            Assert.StartsWith("Snare Flea is excluded from Practice.", StandInGame.TypeInTerminal("ent snare"));
            Assert.Equal("Entity was not found in the current game data: nutcracker.", StandInGame.TypeInTerminal("nut"));
            Assert.StartsWith("Ambiguous item name: g\ngbar = Gold bar\ngcup = Golden cup", StandInGame.TypeInTerminal("sto g"));
            Assert.StartsWith("Unknown item: zzz.", StandInGame.TypeInTerminal("item zzz"));
            Assert.Equal("jes2 has been removed. Use jes.", StandInGame.TypeInTerminal("jes2"));
            // A count of 60 is capped, and 50 are spawned.
            Assert.StartsWith("Spawned 50 masked.", StandInGame.TypeInTerminal("mas60"));

            // Ending and restarting practice with two F6 presses leaves the arena unbuilt, so
            // spawning is refused until regen.
            PressF6();
            PressF6();
            Assert.Equal("Practice arena is not ready yet. Use regen.", StandInGame.TypeInTerminal("mas"));
        }

        [Fact]
        public void AStrayedSapsuckerIsPutBackHomeAfterItsNestIsPlaced()
        {
            GiantKiwiAI kiwi = Spawn<GiantKiwiAI>("gia");
            Wait(0.5f);
            Vector3 home = kiwi.transform.position;
            // Moving the kiwi 6 units from home makes it return to within 2 units after three
            // seconds, logging the home-restore tag.
            kiwi.transform.position += new Vector3(6f, 0f, 0f);
            Wait(3f);
            Assert.True(Vector3.Distance(kiwi.transform.position, home) < 2f);
            Assert.Contains("[KiwiSpawnDiag][HOME-RESTORE]", LogText);
        }
    }
}
