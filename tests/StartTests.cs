// The build, the host and the physics stand-in: both add-ons start through the chain loader and run
// in the host's world.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests : Play
    {
        [Fact]
        public void ChainLoaderStartsBothAddOnsAndTheLabStandsAfterOneFrame()
        {
            Start();
            Assert.Equal(new[] { "ClimbingCarPlugin", "SecretLabPlugin" }, Host.Plugins.Select(p => p.GetType().Name).OrderBy(n => n));
            Host.Frame();
            Assert.NotNull(GameObject.Find("SecretLab_Underground"));
        }

        [Fact]
        public void HostRunsCommandsAndPrintsWhatTheAddOnsDraw()
        {
            Start();
            Run("wait 1", "tp -42 0 741", "drive", "wait 1", "screen");
            Assert.True(Logged("Secret Lab: built the secret lab"));
            Assert.True(Logged("Climbing Car: found the game's cars"));
            Assert.True(Logged("CLIMBING CAR ready!"));
            Assert.Contains(Lines, l => l.StartsWith("[Screen] This car has NO GADGETS"));
            Assert.False(Host.Run("fly"));
        }

        [Fact]
        public void CarFallsOntoTheGroundWithItsWheelsGroundedAndRaysHitTheLabFloor()
        {
            Start();
            var car = Host.World.Car;
            car.transform.position += Vector3.up * 6f;
            Host.Frame();
            Assert.DoesNotContain(car.GetComponentsInChildren<WheelCollider>(), w => w.isGrounded);
            Host.Wait(3);
            Assert.InRange(car.transform.position.y, -0.05f, 0.3f);
            Assert.Equal(0f, car.GetComponent<Rigidbody>().velocity.y, 2);
            Assert.All(car.GetComponentsInChildren<WheelCollider>(), w => Assert.True(w.isGrounded));
            var hits = Physics.RaycastAll(new Vector3(-145f, 230f, 870f), Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore);
            Assert.Contains(hits, h => Mathf.Abs(h.point.y - 223.6f) < 0.01f && h.normal == Vector3.up);
        }

        [Fact]
        public void ScoutNotesReachTheMapFile()
        {
            Start();
            Run("wait 5");
            var map = File.ReadAllText(MapFile);
            Assert.Contains("SCOUT", map);
            Assert.Contains("ToSpace", map);
            Assert.Contains("ROCKET-ish: Jungle Research Station/Rocket", map);
        }
    }
}
