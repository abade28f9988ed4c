/*
 * Checks the Maneater commands, and what happens when an enemy's kill on the local player is
 * blocked. This covers the rescue, a respawn, god mode's re-arming of the masked enemy with its
 * fallback, and the Bracken guard. StandBeside puts the player within reach before each kill is
 * triggered.
 */
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using UnityEngine;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class KillResetTests : GameTest
    {
        /// <summary>
        /// The player is placed one unit along +x at the enemy's own height.
        /// </summary>
        static void StandBeside(EnemyAI enemy) => Player.transform.position = enemy.transform.position + new Vector3(1f, 0f, 0f);

        [Fact]
        public void ManeaterCommandsReportAndSwitchItsModes()
        {
            Spawn<CaveDwellerAI>("man");
            Assert.StartsWith("MANEATER STATE\n- id=", StandInGame.TypeInTerminal("manstate"));
            Assert.StartsWith("Maneater inspect logged. enemies=1 mode=summary.", StandInGame.TypeInTerminal("maninspect"));
            Assert.StartsWith("Maneater inspect logged. enemies=1 mode=methods.", StandInGame.TypeInTerminal("manmethods"));
            Assert.StartsWith("Maneater inspect logged. enemies=1 mode=fields.", StandInGame.TypeInTerminal("manfields"));
            // Each toggle is flipped both ways, which leaves adult forcing off and the adult hard
            // refresh on, as each of them reports last.
            Assert.StartsWith("Maneater adult visual forcing is ON.", StandInGame.TypeInTerminal("manadult on"));
            Assert.StartsWith("Maneater adult visual forcing is OFF.", StandInGame.TypeInTerminal("manadult off"));
            Assert.StartsWith("Maneater adult-from-adult hard refresh is OFF.", StandInGame.TypeInTerminal("manadultrespawn off"));
            Assert.StartsWith("Maneater adult-from-adult hard refresh is ON.", StandInGame.TypeInTerminal("manadultrespawn on"));
        }

        [Fact]
        public void ManresetRespawnsEveryManeaterInPlace()
        {
            CaveDwellerAI before = Spawn<CaveDwellerAI>("man");
            Vector3 place = before.transform.position;
            Assert.StartsWith("Maneater/CaveDweller reset applied to 1 enemies. Hard refresh: 1.", StandInGame.TypeInTerminal("manreset"));
            CaveDwellerAI after = Object.FindObjectsOfType<CaveDwellerAI>().Single();
            // Manreset replaces the enemy: the instance ID differs and the new one stands within
            // half a unit of the old spot.
            Assert.NotEqual(before.GetInstanceID(), after.GetInstanceID());
            Assert.True(Vector3.Distance(place, after.transform.position) < 0.5f);
        }

        [Fact]
        public void AManeaterKillIsRescuedAndItsKillStateReset()
        {
            // Adult forcing is on only for the spawn and is switched off again before the kill.
            StandInGame.TypeInTerminal("manadult on");
            CaveDwellerAI maneater = Spawn<CaveDwellerAI>("man");
            StandInGame.TypeInTerminal("manadult off");
            StandBeside(maneater);
            StandInGame.KillLocalPlayer();
            // The kill animation starts at once, and one second later the rescue has left the
            // player alive and the Maneater idle with no target.
            Assert.True(maneater.inKillAnimation);
            Wait(1f);
            Assert.False(Player.isPlayerDead);
            Assert.False(maneater.inKillAnimation || maneater.inSpecialAnimation);
            Assert.Null(maneater.targetPlayer);
            Assert.Contains("[ManeaterDiag][DEFER] FINAL reset complete.", LogText);
        }

        [Fact]
        public void WithManfreshARescueRespawnsTheManeater()
        {
            StandInGame.TypeInTerminal("manfresh on");
            CaveDwellerAI maneater = Spawn<CaveDwellerAI>("man");
            StandInGame.KillLocalPlayer();
            Assert.False(Player.isPlayerDead);
            // With manfresh on, the respawn happens without any wait. The old reference compares
            // equal to null, and a single Maneater remains.
            Assert.True(maneater == null);
            Assert.Single(Object.FindObjectsOfType<CaveDwellerAI>());
            StandInGame.TypeInTerminal("manfresh off");
        }

        [Fact]
        public void AMaskedKillBlockedByGodModeRearmsItAndHoldsOffItsTouch()
        {
            MaskedPlayerEnemy masked = Spawn<MaskedPlayerEnemy>("mas");
            StandInGame.TypeInTerminal("god");
            StandBeside(masked);
            StandInGame.KillLocalPlayer();
            // 0.55 seconds after the blocked kill, the masked enemy has been re-armed and is out
            // of its kill animation.
            Wait(0.55f);
            Assert.False(Player.isPlayerDead);
            Assert.False(masked.inKillAnimation);
            Assert.Contains("[MaskedDiag][REARM-SAFE]", LogText);
            masked.OnCollideWithPlayer(Player.GetComponent<Collider>());
            // A touch right after the re-arm is held off. Another touch 0.7 seconds later, 1.25
            // seconds after the kill, starts the kill animation again.
            Assert.False(masked.inKillAnimation);
            Wait(0.7f);
            masked.OnCollideWithPlayer(Player.GetComponent<Collider>());
            Assert.True(masked.inKillAnimation);
            StandInGame.TypeInTerminal("god");
        }

        [Fact]
        public void TheBrackenGuardSkipsItsKillForAProtectedPlayerOnly()
        {
            FlowermanAI bracken = Spawn<FlowermanAI>("bra");
            StandBeside(bracken);
            StandInGame.KillLocalPlayer();
            // With rescue on by default, the guard skips the kill, so the player keeps all 100
            // health.
            Assert.False(bracken.inKillAnimation);
            Assert.Equal(100, Player.health);
            Assert.Contains("[BrackenDiag][GUARD] Skipped Bracken StartKillAnimation", LogText);

            StandInGame.TypeInTerminal("rescue off");
            StandBeside(bracken);
            StandInGame.KillLocalPlayer();
            Assert.True(bracken.inKillAnimation);
            Wait(1f);
            // With rescue off, the kill goes ahead and the player is dead within a second.
            Assert.True(Player.isPlayerDead);
            StandInGame.TypeInTerminal("rescue on");
        }

        [Fact]
        public void AMaskedBesideAPlayerWhoseDeathGodModeBlockedIsRearmedByTheFallback()
        {
            MaskedPlayerEnemy masked = Spawn<MaskedPlayerEnemy>("mas");
            StandInGame.TypeInTerminal("god");
            StandBeside(masked);
            // Calling KillPlayer directly gives the same blocked death, and the log shows the
            // fallback re-arming the masked enemy within 2.2 seconds.
            Player.KillPlayer(Vector3.zero);
            Wait(2.2f);
            Assert.Contains("FinishKillAnimation postfix was not observed; emergency fallback", LogText);
            Assert.Contains("[MaskedDiag][REARM-SAFE]", LogText);
            StandInGame.TypeInTerminal("god");
        }
    }
}
