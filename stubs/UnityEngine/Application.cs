// A stand-in for the Unity engine's Application; its paths and platform are settable here so
// that a test or the example can stand for a phone or a player.
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsEditor,
        WindowsPlayer,
        OSXPlayer,
        LinuxPlayer,
        IPhonePlayer,
        Android
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        private static string mStreamingAssetsPath;

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsEditor;
        public static bool isEditor => platform == RuntimePlatform.WindowsEditor;
        public static string dataPath { get; set; } = Directory.GetCurrentDirectory() + "/Assets";
        public static string persistentDataPath { get; set; } = Directory.GetCurrentDirectory() + "/Persistent";
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string streamingAssetsPath
        {
            get { return mStreamingAssetsPath ?? dataPath + "/StreamingAssets"; }
            set { mStreamingAssetsPath = value; }
        }
    }
}
