/*
 * Covers the practice session lifecycle: the PracticeQueued and PracticeActive flags as games are
 * hosted, left and toggled with F6, plus the arena setup before and after landing. Checks on time,
 * weather, map renderers and colliders come after waits, so the periodic setup has time to run.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class SessionTests : GameTest
    {
        [Fact]
        public void HostingWhileQueuedStartsPracticeAndLeavingEndsIt()
        {
            // Tests begin with practice already active. Leaving ends it within one frame and logs
            // the reason, while hosting again restarts it because it is still queued.
            Assert.True(PracticeController.PracticeActive);
            StandInGame.Leave();
            StandInGame.RunFrames(1);
            Assert.False(PracticeController.PracticeActive);
            Assert.Contains("[Session] PracticeActive=FALSE reason=game left", LogText);

            StandInGame.Host();
            StandInGame.RunFrames(1);
            Assert.True(PracticeController.PracticeActive);
        }

        [Fact]
        public void F6EndsTheSessionAndAGameHostedUnqueuedHasNoPractice()
        {
            // F6 clears both flags. After that, a newly hosted game runs 200 frames with no
            // practice and no platform. A second F6 turns practice back on in the same game.
            PressF6();
            Assert.False(PracticeController.PracticeQueued);
            Assert.False(PracticeController.PracticeActive);
            StandInGame.Leave();
            StandInGame.Host();
            StandInGame.RunFrames(200);
            Assert.False(PracticeController.PracticeActive);
            Assert.Empty(Objects("Practice Wide Blue Platform"));

            PressF6();
            Assert.True(PracticeController.PracticeActive);
        }

        [Fact]
        public void LandingBuildsTheArenaInFrontOfTheShipAndHidesTheMapAndTheLevelsLooseItems()
        {
            GameObject platform = Objects("Practice Wide Blue Platform").Single();
            // The platform's position projected on the ship's right axis must be 55, checked to
            // two decimal places.
            Assert.Equal(55f, Vector3.Dot(platform.transform.position, StartOfRound.Instance.elevatorTransform.right), 2);
            // The apparatus is present before the 5.5-second wait and gone after it. By then map
            // renderers and level colliders are disabled, while the ship floor collider stays
            // enabled.
            Assert.Contains(Object.FindObjectsOfType<GrabbableObject>(), g => g.itemProperties.itemName == "Apparatus");
            Wait(5.5f);
            Assert.All(GameObject.Find("Map").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.All(GameObject.Find("LevelGenerationRoot").GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Assert.True(GameObject.Find("ShipFloor").GetComponent<Collider>().enabled);
            Assert.DoesNotContain(Object.FindObjectsOfType<GrabbableObject>(), g => g.itemProperties.itemName == "Key" || g.itemProperties.itemName == "Apparatus");
        }

        [Fact]
        public void BeforeLandingTheTickKeepsNoonWithoutWeatherThenBuildsTheArena()
        {
            StandInGame.Host();
            Wait(1.2f);
            // After 1.2 seconds before landing, global time is held at 270 with weather off, and
            // no platform exists yet. By 2.5 seconds one platform exists.
            Assert.Equal(270f, TimeOfDay.Instance.globalTime);
            Assert.False(TimeOfDay.Instance.weatherEffectsEnabled);
            Assert.Empty(Objects("Practice Wide Blue Platform"));
            Wait(1.3f);
            Assert.Single(Objects("Practice Wide Blue Platform"));

            StandInGame.Land();
            Wait(3.5f);
            // After landing, map colliders are disabled within 3.5 seconds as well.
            Assert.All(GameObject.Find("Map").GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        }
    }
}
