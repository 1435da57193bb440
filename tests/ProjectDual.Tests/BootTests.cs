using ProjectDual.App;
using UnityEngine.SceneManagement;
using Xunit;

namespace ProjectDual.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootSceneWakesAppRootWithItsServicesAndGoesToTitle()
        {
            using var w = World.Start();
            w.Run(0.1f);
            var root = AppRoot.I;
            Assert.True(root != null);
            Assert.True(root.SceneRouter != null);
            Assert.True(root.Addressables != null);
            Assert.True(root.Net != null);
            Assert.True(root.Audio != null);
            Assert.True(root.Firebase != null);
            Assert.True(root.Auth != null);
            Assert.True(root.UserData != null);
            Assert.True(root.Version != null);
            Assert.True(root.GameConfig != null);
            Assert.True(root.Matchmaking != null);
            w.RunUntil(() => SceneManager.GetActiveScene().name == SceneRouter.TitleSceneName, 10f, "Title");
            Assert.True(AppRoot.I == root);
        }
    }
}
