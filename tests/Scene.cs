using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CLoader;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// What a scene sets up: the folders under a new temporary root, set before CLoaderPath first
    /// reads them, and one GameObject with the loader.
    /// </summary>
    static class Scene
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "parts-" + Guid.NewGuid().ToString("N"));
        public static readonly CLoaderManager Loader;

        static Scene()
        {
            Application.dataPath = Root + "/Assets";
            Application.persistentDataPath = Root + "/Persistent";
            Directory.CreateDirectory(Root);
            Loader = new GameObject("Loader").AddComponent<CLoaderManager>();
        }

        /// <summary>
        /// A bundle in the stand-in's form holding the given asset paths.
        /// </summary>
        public static void WriteBundle(string path, params string[] assets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "UnityFS\n" + string.Join("\n", assets));
        }

        /// <summary>
        /// Runs frames until done says so, at most 50.
        /// </summary>
        public static void Frames(Func<bool> done)
        {
            for (int i = 0; i < 50 && !done(); i++)
                StandIn.Frame();
            Xunit.Assert.True(done(), "not done after 50 frames");
        }

        /// <summary>
        /// A loopback port where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs the action with standard error captured and returns what it logged there.
        /// </summary>
        public static string Errors(Action action)
        {
            var errors = new StringWriter();
            TextWriter stderr = Console.Error;
            Console.SetError(errors);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(stderr);
            }
            return errors.ToString();
        }
    }
}
