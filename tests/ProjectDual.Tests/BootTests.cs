using ProjectDual.App;
using UnityEngine;
using Object = UnityEngine.Object;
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
            var firebase = Object.FindFirstObjectByType<ProjectDual.Backend.FirebaseManager>();
            Assert.True(firebase != null);
            w.RunUntil(() => firebase.IsInitialized, 5f, "Firebase initialized");
        }
    }
}
