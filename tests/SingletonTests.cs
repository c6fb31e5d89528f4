using System;
using System.IO;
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
            var errors = new StringWriter();
            TextWriter stderr = Console.Error;
            Console.SetError(errors);
            try
            {
                var go = new GameObject("hud");
                Hud first = go.AddComponent<Hud>();
                Hud second = new GameObject("hud2").AddComponent<Hud>();

                Assert.True(Hud.Exists);
                Assert.Same(first, Hud.Instance);
                Assert.True(second == null);
                Assert.Contains("Cannot have two instances", errors.ToString());
                Assert.Same(go.transform, first.Reuse());

                UnityEngine.Object.Destroy(first);
                Assert.False(Hud.Exists);
                Assert.Null(Hud.Instance);
            }
            finally
            {
                Console.SetError(stderr);
            }
        }
    }
}
