/*
 * Checks the walls around the enemy area. These are the hideout rule, which stops enemies inside
 * from sensing players outside, the leash, the enemy-only cage, the Tulip Snake guard, and the
 * tracking of enemies that the game spawns itself. Distances are measured with Outside along z
 * only.
 */
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using UnityEngine;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class ContainmentTests : GameTest
    {
        static readonly Vector3 EnemyAreaCenter = new Vector3(46f, 0f, 0f);

        /// <summary>
        /// This is the distance past the 26-unit half width along z, so a negative value means the
        /// enemy is inside. For example, z = 27.5 gives 1.5, and z = 20 gives -6.
        /// </summary>
        static float Outside(Component enemy) => Mathf.Abs((enemy.transform.position - EnemyAreaCenter).z) - 26f;

        [Fact]
        public void EnemiesThatFollowAPlayerOutAreHeldAtTheWall()
        {
            // Hideout is turned off so that the dog can follow a player who leaves the area.
            StandInGame.TypeInTerminal("hideout off");
            StandInGame.WalkLocalPlayer(46f, 0f);
            MouthDogAI dog = Spawn<MouthDogAI>("dog");
            StandInGame.MakeNoiseAtLocalPlayer();
            StandInGame.WalkLocalPlayer(0f, 40f);
            Wait(12f);
            Assert.Equal(Player, dog.targetPlayer);
            // From -4.5 to 3.5 means the dog is held near the wall, still targeting the player,
            // rather than following to z 40.
            Assert.InRange(Outside(dog), -4.5f, 3.5f);
            StandInGame.TypeInTerminal("hideout on");
        }

        [Fact]
        public void NoiseFromOutsideTheRedAreaIsNotHeardFromInside()
        {
            StandInGame.WalkLocalPlayer(46f, 0f);
            MaskedPlayerEnemy masked = Spawn<MaskedPlayerEnemy>("mas");
            StandInGame.MakeNoiseAtLocalPlayer();
            Assert.Equal(Player, masked.targetPlayer);

            // z 30 is 4 units past the wall, so within 0.2 seconds the masked enemy drops its
            // target, and a new noise is not counted.
            StandInGame.WalkLocalPlayer(0f, 30f);
            Wait(0.2f);
            Assert.Null(masked.targetPlayer);
            int heard = masked.noisesHeard;
            StandInGame.MakeNoiseAtLocalPlayer();
            Assert.Equal(heard, masked.noisesHeard);

            // Turning hideout off makes the same noise reach the masked enemy inside the area
            // again.
            Assert.Equal("Players outside the red enemy area are visible to enemies inside it.", StandInGame.TypeInTerminal("hideout off"));
            StandInGame.MakeNoiseAtLocalPlayer();
            Wait(0.2f);
            Assert.Equal(Player, masked.targetPlayer);
            StandInGame.TypeInTerminal("hideout on");
        }

        [Fact]
        public void LeashReturnsAnEnemyThatBarelyLeftTheArea()
        {
            // The bare command shows that the leash is off by default.
            Assert.StartsWith("Enemy leash is OFF.", StandInGame.TypeInTerminal("leash"));
            MaskedPlayerEnemy masked = Spawn<MaskedPlayerEnemy>("mas");
            masked.transform.position = EnemyAreaCenter + new Vector3(0f, masked.transform.position.y, 27.5f);
            Wait(0.5f);
            // With the leash off, an enemy 1.5 units out stays out.
            Assert.InRange(Outside(masked), 1f, 2f);
            Assert.StartsWith("Enemy leash is ON.", StandInGame.TypeInTerminal("leash on"));
            Wait(0.5f);
            // Once the leash is on, half a second brings the enemy back to a negative Outside
            // value.
            Assert.True(Outside(masked) < 0f);
            StandInGame.TypeInTerminal("leash off");
        }

        [Fact]
        public void CageModesBuildPartsThatPlayersAndItemsPassThrough()
        {
            // "sho" adds the shovel that is looked up by name below.
            StandInGame.TypeInTerminal("sho");
            Assert.Equal("Enemy-only cage mode: Floor. Player/item collisions are ignored; enemy collisions are kept.", StandInGame.TypeInTerminal("cage floor"));
            Assert.Single(Objects("Practice EnemyOnlyCage Floor"));
            StandInGame.TypeInTerminal("cage full");
            Collider[] parts = Object.FindObjectsOfType<Collider>().Where(c => c.name.StartsWith("Practice EnemyOnlyCage")).ToArray();
            // The full cage has six parts, against a single one for floor mode.
            Assert.Equal(6, parts.Length);
            Collider playerBody = Player.GetComponent<Collider>();
            Collider shovel = Object.FindObjectsOfType<GrabbableObject>().First(g => g.itemProperties.itemName == "Shovel").GetComponent<Collider>();
            // Every part ignores collisions with both the player's body and the shovel.
            Assert.All(parts, part => Assert.True(Physics.GetIgnoreCollision(part, playerBody) && Physics.GetIgnoreCollision(part, shovel)));
            StandInGame.TypeInTerminal("cage refresh");
            // A refresh rebuilds the cage and still leaves six parts, not twelve.
            Assert.Equal(6, Object.FindObjectsOfType<Collider>().Count(c => c.name.StartsWith("Practice EnemyOnlyCage")));
            StandInGame.TypeInTerminal("cage off");
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("Practice EnemyOnlyCage"));
            Assert.StartsWith("Unknown cage mode.", StandInGame.TypeInTerminal("cage nonsense"));
        }

        [Fact]
        public void TulipSnakeGetsItsGuardAndIsKeptInside()
        {
            // The first toggle switches the guard on, and the first toggle of the second option
            // reports that option as off.
            Assert.StartsWith("Tulip Snake boundary guard is ON.", StandInGame.TypeInTerminal("tulguard"));
            Assert.Equal("Tulip Snake continuous-collision test is OFF.", StandInGame.TypeInTerminal("tulphys"));
            FlowerSnakeEnemy snake = Spawn<FlowerSnakeEnemy>("tul");
            Assert.NotNull(snake.GetComponent<PracticeTulipBoundaryGuard>());
            snake.transform.position = EnemyAreaCenter + new Vector3(0f, snake.transform.position.y, 27.5f);
            Wait(0.5f);
            // The snake is pulled back inside even though the leash is left at its default of off.
            Assert.True(Outside(snake) < 0f);
        }

        [Fact]
        public void AnEnemyTheGameSpawnsIsTrackedAndBoxed()
        {
            StandInGame.TypeInTerminal("hb");
            // The index is looked up by name in the level's enemy list, so the spawn goes through
            // the game's RoundManager rather than through Spawn.
            int crawler = GameAssets.Level.Enemies.FindIndex(e => e.enemyType.enemyName == "Crawler");
            RoundManager.Instance.SpawnEnemyOnServer(EnemyAreaCenter + new Vector3(5f, -1.8f, 5f), 0f, crawler);
            Wait(1.1f);
            Assert.Contains("Tracked enemy in practice mode: Crawler", LogText);
            // Within 1.1 seconds the crawler is tracked and exactly two PracticeHitbox_ objects
            // exist.
            Assert.Equal(2, Object.FindObjectsOfType<GameObject>().Count(g => g.name.StartsWith("PracticeHitbox_")));
            StandInGame.TypeInTerminal("hb");
        }
    }
}
