/*
 * Checks the per-enemy assists one at a time. Each case spawns an enemy by its short alias, lets
 * game time pass with Wait, and reads back the enemy's state index, animator values or targets,
 * along with the diagnostic lines gathered in LogText. Cases that switch an assist off through the
 * terminal switch it back on before they return, so later cases start from the default setting.
 */
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using UnityEngine;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class AssistTests : GameTest
    {
        [Fact]
        public void JesterGoesFromBoxToCrankToPopAndChase()
        {
            // (46, 0) is the same spot that ContainmentTests uses as the enemy area center, so the
            // jester spawns close to the player.
            StandInGame.WalkLocalPlayer(46f, 0f);
            JesterAI jester = Spawn<JesterAI>("jes");
            // With the assist on, the jester is already at index 1, the crank stage in the name,
            // right after it spawns, and no noise is made.
            Assert.Equal(1, jester.currentBehaviourStateIndex);
            // Five seconds are enough for it to reach index 2, pop out and take the player as its
            // target without any noise.
            Wait(5f);
            Assert.Equal(2, jester.currentBehaviourStateIndex);
            Assert.True(jester.creatureAnimator.GetBool("poppedOut"));
            Assert.Equal(Player, jester.targetPlayer);
            Assert.Contains("[JesterDiag] Practice aggro applied.", LogText);
        }

        [Fact]
        public void WithJesfixOffTheJesterStillPopsAndJesresetOffLetsItReset()
        {
            StandInGame.WalkLocalPlayer(46f, 0f);
            Assert.StartsWith("Jester practice state-maintenance assist is OFF.", StandInGame.TypeInTerminal("jesfix off"));
            JesterAI jester = Spawn<JesterAI>("jes");
            Wait(1f);
            // With jesfix off, the jester is still at index 0 after a second and waits for a
            // noise, unlike the assisted case above.
            Assert.Equal(0, jester.currentBehaviourStateIndex);
            StandInGame.MakeNoiseAtLocalPlayer();
            // Fifteen seconds after the noise, it has gone through the crank and popped out.
            Wait(15f);
            Assert.Equal(2, jester.currentBehaviourStateIndex);

            // (0, 40) lies 40 units off the center on the second axis, which is beyond the 26-unit
            // half width, so the jester loses its player.
            StandInGame.WalkLocalPlayer(0f, 40f);
            Wait(6f);
            // While no-reset is on, the popped state survives six seconds without the player, and
            // the log shows the reset being blocked.
            Assert.Equal(2, jester.currentBehaviourStateIndex);
            Assert.Contains("[JesterDiag][RECOVER] Blocking post-pop SetJesterInitialValues.", LogText);
            Assert.StartsWith("Jester practice no-reset is OFF.", StandInGame.TypeInTerminal("jesreset off"));
            Wait(6f);
            // Once jesreset is off, the same six seconds bring the jester back to index 0.
            Assert.Equal(0, jester.currentBehaviourStateIndex);
            StandInGame.TypeInTerminal("jesreset on");
            StandInGame.TypeInTerminal("jesfix on");
        }

        [Fact]
        public void DogSpawnAnimatorIsRecoveredAndItsBlendFollowsTheAgent()
        {
            StandInGame.WalkLocalPlayer(46f, 0f);
            MouthDogAI dog = Spawn<MouthDogAI>("dog");
            StandInGame.MakeNoiseAtLocalPlayer();
            Wait(1.3f);
            // 1.3 seconds after the noise, the spawn-animation flag has been cleared by the fix
            // rather than left stuck.
            Assert.False(dog.creatureAnimator.GetBool("inSpawningAnimation"));
            Assert.Contains("[DogFix][SPAWN] spawn animator recovered", LogText);
            Assert.Contains("[DogDiag][ANIMFIX]", LogText);
            // A VelocityY above 0.5 shows that the blend value is driven by the moving agent and
            // not left at rest.
            Assert.True(dog.creatureAnimator.GetFloat("VelocityY") > 0.5f);
        }

        [Fact]
        public void ForestGiantSeesAndChasesAPlayerItsOwnLookMisses()
        {
            ForestGiantAI giant = Spawn<ForestGiantAI>("for");
            // Both keep the giant's x and y, so the giant at z -12 and the player at z 22 stand 34
            // units apart in a straight line. The chase has to come from the line-of-sight bridge
            // that is named in the log.
            Player.transform.position = new Vector3(giant.transform.position.x, giant.transform.position.y, 22f);
            giant.transform.position = new Vector3(giant.transform.position.x, giant.transform.position.y, -12f);
            Wait(1.5f);
            Assert.Equal(Player, giant.chasingPlayer);
            Assert.Equal(1, giant.currentBehaviourStateIndex);
            Assert.Contains("[ForestGiantFix][SIGHT] LOS bridge started chase", LogText);
        }

        [Fact]
        public void OldBirdWakesAndTurnsOnAnotherEnemyNearby()
        {
            RadMechAI bird = Spawn<RadMechAI>("old");
            Assert.Equal(0, bird.currentBehaviourStateIndex);
            // The "mas" command puts a second enemy next to the bird for it to turn on.
            StandInGame.TypeInTerminal("mas");
            Wait(1.5f);
            // The wake line appears within 1.5 seconds, and the alert at index 2 appears by 3
            // seconds in all.
            Assert.Contains("[OldBirdFix][WAKE]", LogText);
            Wait(1.5f);
            Assert.Equal(2, bird.currentBehaviourStateIndex);
            Assert.Contains("[OldBirdThreat][ALERT]", LogText);
        }

        [Fact]
        public void OldBirdMissileExplodesOnThePracticePlatform()
        {
            RadMechAI bird = Spawn<RadMechAI>("old");
            GameObject missileObject = new GameObject("Missile");
            // The missile starts 2 units up and is turned to face straight down, so its first hit
            // is on the practice platform below it.
            missileObject.transform.position = new Vector3(40f, 2f, 10f);
            missileObject.transform.rotation = Quaternion.LookRotation(Vector3.down);
            RadMechMissile missile = missileObject.AddComponent<RadMechMissile>();
            missile.RadMechScript = bird;
            Wait(0.5f);
            Assert.Equal(1, bird.explosionsStarted);
            // This uses == rather than Assert.Null so that the check also holds once the object is
            // destroyed, through UnityEngine.Object's equality.
            Assert.True(missile == null);
            Assert.Contains("[OldBirdMissile][IMPACT] Practice surface impact", LogText);
        }

        [Fact]
        public void AFoxDraggingTheRescuedPlayerIsReleased()
        {
            BushWolfEnemy fox = Spawn<BushWolfEnemy>("kid");
            // The player stands 5 units toward -x and 1.5 up from the fox, which is close enough
            // that a noise and two frames start the drag at index 2.
            Player.transform.position = fox.transform.position + new Vector3(-5f, 1.5f, 0f);
            StandInGame.MakeNoiseAtLocalPlayer();
            StandInGame.RunFrames(2);
            Assert.True(fox.dragging && fox.currentBehaviourStateIndex == 2);
            Wait(2f);
            Assert.False(Player.isPlayerDead);
            // After the two-second rescue window, the player is alive, both animation flags are
            // cleared, the tongue has no target and the fox is back at index 0.
            Assert.False(fox.dragging || fox.inKillAnimation);
            Assert.Null(fox.tongueTarget);
            Assert.Equal(0, fox.currentBehaviourStateIndex);
        }

        [Fact]
        public void BaboonHawksAreGroupedUnderTheirLeader()
        {
            // "bab 3" adds three hawks. After a second they share a single group of three.
            StandInGame.TypeInTerminal("bab 3");
            Wait(1f);
            BaboonBirdAI[] hawks = Object.FindObjectsOfType<BaboonBirdAI>();
            Assert.Equal(3, hawks[0].scoutingGroup.members.Count);
            Assert.All(hawks, hawk => Assert.Same(hawks[0].scoutingGroup, hawk.scoutingGroup));
            // The values are compared rather than the hawks themselves, so a tie for the highest
            // leadershipLevel still passes.
            Assert.Equal(hawks.Max(h => h.leadershipLevel), hawks[0].scoutingGroup.leader.leadershipLevel);
        }
    }
}
