// Both add-ons start through the chain loader and run in the host's world; the Secret Lab's scout
// notes reach the map file.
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
