using ProjectDual.App;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ProjectDual.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootSceneWakesAppRootWithItsServices()
        {
            using var w = World.Start();
            w.Run(0.1f);
            var root = AppRoot.I;
            Assert.True(root != null);
            Assert.True(root.SceneRouter != null);
            Assert.True(root.Firebase != null);
            Assert.True(root.Auth != null);
            Assert.True(root.Version != null);
            Assert.True(root.GameConfig != null);
            Assert.True(root.Matchmaking != null);
        }
    }
}
