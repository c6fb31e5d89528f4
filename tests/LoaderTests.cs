using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using CLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class LoaderTests : IDisposable
    {
        readonly CLoaderManager loader = Scene.Loader;
        readonly CPoolManager pool = CPoolManager.GetInstance();
        readonly List<string> calls = new List<string>();
        readonly List<Object> assets = new List<Object>();
        // A property, so that the constructor does not touch CLoaderPath before Scene sets the paths.
        string editor => CLoaderPath.PATH_ASSETBUNDLE_EDITOR_STANDALONE;

        /// <summary>
        /// Records name:assetName:param. A null asset writes null and a null param writes nothing,
        /// so a missed load with no param reads ghost:null:.
        /// </summary>
        void Call(string name, Object asset, object param)
        {
            calls.Add(name + ":" + (asset == null ? "null" : asset.name) + ":" + param);
            assets.Add(asset);
        }

        public void Dispose()
        {
            Application.platform = RuntimePlatform.WindowsEditor;
            loader.cryptoKeyIOS = "";
            loader.IsRemoteAsset = null;
            loader.GetAssetUrl = null;
            loader.PermitLoad(true);
            loader.CleanTempObjectPool();
            pool.CleanDontDestroyObj(null);
        }

        [Fact]
        public void ResourcesLoadGivesAnAssetOfTheTypeOfItsFile()
        {
            string dir = Application.dataPath + "/Resources/ui/";
            Directory.CreateDirectory(dir);
            foreach (string file in new[] { "logo.png", "notes.txt", "hero.prefab", "title.ttf" })
                File.WriteAllText(dir + file, "");

            Assert.IsType<Texture2D>(loader.ResourcesLoadTexture("ui/logo"));
            Assert.Equal("notes", loader.ResourcesLoadText("ui/notes").name);
            Assert.IsType<Font>(loader.ResourcesLoadFont("ui/title"));
            // The clone name shows that ResourcesLoadGameObject instantiates the prefab rather
            // than returning it.
            Assert.Equal("hero(Clone)", loader.ResourcesLoadGameObject("ui/hero").name);
            // A missing path gives null, and the text that Scene.Errors returns for the call must
            // contain the path.
            Assert.Contains("ui/missing", Scene.Errors(() => Assert.Null(loader.ResourcesLoad("ui/missing"))));
        }

        [Fact]
        public void IOLoadReadsFilesAndImages()
        {
            string png = Scene.Root + "/red.png";
            // A PNG image; the asserts below expect its decoded size to be 3 by 2.
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg=="));
            File.WriteAllText(Scene.Root + "/note.txt", "héllo");

            // Six bytes for five characters: File.WriteAllText writes UTF-8 without a byte-order
            // mark, and é takes two bytes.
            Assert.Equal(6, loader.IOLoad(Scene.Root + "/note.txt").Length);
            Assert.Equal("héllo", loader.IOLoadText(Scene.Root + "/note.txt"));
            // The 64 by 64 size asked for gives way to the size of the decoded image.
            Texture2D texture = loader.IOLoadTexture2D(png, 64, 64);
            Assert.Equal(3, texture.width);
            Assert.Equal(2, texture.height);
            Assert.Null(loader.IOLoadTexture2D(Scene.Root + "/note.txt", 1, 1));
            Assert.Null(loader.IOLoad(Scene.Root + "/none.txt"));
        }

        [Fact]
        public void ABLoadSyncFindsTheAssetByTypeAndKeepsItInAPool()
        {
            // The bundle holds a prefab and an image of the same name, so the type argument
            // decides what kind of object comes back.
            Scene.WriteBundle(editor + "panel.ab", "Assets/UI/Panel.prefab", "Assets/UI/Panel.png");

            GameObject panel = loader.ABLoadSync<GameObject>("panel", false, false);
            Assert.Equal("Panel", panel.name);
            // With both flags false, the loaded asset stays in the Temp pool under the bundle
            // name.
            Assert.Same(panel, pool.FindObject("panel", out CPoolManager.PoolType found));
            Assert.Equal(CPoolManager.PoolType.Temp, found);

            // Once the file is gone, only the pool can give the same object back. A true first
            // flag gives a separate object that keeps the name Panel.
            File.Delete(editor + "panel.ab");
            Assert.Same(panel, loader.ABLoadSync<GameObject>("panel", false, false));
            GameObject copy = loader.ABLoadSync<GameObject>("panel", true, false);
            Assert.NotSame(panel, copy);
            Assert.Equal("Panel", copy.name);

            // After the temp pool is emptied and the file is written again, a true second flag
            // puts the new asset in the DontDestory pool instead.
            loader.CleanTempObjectPool();
            Scene.WriteBundle(editor + "panel.ab", "Assets/UI/Panel.prefab", "Assets/UI/Panel.png");
            Assert.IsType<Texture2D>(loader.ABLoadSync<Texture2D>("panel", false, true));
            pool.FindObject("panel", out found);
            Assert.Equal(CPoolManager.PoolType.DontDestory, found);

            Scene.WriteBundle(editor + "icon.png.ab", "Assets/Icon/icon.prefab", "Assets/Art/icon.png");
            Assert.IsType<Texture2D>(loader.ABLoadSync<Texture2D>("icon.png", false, false));
        }

        [Fact]
        public void ABLoadSyncOnAndroidFallsBackToTheStreamingFolderAndLogsAMissingBundle()
        {
            // No persistent copy of door.ab exists, so the Android load has to come from the
            // streaming folder's sync path.
            Application.platform = RuntimePlatform.Android;
            Scene.WriteBundle(CLoaderPath.PATH_ASSETBUNDLE_STREAMINGASSETS_ANDROID_SYNC + "door.ab", "Assets/Door.prefab");

            Assert.Equal("Door", loader.ABLoadSync<GameObject>("door", false, false).name);
            // A bundle found nowhere gives null, and the error text names lamp.ab.
            Assert.Contains("lamp.ab", Scene.Errors(() => Assert.Null(loader.ABLoadSync<GameObject>("lamp", false, false))));
        }

        [Fact]
        public void ABLoadAsynCallsBackAfterFramesWithOneLoadForOnePath()
        {
            Scene.WriteBundle(editor + "hero.ab", "Assets/Hero.prefab");

            // Two requests for one path and one for a missing bundle; none of them calls back
            // before a frame runs.
            loader.ABLoadAsyn<GameObject>("hero", Call, LoadType.Com, false, false, "p1");
            loader.ABLoadAsyn<GameObject>("hero", Call, LoadType.Com, false, false, "p2");
            loader.ABLoadAsyn<GameObject>("ghost", Call, LoadType.Com, false, false);
            Assert.Empty(calls);
            Scene.Frames(() => calls.Count == 3);

            Assert.Equal(new[] { "hero:Hero:p1", "hero:Hero:p2", "ghost:null:" }, calls);
            // Both hero callbacks get the very same object, so one load served both, each with its
            // own param.
            Assert.Same(assets[0], assets[1]);

            // An asset that its bundle lacks comes back null, the second time too.
            Scene.WriteBundle(editor + "crate.ab", "Assets/Box.prefab");
            // calls already holds three entries, so the loop waits for 4 and then 5. calls[4] is
            // the second crate result, which shows the miss stays a miss on the second try.
            for (int i = 4; i <= 5; i++)
            {
                loader.ABLoadAsyn<GameObject>("crate", Call, LoadType.Com, false, false);
                Scene.Frames(() => calls.Count == i);
            }
            Assert.Equal("crate:null:", calls[4]);
        }

        [Fact]
        public void ABLoadAsynWaitsForPermitPutsUIFirstAndRunsFiveAtOnce()
        {
            string[] names = { "a1", "a2", "a3", "a4", "a5", "a6", "menu" };
            foreach (string name in names)
                Scene.WriteBundle(editor + name + ".ab", "Assets/" + name + ".prefab");

            // Loading is held back, so two frames give no callback even though seven loads are
            // queued.
            loader.PermitLoad(false);
            foreach (string name in names)
                loader.ABLoadAsyn<GameObject>(name, Call, name == "menu" ? LoadType.UI : LoadType.Com, false, false);
            StandIn.Frame();
            StandIn.Frame();
            Assert.Empty(calls);

            // Two frames after the permit give exactly five results. The UI load comes first
            // although it was queued last, and a5 and a6 come later.
            loader.PermitLoad(true);
            StandIn.Frame();
            StandIn.Frame();
            Assert.Equal(new[] { "menu:menu:", "a1:a1:", "a2:a2:", "a3:a3:", "a4:a4:" }, calls);
            Scene.Frames(() => calls.Count == 7);
        }

        [Fact]
        public void ABLoadAsynFetchesARemoteBundleAndSavesIt()
        {
            int port = Scene.FreePort();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            new Thread(() =>
            {
                HttpListenerContext context = server.GetContext();
                byte[] bundle = Encoding.UTF8.GetBytes("UnityFS\nAssets/Tree.prefab");
                context.Response.OutputStream.Write(bundle, 0, bundle.Length);
                context.Response.Close();
            }) { IsBackground = true }.Start();
            try
            {
                Application.platform = RuntimePlatform.Android;
                // The persistent bundle folder is made first; the download is expected to land
                // there.
                Directory.CreateDirectory(CLoaderPath.PATH_ASSETBUNDLE_PERSISIONTENTDATA);
                // Only tree.ab counts as remote, and GetAssetUrl points its name at the server
                // above.
                loader.IsRemoteAsset = file => file == "tree.ab";
                loader.GetAssetUrl = file => "http://127.0.0.1:" + port + "/" + file;

                loader.ABLoadAsyn<GameObject>("tree", Call, LoadType.Com, false, false);
                Scene.Frames(() => calls.Count == 1);
                Assert.Equal("tree:Tree:", calls[0]);

                // The saved file is awaited on its own, after the callback has already come.
                Scene.Frames(() => File.Exists(CLoaderPath.PATH_ASSETBUNDLE_PERSISIONTENTDATA + "tree.ab"));
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void EncryptedBundlesLoadOnIOSUnderBlurredNames()
        {
            Application.platform = RuntimePlatform.IPhonePlayer;
            loader.cryptoKeyIOS = "ios-key";
            // On iOS both the file name and its bytes are blurred with cryptoKeyIOS, and the name
            // keeps a plain .ab suffix.
            string path = CLoaderPath.PATH_ASSETBUNDLE_STREAMINGASSETS_IOS + CLoadBlur.EnblurFileName("chest", "ios-key") + ".ab";
            Directory.CreateDirectory(CLoaderPath.PATH_ASSETBUNDLE_STREAMINGASSETS_IOS);
            File.WriteAllBytes(path, CLoadBlur.EnblurFile(Encoding.UTF8.GetBytes("UnityFS\nAssets/Chest.prefab"), "ios-key"));

            Assert.Equal("Chest", loader.ABLoadSync<GameObject>("chest", false, false).name);

            // Empties the temp pool where the sync load left Chest before the async load runs.
            loader.CleanTempObjectPool();
            loader.ABLoadAsyn<GameObject>("chest", Call, LoadType.Com, false, false);
            Scene.Frames(() => calls.Count == 1);
            Assert.Equal("chest:Chest:", calls[0]);
        }

        [Fact]
        public void CleanUpDropsQueuedLoadsAndEmptiesPools()
        {
            Scene.WriteBundle(editor + "ui_bar.ab", "Assets/ui_bar.prefab");
            Scene.WriteBundle(editor + "rock.ab", "Assets/rock.prefab");
            loader.PermitLoad(false);
            loader.ABLoadAsyn<GameObject>("rock", Call, LoadType.Com, false, false);
            loader.ABLoadAsyn<GameObject>("ui_bar", Call, LoadType.Com, false, false);

            // With loading held back, CleanLoaderList drops the queued rock load and keeps ui_bar,
            // which starts with the given ui_. The extra frame shows that rock never arrives.
            loader.CleanLoaderList(new[] { "ui_" });
            loader.PermitLoad(true);
            Scene.Frames(() => calls.Count == 1);
            StandIn.Frame();
            Assert.Equal(new[] { "ui_bar:ui_bar:" }, calls);

            var go = new GameObject("bullet");
            pool.CacheGameObject("bullet", go);
            loader.CleanGameObjectPool();
            // The cached GameObject is destroyed, so it compares equal to null, and the pool has
            // nothing left under its key.
            Assert.True(go == null);
            Assert.Null(pool.GetGameObject("bullet"));

            pool.CacheTempObj("shot", new Texture2D(1, 1));
            loader.CleanTempObjectPool();
            Assert.Null(pool.FindObject("shot"));
            loader.GCAll();
        }

        [Fact]
        public void PoolManagerHandsOutCachedObjectsOldestFirst()
        {
            var first = new GameObject("enemy");
            var second = new GameObject("enemy");
            pool.CacheGameObject("enemy", first);
            // With false, the cached object is moved to z = 1000000.
            pool.CacheGameObject("enemy", second, false);
            Assert.Equal(1000000f, second.transform.localPosition.z);

            // The oldest entry comes out first and is reparented under a container whose name
            // starts with UsingGoContainer.
            Assert.Same(first, pool.GetGameObject("enemy"));
            Assert.StartsWith("UsingGoContainer", first.transform.parent.name);
            // Once second is destroyed, the next call gives something equal to null under Unity's
            // rule, and the call after that gives a real null reference.
            Object.Destroy(second);
            Assert.True(pool.GetGameObject("enemy") == null);
            Assert.Null(pool.GetGameObject("enemy"));

            var kept = new Texture2D(1, 1);
            var boss = new GameObject("boss");
            pool.CacheDontDestroyObj("kept", kept);
            pool.CacheDontDestroyObj("boss", boss);
            // Temp is searched before DontDestroy: under the key boss, the texture from Temp comes
            // back, not the boss GameObject.
            pool.CacheTempObj("boss", kept);
            Assert.Same(kept, pool.FindObject("boss", out CPoolManager.PoolType found));
            Assert.Equal(CPoolManager.PoolType.Temp, found);

            // Only GameObjects and components leave the DontDestroy pool by key.
            pool.CleanDontDestroyObj("kept");
            pool.CleanDontDestroyObj("boss");
            // The texture survives its clean, while boss is destroyed and leaves the pool.
            Assert.Same(kept, pool.GetDontDestroyObj("kept"));
            Assert.True(boss == null);
            Assert.Null(pool.GetDontDestroyObj("boss"));
        }

        [Fact]
        public void LoaderPathNamesTheFoldersOfEachPlatform()
        {
            string data = Scene.Root + "/Assets";
            Assert.Equal(data + "/AssetProject/Editor/AssetBundles/windows/", CLoaderPath.GetABPathPersis());
            CLoaderPath.platformEditor = RuntimePlatform.Android;
            Assert.Equal(data + "/AssetProject/Editor/AssetBundles/android/", CLoaderPath.GetABPathStreaming(true));
            // platformEditor is put back here because Dispose does not reset it.
            CLoaderPath.platformEditor = RuntimePlatform.WindowsEditor;
            Assert.Equal("file:///" + data + "/x.ab", CLoaderPath.FormatPrefix(data + "/x.ab"));

            Application.platform = RuntimePlatform.Android;
            Assert.Equal(Scene.Root + "/Persistent/assets/", CLoaderPath.GetABPathPersis());
            Assert.Equal(data + "!assets/assets/", CLoaderPath.GetABPathStreaming(true));
            Assert.Equal(data + "/StreamingAssets/assets/", CLoaderPath.GetABPathStreaming(false));
            Assert.Equal("file://" + Scene.Root + "/Persistent/assets/x.ab", CLoaderPath.FormatPrefix(Scene.Root + "/Persistent/assets/x.ab"));
            Assert.Equal(data + "/x.ab", CLoaderPath.FormatPrefix(data + "/x.ab"));

            Application.platform = RuntimePlatform.IPhonePlayer;
            Assert.Equal(data + "/StreamingAssets/assets/", CLoaderPath.GetABPathStreaming(true));

            Application.platform = RuntimePlatform.WindowsPlayer;
            // A Windows player keeps persistent bundles beside the data folder, in Root/assets.
            Assert.Equal(Scene.Root + "/assets/", CLoaderPath.GetABPathPersis());
            Assert.Equal(data + "/StreamingAssets/assets/", CLoaderPath.GetABPathStreaming(true));

            Application.platform = RuntimePlatform.OSXPlayer;
            Assert.Equal("file://" + data + "/x.ab", CLoaderPath.FormatPrefix(data + "/x.ab"));

            // IsUrl ignores case and rejects the empty string, and a URL passes through
            // FormatPrefix unchanged.
            Assert.True(CLoaderPath.IsUrl("HTTPS://host/x.ab"));
            Assert.False(CLoaderPath.IsUrl(""));
            Assert.Equal("http://host/x.ab", CLoaderPath.FormatPrefix("http://host/x.ab"));
        }

        [Fact]
        public void BlursGiveTheirInputBack()
        {
            byte[] file = Encoding.UTF8.GetBytes("UnityFS\nAssets/A.prefab");
            string name = CLoadBlur.EnblurFileName("ui/panel", "key");

            // A blurred name has no slash, so a nested asset name can serve as one file name.
            Assert.DoesNotContain("/", name);
            Assert.Equal("ui/panel", CLoadBlur.DeblurFileName(name, "key"));
            Assert.NotEqual(file, CLoadBlur.EnblurFile(file, "key"));
            Assert.Equal(file, CLoadBlur.DeblurFile(CLoadBlur.EnblurFile(file, "key"), "key"));
            Assert.Equal(file, RC4Blur.Deblur(RC4Blur.Enblur(file, "k2"), "k2"));
            Assert.Equal(file, CLoadBlur.FromBase64String(CLoadBlur.ToBase64String(file)));
            // Hex of the characters' codes: A is 0x41 and B is 0x42. The reverse skips the given
            // separator, a trailing one too.
            Assert.Equal("4142", CLoadBlur.ConvertStringToHex("AB"));
            Assert.Equal("AB", CLoadBlur.ConvertHexToString("41-42-", "-"));
            Assert.Equal("text", StringBlur.Deblur(StringBlur.Enblur("text")));
            Assert.Equal("text", StringBlur.Deblur(StringBlur.Enblur("text", "k3"), "k3", Encoding.UTF8));
        }
    }
}
