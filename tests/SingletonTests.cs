/*
 * Checks Singleton<T> and SingletonMono<T>. Settings counts its Init calls to show one instance is
 * made on first use. Hud makes a second GameObject to show a duplicate component is destroyed with
 * an error logged to standard error.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SingletonTests
    {
        class Settings : Singleton<Settings>
        {
            public static int inits;

            protected override void Init()
            {
                inits++;
            }
        }

        class Hud : SingletonMono<Hud>
        {
            /// <summary>
            /// The test expects this to hand back the GameObject's existing Transform.
            /// </summary>
            public Transform Reuse() => AddComponent<Transform>();
        }

        [Fact]
        public void SingletonMakesOneInstanceOnFirstUse()
        {
            Assert.False(Settings.Exists);

            Settings first = Settings.Instance;

            Assert.Same(first, Settings.Instance);
            Assert.True(Settings.Exists);
            Assert.Equal(1, Settings.inits);
        }

        [Fact]
        public void SingletonMonoKeepsTheFirstAndDestroysADuplicate()
        {
            var go = new GameObject("hud");
            Hud first = go.AddComponent<Hud>();
            Hud second = null;
            string errors = Scene.Errors(() => second = new GameObject("hud2").AddComponent<Hud>());

            Assert.True(Hud.Exists);
            Assert.Same(first, Hud.Instance);
            // Uses == rather than Assert.Null, so UnityEngine.Object equality decides whether the
            // destroyed duplicate counts as null.
            Assert.True(second == null);
            Assert.Contains("Cannot have two instances", errors);
            Assert.Same(go.transform, first.Reuse());

            // Destroying the kept instance must clear both Exists and Instance.
            UnityEngine.Object.Destroy(first);
            Assert.False(Hud.Exists);
            Assert.Null(Hud.Instance);
        }
    }
}
