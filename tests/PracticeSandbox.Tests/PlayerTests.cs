/*
 * Exercises the local player's health commands, invincibility, the rescue of lethal hits,
 * critical-injury state and hand-slot cleanup. Commands go through the terminal, and damage or
 * death is forced with StandInGame helpers. A rescue shows up as health back at 100 with the
 * player standing at RespawnPoint. Some rescues finish only after frames or waits, so the order of
 * asserts and waits matters.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using StandIn;
using UnityEngine;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class PlayerTests : GameTest
    {
        /// <summary>
        /// Where a rescued or fallen player is expected to reappear. Position checks allow 0.1
        /// units around it.
        /// </summary>
        static readonly Vector3 RespawnPoint = new Vector3(14f, -0.55f, 0f);

        [Fact]
        public void HealthCommandsSetHealAndDamageWithoutKilling()
        {
            // Set values are clamped: sethp 0 yields 1 and sethp 250 yields 100. dmg 40 from 100
            // leaves 60.
            Assert.StartsWith("Local player health set to 30.", StandInGame.TypeInTerminal("hp 30"));
            Assert.StartsWith("Local player health set to 1.", StandInGame.TypeInTerminal("sethp 0"));
            Assert.StartsWith("Local player health set to 100.", StandInGame.TypeInTerminal("sethp 250"));
            Assert.StartsWith("Local player health reduced by 40; current health=60.", StandInGame.TypeInTerminal("dmg 40"));
            StandInGame.TypeInTerminal("lowhp 7");
            // hurt 200 is reported as a reduction of 99 leaving 1, and the player stays alive.
            Assert.StartsWith("Local player health reduced by 99; current health=1.", StandInGame.TypeInTerminal("hurt 200"));
            Assert.False(Player.isPlayerDead);
            Assert.StartsWith("Player fully healed.", StandInGame.TypeInTerminal("heal"));
            Assert.Equal(100, Player.health);
            // heal must update both the player's health and the HUD's shownHealth.
            Assert.Equal(100, HUDManager.Instance.shownHealth);
        }

        [Fact]
        public void GodModeBlocksHitsAndKillsAndWarpsBackFromTheAbyss()
        {
            // With god on, 150 damage and a forced kill leave health at 100. A fall puts the
            // player back at RespawnPoint within two frames. The inv command toggles the same
            // state, as its "disabled" reply shows.
            Assert.StartsWith("Invincible mode enabled.", StandInGame.TypeInTerminal("god"));
            StandInGame.DamageLocalPlayer(150);
            StandInGame.KillLocalPlayer();
            Assert.Equal(100, Player.health);
            Assert.False(Player.isPlayerDead);
            Assert.Contains("inv=True", StandInGame.TypeInTerminal("invstate"));
            StandInGame.DropLocalPlayer();
            StandInGame.RunFrames(2);
            Assert.True(Vector3.Distance(Player.transform.position, RespawnPoint) < 0.1f);
            Assert.StartsWith("Invincible mode disabled.", StandInGame.TypeInTerminal("inv"));
        }

        [Fact]
        public void RescueHealsAndMovesTheVictimUnlessTurnedOff()
        {
            // Without god, a 150-point hit is rescued immediately. With rescue off, a kill
            // followed by 70 frames leaves the player dead. Rescue is turned back on at the end.
            StandInGame.DamageLocalPlayer(150);
            Assert.Equal(100, Player.health);
            Assert.True(Vector3.Distance(Player.transform.position, RespawnPoint) < 0.1f);
            StandInGame.TypeInTerminal("rescue off");
            StandInGame.KillLocalPlayer();
            StandInGame.RunFrames(70);
            Assert.True(Player.isPlayerDead);
            StandInGame.TypeInTerminal("rescue on");
        }

        [Fact]
        public void OnlyLethalHitsAreRescuedAndCritLetsASmallOneThrough()
        {
            // A non-lethal 30-point hit leaves 70 health and the player stays more than 5 units
            // from RespawnPoint, so no rescue happened.
            StandInGame.DamageLocalPlayer(30);
            Assert.Equal(70, Player.health);
            Assert.True(Vector3.Distance(Player.transform.position, RespawnPoint) > 5f);

            // From 10 health, a 20-point hit ends at 5 with both critical flags set and the red
            // overlay fully opaque. critfix clears both flags and the alpha.
            StandInGame.TypeInTerminal("sethp 10");
            StandInGame.DamageLocalPlayer(20);
            Assert.Equal(5, Player.health);
            Assert.True(Player.criticallyInjured && HUDManager.Instance.playerIsCriticallyInjured);
            Assert.Equal(1f, HUDManager.Instance.selfRedCanvasGroup.alpha);
            StandInGame.TypeInTerminal("critfix");
            Assert.False(Player.criticallyInjured || HUDManager.Instance.playerIsCriticallyInjured);
            Assert.Equal(0f, HUDManager.Instance.selfRedCanvasGroup.alpha);

            // With crit off, the same hit is rescued to full health instead and no critical state
            // is set.
            StandInGame.TypeInTerminal("crit off");
            StandInGame.TypeInTerminal("sethp 10");
            StandInGame.DamageLocalPlayer(20);
            Assert.Equal(100, Player.health);
            Assert.False(Player.criticallyInjured);
            StandInGame.TypeInTerminal("crit on");
        }

        [Fact]
        public void TheCriticalObjectCleanupFadesTheRedCanvasGroupAndLeavesItEnabled()
        {
            // Nothing calls this cleanup yet, so it is reached by name.
            CanvasGroup red = HUDManager.Instance.selfRedCanvasGroup;
            red.alpha = 1f;
            // The static non-public method is invoked with a null target, passing the HUD and a
            // label. If the method is renamed, GetMethod returns null and Invoke throws a
            // NullReferenceException.
            typeof(PracticeController).GetMethod("CleanupCriticalObjectByName", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { HUDManager.Instance, "test" });
            // The cleanup must zero the alpha but leave the CanvasGroup component enabled.
            Assert.Equal(0f, red.alpha);
            Assert.True(red.enabled);
        }

        [Fact]
        public void HandStateListsTheSlotsAndFixHandsClearsThem()
        {
            StandInGame.TypeInTerminal("sho");
            GrabbableObject shovel = Object.FindObjectsOfType<GrabbableObject>().First(g => g.itemProperties.itemName == "Shovel");
            Player.ItemSlots[1] = shovel;
            Player.currentlyHeldObjectServer = shovel;
            // Each handstate line has the form slot[index]=object name item=item name. fixhands
            // reports how many slots it cleared, and here that is only slot 1.
            Assert.Contains("\nslot[1]=ShovelItem(Clone) item=Shovel", StandInGame.TypeInTerminal("handstate"));
            Assert.StartsWith("Hands state forcibly cleared. Cleared slots: 1.", StandInGame.TypeInTerminal("fixhands"));
            Assert.All(Player.ItemSlots, slot => Assert.Null(slot));
            Assert.Null(Player.currentlyHeldObjectServer);
        }

        [Fact]
        public void RecoveringFromCriticalHealthClearsTheHudOnceAndOneHpIsRescued()
        {
            StandInGame.TypeInTerminal("sethp 10");
            StandInGame.DamageLocalPlayer(20);
            Assert.True(HUDManager.Instance.playerIsCriticallyInjured);
            StandInGame.TypeInTerminal("hp 50");
            // Raising health from critical to 50 clears the HUD flag and red alpha within 0.3
            // seconds.
            Wait(0.3f);
            Assert.False(HUDManager.Instance.playerIsCriticallyInjured);
            Assert.Equal(0f, HUDManager.Instance.selfRedCanvasGroup.alpha);

            // hurt 200 from 50 leaves 1 health, as in the first test. Within 0.3 seconds the
            // player is restored to 100 at RespawnPoint.
            StandInGame.TypeInTerminal("hurt 200");
            Wait(0.3f);
            Assert.Equal(100, Player.health);
            Assert.True(Vector3.Distance(Player.transform.position, RespawnPoint) < 0.1f);
        }

        [Fact]
        public void ALethalHitDuringAnOldBirdTorchIsRescuedAMomentLater()
        {
            RadMechAI bird = Spawn<RadMechAI>("old");
            // The player is placed 2 units from the bird, and its torch flags are set by hand.
            Player.transform.position = bird.transform.position + new Vector3(2f, 0f, 0f);
            bird.inTorchPlayerAnimation = true;
            bird.inSpecialAnimationWithPlayer = Player;
            StandInGame.DamageLocalPlayer(150);
            // Health is restored at once, but the move is delayed: the player is still more than 5
            // units away immediately, and at RespawnPoint after 0.2 seconds, with the bird's torch
            // flags cleared.
            Assert.Equal(100, Player.health);
            Assert.True(Vector3.Distance(Player.transform.position, RespawnPoint) > 5f);
            Wait(0.2f);
            Assert.True(Vector3.Distance(Player.transform.position, RespawnPoint) < 0.1f);
            Assert.False(bird.inTorchPlayerAnimation);
            Assert.Null(bird.inSpecialAnimationWithPlayer);
        }
    }
}
