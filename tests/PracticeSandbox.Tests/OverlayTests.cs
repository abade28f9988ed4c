/*
 * Checks the practice overlays through terminal commands: the rich-text stats panel, the boxes
 * drawn around enemy colliders, and the marker placed on loot linked to an enemy. Each test types
 * commands with StandInGame.TypeInTerminal and lets frames run so the overlays refresh. It then
 * finds the overlay objects by name or name prefix and reads their text, material color or mesh
 * bounds.
 */
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class OverlayTests : GameTest
    {
        /// <summary>
        /// Runs four frames first so the panel reflects the last command. It returns null when no
        /// active, enabled object named PracticeStatsText exists, which is how a hidden panel is
        /// detected. SingleOrDefault throws if two such objects are active.
        /// </summary>
        static string StatsText()
        {
            StandInGame.RunFrames(4);
            TextMeshProUGUI text = Object.FindObjectsOfType<TextMeshProUGUI>().SingleOrDefault(t => t.name == "PracticeStatsText" && t.isActiveAndEnabled);
            return text == null ? null : text.text;
        }

        /// <summary>
        /// Searches every loaded GameObject, so the count covers the boxes of all enemies at once.
        /// </summary>
        static GameObject[] Boxes(string prefix) => Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith(prefix)).ToArray();

        static Color BoxColor(GameObject box) => box.GetComponent<Renderer>().sharedMaterial.color;

        [Fact]
        public void StatsDisplayShowsHealthStaminaHitboxAndGodState()
        {
            // The four lines must appear in this order (health, stamina, hitbox state,
            // invincibility), each wrapped in its own color tag. Any change to order or tags
            // breaks this exact substring.
            Assert.Contains("HP:100</color>\n<color=#FF9A32>ST:100</color>\n<color=#6DE9FF>HB:OFF</color>\n<color=#FFE66D>INV:OFF", StatsText());
            StandInGame.TypeInTerminal("dmg 30");
            // The trailing "<" pins the value to exactly 70, so a longer number such as 700 would
            // not match.
            Assert.Contains("HP:70<", StatsText());
            StandInGame.TypeInTerminal("god");
            StandInGame.TypeInTerminal("hb");
            Assert.Contains("HB:ON</color>\n<color=#FFE66D>INV:ON", StatsText());
            StandInGame.TypeInTerminal("god");
            StandInGame.TypeInTerminal("hb");
            // Both toggles are flipped back before the panel is hidden. While hidden, StatsText
            // returns null, and showing the panel again reports HP:100.
            Assert.Equal("Practice status display: OFF", StandInGame.TypeInTerminal("stats"));
            Assert.Null(StatsText());
            StandInGame.TypeInTerminal("stats");
            Assert.Contains("HP:100<", StatsText());
        }

        [Fact]
        public void HitboxDisplayBoxesEachEnemyColliderAndFollowsIt()
        {
            StandInGame.TypeInTerminal("mas");
            Assert.StartsWith("Practice hitbox display: ON", StandInGame.TypeInTerminal("hb"));
            GameObject[] boxes = Boxes("PracticeHitbox_");
            // One masked enemy yields two boxes, told apart by color: exactly one is red with
            // green below 0.5, and exactly one is pure white.
            Assert.Equal(2, boxes.Length);
            Assert.Single(boxes, b => BoxColor(b).r == 1f && BoxColor(b).g < 0.5f);
            Assert.Single(boxes, b => BoxColor(b).r == 1f && BoxColor(b).g == 1f && BoxColor(b).b == 1f);

            MaskedPlayerEnemy masked = Object.FindObjectOfType<MaskedPlayerEnemy>();
            // Moves the enemy 5 units along z and runs eight frames. One box's mesh bounds center
            // must then lie within 0.01 of the capsule's world-space bounds center, so the box
            // mesh follows the collider in world coordinates.
            masked.transform.position += new Vector3(0f, 0f, 5f);
            StandInGame.RunFrames(8);
            Bounds body = masked.GetComponent<CapsuleCollider>().bounds;
            Assert.Contains(boxes, b => Vector3.Distance(b.GetComponent<MeshFilter>().sharedMesh.bounds.center, body.center) < 0.01f);

            StandInGame.TypeInTerminal("dog");
            // Spawning a dog adds two more boxes. After deleting it, eight frames must pass before
            // the count drops back to two.
            Assert.Equal(4, Boxes("PracticeHitbox_").Length);
            StandInGame.TypeInTerminal("del dog");
            StandInGame.RunFrames(8);
            Assert.Equal(2, Boxes("PracticeHitbox_").Length);
            StandInGame.TypeInTerminal("hb");
            Assert.Empty(Boxes("PracticeHitbox_"));
        }

        [Fact]
        public void LinkedLootGetsARedMarkerUntilItsEnemyIsDeleted()
        {
            StandInGame.TypeInTerminal("cir");
            GrabbableObject hive = Object.FindObjectOfType<RedLocustBees>().hive;
            // Exactly one marker exists right after the bees spawn. Its mesh bounds must contain
            // the hive position once eight frames have run.
            GameObject marker = Boxes("PracticeSpecialLootMarker_").Single();
            StandInGame.RunFrames(8);
            Assert.True(marker.GetComponent<MeshFilter>().sharedMesh.bounds.Contains(hive.transform.position));
            Assert.Equal(1f, BoxColor(marker).r);
            // The marker is gone as soon as the delete command returns, without running any
            // frames.
            StandInGame.TypeInTerminal("del cir");
            Assert.Empty(Boxes("PracticeSpecialLootMarker_"));
        }
    }
}
