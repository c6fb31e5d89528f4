/*
 * Works out where AssetBundle files live on the running platform and turns those paths into
 * locations a loader can open. The static fields read Unity's data, persistent and streaming
 * folders once, when the class initialises, and build fixed bundle directories from them.
 * GetABPathPersis and GetABPathStreaming pick one of these directories from Application.isEditor
 * and Application.platform. Inside the editor both methods defer to GetABPathEditor, where
 * platformEditor chooses the folder. FormatPrefix then adds a file scheme where the platform needs
 * one and leaves http addresses alone.
 */
using UnityEngine;

namespace CLoader
{
    public class CLoaderPath
    {
        //assetbundle 扩展名
        public static string EXTENSION_ASSET = ".ab";

        #region 路径变量
        //StreamingAssets目录
        public static string PATH_DATA = Application.dataPath;                                          //android=/data/app/com.test.test/base.ab \\ pc=xxx/xxx/xxx.apk
        /// <summary>
        /// Like its neighbours, this is read once at class initialisation. The directories below
        /// are concatenated from these values at that moment and are writable statics, so
        /// reassigning one later does not update the others.
        /// </summary>
        public static string PATH_PERSISIONTENTDATA = Application.persistentDataPath;                  //android=/storage/emulated/0/Android/data/com.test.test/files \\ pc=xxx/xxx/xxx/(例：autobuild_bundle)
        public static string PATH_STREAMINGASSETS = Application.streamingAssetsPath;                    //android=/storage/emulated/0/Android/data/com.test.test/files \\ pc=xxx/xxx/xxx/StreamingAssets

        //editor
        public static string PATH_ASSETBUNDLE_EDITOR_ANDROID = PATH_DATA + "/AssetProject/Editor/AssetBundles/android/";              //*android平台下资源Bundles目录：用于编辑模式。like:Assets/AssetProject/AssetBundles/ 
        /// <summary>
        /// These are per-target build folders under the project's Assets folder. Only
        /// GetABPathEditor returns them, so they are used only in editor runs.
        /// </summary>
        public static string PATH_ASSETBUNDLE_EDITOR_IOS = PATH_DATA + "/AssetProject/Editor/AssetBundles/ios/";                      //*ios平台下资源Bundles目录
        public static string PATH_ASSETBUNDLE_EDITOR_STANDALONE = PATH_DATA + "/AssetProject/Editor/AssetBundles/windows/";            //*unity打包平台下资源Bundles目录

        //persistent(Application.persistentDataPath) 用于存储程序运行过程中的一些数据，程序无法生成
        public static string PATH_ASSETBUNDLE_PERSISIONTENTDATA = PATH_PERSISIONTENTDATA + "/assets/";                          //*persistent路径下资源Bundles目录

        //android
        public static string PATH_ASSETBUNDLE_STREAMINGASSETS_ANDROID_SYNC = PATH_DATA + "!assets/assets/";                    //运行包里面的streamingAssets目录：StreamingAssets(unity自动创建,在打包编译的时候会将StreamingAssets文件夹中的文件原封不动的复制到到apk/jar内的assets文件夹中) -> assets
        /// <summary>
        /// GetABPathStreaming uses this path when isSync is false. The synchronous variant appends
        /// to the package path in PATH_DATA instead of going through streamingAssetsPath.
        /// </summary>
        public static string PATH_ASSETBUNDLE_STREAMINGASSETS_ANDROID_ASYNC = PATH_STREAMINGASSETS + "/assets/";                //运行包里面的streamingAssets目录：StreamingAssets(unity自动创建,在打包编译的时候会将StreamingAssets文件夹中的文件原封不动的复制到到apk/jar内的assets文件夹中) -> assets

        //ios
        public static string PATH_ASSETBUNDLE_STREAMINGASSETS_IOS = PATH_STREAMINGASSETS + "/assets/";

        //standalone
        public static string PATH_ASSETBUNDLE_STREAMINGASSETS_STANDALONE = PATH_STREAMINGASSETS + "/assets/";

        //win/mac
        public static string PATH_ASSETBUNDLE_STANDALONE = PATH_DATA.Replace(PATH_DATA.Substring(PATH_DATA.LastIndexOf("/")), "") + "/assets/";             //运行平台下资源Bundles目录
        #endregion 路径变量

        //Editor模式下，用于在编辑器下模拟的平台
        private static RuntimePlatform mPlatformEditor = RuntimePlatform.WindowsEditor;
        /// <summary>
        /// Only GetABPathEditor reads this value. The default, WindowsEditor, matches neither
        /// Android nor IPhonePlayer, so it selects the windows folder, as OSXEditor would.
        /// </summary>
        public static RuntimePlatform platformEditor
        {
            get { return CLoaderPath.mPlatformEditor; }
            set { CLoaderPath.mPlatformEditor = value; }
        }

        /// <summary>
        /// Gets the AB path persis. pc/ios(windows/mac)/android(xiaomi/huawei)平台
        /// </summary>
        /// <returns>The AB path persis.</returns>
        public static string GetABPathPersis()
        {
            string strABPath = string.Empty;

            // In the editor the build folder is returned even for the persistent case, so
            // downloaded bundles and built-in bundles resolve to one directory there.
            if(Application.isEditor)
            {
                strABPath = GetABPathEditor();
            }
            else
            {
                if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    strABPath = PATH_ASSETBUNDLE_PERSISIONTENTDATA;
                }
                else
                {
                    // Every non-mobile player, including Windows, uses the folder beside the data
                    // folder. For a dataPath of C:/Game/Game_Data, the segment /Game_Data is
                    // removed and /assets/ is appended, giving C:/Game/assets/.
                    strABPath = PATH_ASSETBUNDLE_STANDALONE;
                }
            }

            return strABPath;
        }

        /// <summary>
        /// Gets the AB path streaming.  pc/(pc win/mac)/ios(windows/mac)/android(xiaomi/huawei)平台
        /// </summary>
        /// <returns>The AB path streaming.</returns>
        public static string GetABPathStreaming(bool isSync)
        {
            string strABPath = string.Empty;

            // isSync matters only for Android players. The editor and every other platform ignore
            // it.
            if(Application.isEditor)
            {
                //*editor 模式
                strABPath = GetABPathEditor();
            }
            else{
                //*Player 运行模式
                if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    if (Application.platform == RuntimePlatform.Android)
                    {
                        //android:*/data/app/com.test.test/base.ab
                        if(isSync)
                        {
                            // Synchronous loads read straight from the package path rather than
                            // through streamingAssetsPath.
                            strABPath = PATH_ASSETBUNDLE_STREAMINGASSETS_ANDROID_SYNC;
                        }
                        else
                        {
                            strABPath = PATH_ASSETBUNDLE_STREAMINGASSETS_ANDROID_ASYNC;
                        }
                    }

                    //ios
                    if (Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        strABPath = PATH_ASSETBUNDLE_STREAMINGASSETS_IOS;
                    }
                }
                //standalone
                else if (Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    strABPath = PATH_ASSETBUNDLE_STREAMINGASSETS_STANDALONE;
                }
                //pc
                else
                {
                    // macOS, Linux and any other player fall here and look beside the data folder,
                    // not in StreamingAssets. On these players this gives the same path that
                    // GetABPathPersis returns.
                    strABPath = PATH_ASSETBUNDLE_STANDALONE;
                }
            }

            return strABPath;
        }
        //editor
        public static string GetABPathEditor()
        {
            string strABPath = string.Empty;

            if(mPlatformEditor == RuntimePlatform.Android)
            {
                strABPath = PATH_ASSETBUNDLE_EDITOR_ANDROID;
            }
            else if(mPlatformEditor == RuntimePlatform.IPhonePlayer)
            {
                strABPath = PATH_ASSETBUNDLE_EDITOR_IOS;
            }
            else
            {
                strABPath = PATH_ASSETBUNDLE_EDITOR_STANDALONE;
            }

            return strABPath;
        }

        public static string FormatPrefix(string strPath)
        {
            if (true == IsUrl(strPath))
                return strPath;

            string strSourPath = strPath;

            if (Application.isEditor || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.IPhonePlayer)
            {
                strSourPath = string.Format("{0}{1}", "file:///", strPath);
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                if (strPath.StartsWith(PATH_ASSETBUNDLE_PERSISIONTENTDATA))
                {
                    strSourPath = string.Format("{0}{1}", "file://", strPath);
                }
            }
            else if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.LinuxPlayer)
            {
                strSourPath = string.Format("{0}{1}", "file://", strPath);
            }

            return strSourPath;
        }
        public static bool IsUrl(string strPath)
        {
            if (string.IsNullOrEmpty(strPath))
                return false;

            string strPathLow = strPath.ToLower();

            // Lower-casing makes the test case-insensitive, and the prefix covers both http and
            // https. A null or empty path counts as not a URL.
            return strPathLow.StartsWith("http");
        }
    }
}
