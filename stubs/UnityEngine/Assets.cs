// A stand-in for the Unity engine's assets, Resources and asset bundles; not the engine itself.
// A bundle here is UTF-8 text: the line "UnityFS", then one asset path a line.
using System;
using System.IO;
using System.Linq;
using System.Text;
using StbImageSharp;

namespace UnityEngine
{
    public class Texture : Object { }
    public class TextAsset : Object { }
    public class Font : Object { }
    public class AnimationClip : Object { }
    public class Shader : Object { }
    public class Material : Object { }
    public class AudioClip : Object { }
    public class ScriptableObject : Object { }

    public class Texture2D : Texture
    {
        private Texture2D()
        {
        }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class AsyncOperation
    {
        /// <summary>
        /// This stub always reports the operation as done, so a coroutine waiting on it moves on at
        /// the next frame; in Unity an operation can still be running.
        /// </summary>
        internal bool isDone { get; set; } = true;
    }

    public static class Resources
    {
        public static Object Load(string path)
        {
            string full = Path.Combine(Application.dataPath, "Resources", path);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir))
                return null;
            string file = Directory.GetFiles(dir, Path.GetFileName(full) + ".*").FirstOrDefault();
            if (file == null)
                return null;
            return Object.CreateAsset(TypeOf(Path.GetExtension(file).ToLower()), Path.GetFileNameWithoutExtension(file));
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation();
        }

        // The asset type that a file extension stands for.
        private static Type TypeOf(string extension)
        {
            switch (extension)
            {
                case ".prefab": return typeof(GameObject);
                case ".fbx": case ".anim": return typeof(AnimationClip);
                case ".ttf": case ".fontsettings": return typeof(Font);
                case ".png": case ".jpg": case ".tga": case ".exr": case ".bmp": case ".psd": case ".dds": case ".tif": return typeof(Texture2D);
                case ".shader": return typeof(Shader);
                case ".mat": return typeof(Material);
                case ".mp3": case ".wav": case ".ogg": return typeof(AudioClip);
                case ".spriteatlas": case ".spriteatlasv2": return typeof(U2D.SpriteAtlas);
                case ".txt": case ".json": case ".bytes": return typeof(TextAsset);
                case ".asset": return typeof(ScriptableObject);
                default: return typeof(Object);
            }
        }
    }

    public class AssetBundle : Object
    {
        private string[] assetPaths;

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] lines = Encoding.UTF8.GetString(binary).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
            if (lines.Length == 0 || lines[0] != "UnityFS")
                return null;
            return new AssetBundle { assetPaths = lines.Skip(1).Where(l => l.Length > 0).ToArray() };
        }

        public string[] GetAllAssetNames()
        {
            return assetPaths.Select(p => p.ToLower()).ToArray();
        }

        public Object LoadAsset(string name, Type type)
        {
            // The type is not matched here: the first path equal to name, or whose file name is,
            // becomes an object of the asked type, whereas Unity looks only among assets of that
            // type.
            string found = assetPaths.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : CreateAsset(type, Path.GetFileNameWithoutExtension(found));
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
        }
    }

    public static class Caching
    {
        /// <summary>
        /// Clears nothing and returns true, whereas Unity empties its bundle cache.
        /// </summary>
        public static bool ClearCache()
        {
            return true;
        }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object { }
}
