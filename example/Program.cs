using System;
using System.IO;
using System.Threading;
using CAStar;
using CLoader;
using CNet;
using UnityEngine;
using XUBadWord;
using ZenriNor;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Does what the engine would for the five parts, and prints what they give back.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            // The scene's folders, set before CLoaderPath first reads them in Run.
            string root = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
            Application.dataPath = root + "/Assets";
            Application.persistentDataPath = root + "/Persistent";
            try
            {
                Run();
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        static void Run()
        {
            var scene = new GameObject("Main");
            CLoaderManager loader = scene.AddComponent<CLoaderManager>();
            CNetMonitor net = scene.AddComponent<CNetMonitor>();
            string bundles = CLoaderPath.GetABPathPersis();
            Directory.CreateDirectory(bundles);
            File.WriteAllText(bundles + "hero.ab", "UnityFS\nAssets/Characters/Hero.prefab\n");
            var server = new Stubs.GameServer(0);

            Console.WriteLine("ABLoadSync: " + loader.ABLoadSync<GameObject>("hero", false, false).name);
            // Empties the temp pool, where ABLoadSync keeps what it loaded.
            loader.CleanTempObjectPool();
            Object loaded = null;
            loader.ABLoadAsyn<GameObject>("hero", (name, asset, param) => loaded = asset, LoadType.Com, false, false);
            int frames = 0;
            // Callbacks come only while frames run, so this loop steps at most 100 of them.
            while (loaded == null && frames < 100)
            {
                StandIn.Frame();
                frames++;
            }
            Console.WriteLine("ABLoadAsyn: " + (loaded == null ? "nothing" : loaded.name) + " after " + frames + " frames");

            string echo = null;
            net.onReceivePack = (type, pack) =>
            {
                if (type == CONNECT_TYPE.MSG)
                    echo = "servant " + pack.servantname + ", " + new BinaryReader(new MemoryStream(pack.ToBytes())).ReadString();
            };
            net.onInit();
            net.AddSocketConnect("127.0.0.1", server.Port);
            var message = new CByteBuffer();
            message.WriteString("hello server");
            net.SendMessage(1001, message);
            // Up to 500 rounds of 10 ms, about five seconds, wait for the echo. Each round steps a
            // frame and lets the monitor handle what has arrived.
            for (int i = 0; echo == null && i < 500; i++)
            {
                StandIn.Frame();
                net.onUpdate();
                Thread.Sleep(10);
            }
            Console.WriteLine("Echo: " + (echo ?? "nothing"));
            net.Release();
            server.Stop();

            // A 5 by 5 map with a wall across x = 2 that leaves y = 4 open.
            var walkables = new int[5, 5];
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 5; y++)
                    walkables[x, y] = x == 2 && y < 4 ? 0 : 1;
            CAPathGrid.GetInstance().InitGrid(5, 5, walkables, new float[5, 5], new int[5, 5]);
            // Start and end lie at x 0.5 and x 4.5, on either side of the wall at x = 2.
            var path = CAPathFindPath.GetInstance().FindingPath(new Vector3(0.5f, 0f, 0.5f), new Vector3(4.5f, 0f, 0.5f));
            Console.WriteLine("Path: " + string.Join(" ", path));

            BadWord.AddWord("darn");
            Console.WriteLine("BadWord: " + BadWord.Replace("darn this door"));
            Localization.AddWord("door", "porte");
            Localization.AddWord("open the door", "ouvre la porte");
            Console.WriteLine("Localization: " + Localization.Translate("open the door, door"));
        }
    }
}
