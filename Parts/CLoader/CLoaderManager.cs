/*
 * Loads Unity objects from Resources, from local files and from asset bundles, in synchronous and
 * asynchronous forms, and caches loaded assets through CPoolManager. An asynchronous request
 * becomes a LoaderInfo record. ABLoadAsyn works out the bundle path, then either adds the caller
 * to a record already queued or running for that path, or takes a record from the free list and
 * queues it. Update starts up to m_maxLoading coroutines, and each fetches its bundle with
 * UnityWebRequest, loads the asset, runs the callbacks and recycles the record. Bundles fetched
 * from a URL wait in waitSaveFiles and are written to the persistent folder on every second frame.
 * The component disables itself when nothing is queued or waiting to be saved, and ABLoadAsyn
 * enables it again when PermitLoad allows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace CLoader
{
    /// <summary>
    /// Single-instance component reached through GetInstance; it runs Update only while it is
    /// enabled, and it is enabled only while there is work.
    /// </summary>
    public class CLoaderManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake, so a second instance replaces the first after the error is
        /// logged.
        /// </summary>
        static CLoaderManager m_instance;

        public static CLoaderManager GetInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// 空闲加载器
        /// </summary>
        List<LoaderInfo> m_listFreeLoaderInfo = new List<LoaderInfo>();

        /// <summary>
        /// 忙碌加载器
        /// </summary>
        List<LoaderInfo> m_listBusyLoaderInfo = new List<LoaderInfo>();

        /// <summary>
        /// 异步加载器
        /// </summary>
        Dictionary<string, LoaderInfo> m_listAsyncLoaderInfo = new Dictionary<string, LoaderInfo>();

        /// <summary>
        /// When false, CheckEnable keeps the component disabled even with work queued, so queued
        /// loads wait; ABLoadAsyn still accepts and queues requests.
        /// </summary>
        bool m_isPermit = true;

        /// <summary>
        /// Number of coroutines started and not yet finished; Update raises it and
        /// LoadAssetBundleAsyn lowers it when a load ends.
        /// </summary>
        int m_curLoading;

        /// <summary>
        /// Serves both as the cap on concurrent coroutines and as the number of queue heads Update
        /// examines per frame.
        /// </summary>
        int m_maxLoading = 5;

        /// <summary>
        /// Counts consecutive deferrals of queue heads whose name is already loading; it is reset
        /// whenever a load starts normally.
        /// </summary>
        int deferredNum;

        /// <summary>
        /// Holds asset names, not paths, of running loads. A forced start can add a name a second
        /// time, and Remove takes out only one occurrence. RecycleLoaderInfo refuses a record while
        /// its name is listed.
        /// </summary>
        List<string> m_loadingAssets = new List<string>();

        public bool isDebugMode = true;

        /// <summary>
        /// Consulted with the bundle file name only when the persistent copy is missing on Android,
        /// iOS or the Windows player; true together with a non-null GetAssetUrl makes the async
        /// load use the returned address.
        /// </summary>
        public Func<string, bool> IsRemoteAsset;

        public Func<string, string> GetAssetUrl;

        /// <summary>
        /// When non-empty on iPhone, streaming-asset file names come from CLoadBlur.EnblurFileName,
        /// and bytes under the iOS streaming path go through CLoadBlur.DeblurFile before the bundle
        /// is built.
        /// </summary>
        public string cryptoKeyIOS = "";

        /// <summary>
        /// Bundles opened by ABLoadSync, keyed by the resolved full path and kept only while a call
        /// is using them.
        /// </summary>
        Dictionary<string, AssetBundle> syncBundles = new Dictionary<string, AssetBundle>();
        /// <summary>
        /// Per-path count of ABLoadSync calls using the bundle; it always has an entry exactly when
        /// syncBundles does.
        /// </summary>
        Dictionary<string, int> syncBundleRefs = new Dictionary<string, int>();

        /// <summary>
        /// Downloaded bundle bytes keyed by asset name until Update writes them;
        /// LoadAssetBundleAsyn also builds later URL loads of the same name straight from these
        /// bytes.
        /// </summary>
        Dictionary<string, byte[]> waitSaveFiles = new Dictionary<string, byte[]>();

        void Awake()
        {
            if (m_instance != null)
            {
                Debug.LogError("CLoaderManager is exist, But you still want to add a copy");
            }

            // Starting disabled means Update does not run until a queued request calls
            // CheckEnable(true).
            m_instance = this;
            m_instance.enabled = false;
        }

        void DebugLog(string msg, LogType logType)
        {
            // With isDebugMode off, everything is suppressed, errors included; log types other
            // than these three are dropped even in debug mode.
            if (!isDebugMode)
                return;

            switch (logType)
            {
                case LogType.Error:
                    Debug.LogError(msg);
                    break;
                case LogType.Warning:
                    Debug.LogWarning(msg);
                    break;
                case LogType.Log:
                    Debug.Log(msg);
                    break;
            }
        }

        /// <summary>
        /// 加载资源权限
        /// </summary>
        /// <param name="isEnable"></param>
        public void PermitLoad(bool isEnable = true)
        {
            // isEnable acts as both the permission and the wanted state, so PermitLoad(true)
            // enables the component even with nothing queued; the first Update then disables it
            // again if both queues are empty.
            m_isPermit = isEnable;
            CheckEnable(isEnable);
        }

        /// <summary>
        /// 1.检查加载器状态
        /// 2.检查许可状态
        /// </summary>
        void CheckEnable(bool isEnable)
        {
            // Permission overrides the request: with m_isPermit false, the component is forced off
            // even when isEnable is true.
            if (m_isPermit)
            {
                if (enabled != isEnable)
                {
                    enabled = isEnable;
                }
            }
            else
            {
                enabled = false;
            }
        }

        #region Resource

        public Object ResourcesLoad(string pathName)
        {
            // A missing asset is logged (debug mode only) and returned as null; the typed wrappers
            // below pass that null on.
            Object obj = Resources.Load(pathName);
            if (obj == null)
            {
                DebugLog(string.Format("ResourcesLoad(); Asset at path: {0} is null",pathName),LogType.Error);
            }
            return obj;
        }

        public Texture ResourcesLoadTexture(string pathName)
        {
            Object obj = ResourcesLoad(pathName);
            if(obj != null)
            {
                // The as cast also yields null, without a log, when the loaded object is some
                // other type.
                return obj as Texture;
            }
            return null;
        }

        public TextAsset ResourcesLoadText(string pathName)
        {
            Object obj = ResourcesLoad(pathName);
            if(obj != null)
            {
                return obj as TextAsset;
            }
            return null;
        }

        public GameObject ResourcesLoadGameObject(string pathName)
        {
            Object obj = ResourcesLoad(pathName);
            if(obj != null)
            {
                // Unlike the other wrappers, this returns a new instance rather than the asset;
                // the cast throws if the loaded object is not a GameObject.
                return (GameObject)GameObject.Instantiate(obj);
            }
            return null;
        }

        public Font ResourcesLoadFont(string pathName)
        {
            Object obj = ResourcesLoad(pathName);
            if (obj != null)
            {
                return obj as Font;
            }
            return null;
        }
        #endregion

        #region Local

        public byte[] IOLoad(string pathName)
        {
            FileInfo file = new FileInfo(pathName);
            // A missing file gives null rather than an exception; read errors on an existing file
            // still propagate.
            if(file.Exists)
            {
                return File.ReadAllBytes(file.FullName);
            }
            return null;
        }

        public string IOLoadText(string pathName,string encoding = "UTF-8")
        {
            byte[] bytes = IOLoad(pathName);
            if(bytes != null)
            {
                // Encoding.GetEncoding throws for an unknown encoding name.
                return Encoding.GetEncoding(encoding).GetString(bytes);
            }
            return null;
        }

        public Texture2D IOLoadTexture2D(string pathName,int width,int height)
        {
            byte[] bytes = IOLoad(pathName);
            if(bytes != null)
            {
                // The size is only a starting value: LoadImage replaces it with the image's own
                // size, and undecodable data makes the method return null.
                Texture2D texture = new Texture2D(width, height);
                if (texture.LoadImage(bytes))
                    return texture;
                return null;
            }
            return null;
        }
        #endregion

        #region AssetBundle
        /// <summary>
        /// 同步加载AssetBundle
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assetName"></param>
        /// <param name="isClone"></param>
        /// <param name="isCache"></param>
        /// <returns></returns>
        public T ABLoadSync<T>(string assetName,bool isClone,bool isCache) where T : UnityEngine.Object
        {
            // Pools are checked first. A pooled GameObject is returned as is, and isClone does not
            // apply to it; any other cached object is cloned when isClone is set.
            GameObject prefabTemp = CPoolManager.GetInstance().GetGameObject(assetName);
            if (prefabTemp != null)
            {
                return prefabTemp as T;
            }
            Object target = CPoolManager.GetInstance().FindObject(assetName);
            if (target != null)
            {
                return GetObject(target, isClone) as T;
            }
            // The persistent-data copy wins. When it is missing on Android, iOS or the Windows
            // player, the streaming-assets path is used, with the iOS name from EnblurFileName
            // when a key is set. Elsewhere, the missing path goes to the load and ends in the
            // null-bundle error.
            string fileName = string.Format("{0}{1}", assetName, CLoaderPath.EXTENSION_ASSET);
            string path = string.Format("{0}{1}", CLoaderPath.GetABPathPersis(), fileName);

            if (!File.Exists(path))
            {
                if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    if (Application.platform == RuntimePlatform.IPhonePlayer && !string.IsNullOrEmpty(cryptoKeyIOS))
                    {
                        fileName = string.Format("{0}{1}", CLoadBlur.EnblurFileName(assetName, cryptoKeyIOS), CLoaderPath.EXTENSION_ASSET);
                    }
                    path = string.Format("{0}{1}", CLoaderPath.GetABPathStreaming(true), fileName);
                }
            }

            try
            {
                AssetBundle bundle;
                // TryGetValue leaves bundle null on a miss, so a bundle already open for this path
                // is reused and a new one is opened only on first use.
                syncBundles.TryGetValue(path, out bundle);
                if (bundle == null)
                {
                    // On iOS with a key, files under the iOS streaming path are read whole and
                    // pass through DeblurFile before LoadFromMemory; every other file opens
                    // directly from disk.
                    if (Application.platform == RuntimePlatform.IPhonePlayer && !string.IsNullOrEmpty(cryptoKeyIOS) && path.Contains(CLoaderPath.PATH_ASSETBUNDLE_STREAMINGASSETS_IOS))
                    {
                        byte[] bytes = File.ReadAllBytes(path);
                        if (bytes != null)
                        {
                            bytes = CLoadBlur.DeblurFile(bytes, cryptoKeyIOS);
                            bundle = AssetBundle.LoadFromMemory(bytes);
                        }
                    }
                    else
                    {
                        bundle = AssetBundle.LoadFromFile(path);
                    }
                    if (bundle != null)
                    {
                        // The count starts at zero and is raised just below, so a newly opened
                        // bundle is counted once for this call.
                        syncBundles.Add(path, bundle);
                        syncBundleRefs.Add(path, 0);
                    }
                } 
                if (bundle != null)
                {
                    // With no other call holding this path, the count returns to zero at
                    // ReleaseSyncBundle below, so the bundle is unloaded before the method returns
                    // while the loaded asset stays alive.
                    syncBundleRefs[path] += 1;
                    
                    //类型推导
                    string addressableName = assetName.ToLower();
                    // Only bare names (no directory part) are resolved. Without an extension the
                    // match is by type, for example "Hero" with GameObject gives "hero" and then
                    // the first entry ending in hero.prefab. With an extension the first entry
                    // whose file name is equal is used. Otherwise the lowered name goes to
                    // LoadAsset unchanged.
                    if (Path.GetFileName(addressableName) == addressableName)
                    {
                        //没有扩展名
                        if (string.IsNullOrEmpty(Path.GetExtension(addressableName)))
                        {
                            //类型推导
                            addressableName = GetAddressableName(bundle.GetAllAssetNames(), addressableName, typeof(T));
                        }
                        else
                        {
                            //名称搜索
                            //模糊匹配，名字只加载一次
                            string[] filePaths = bundle.GetAllAssetNames();
                            foreach (string filePath in filePaths)
                            {
                                if (Path.GetFileName(filePath) == addressableName)
                                {
                                    addressableName = filePath;
                                    break;
                                }
                            }
                        }
                    }

                    // The asset is cached under the caller's original name rather than the
                    // resolved entry path, so later pool lookups with that same name find it.
                    var asset = bundle.LoadAsset(addressableName, typeof(T));
                    // isCache picks the DontDestroy cache; otherwise the asset goes to the temp
                    // cache, which CleanTempObjectPool clears.
                    if (isCache)
                    {
                        CPoolManager.GetInstance().CacheDontDestroyObj(assetName, asset);
                    }
                    else
                    {
                        CPoolManager.GetInstance().CacheTempObj(assetName, asset);
                    }
                    // The pool keeps the original; the caller gets a clone only when isClone is
                    // set.
                    target = GetObject(asset, isClone);

                    ReleaseSyncBundle(path);

                }
                else
                {
                    DebugLog("LoadSync(); AssetBundle at path: " + path + "is null", LogType.Error);
                }
            }
            catch
            {
                // On any exception the error is logged, the call's count is given back and the
                // method returns null.
                DebugLog("LoadSync(); AssetBundle at path: " + path + "is can not be load", LogType.Error);
                // A failure before the bundle was registered, for example while reading the file,
                // leaves no count entry, so there is nothing to give back.
                if (syncBundleRefs.ContainsKey(path))
                {
                    ReleaseSyncBundle(path);
                }
            }
            return target as T;
        }

        /// <summary>
        /// Gives back one call's count on a sync bundle and unloads the bundle when none is left.
        /// </summary>
        void ReleaseSyncBundle(string path)
        {
            // Unload(false) keeps assets already loaded from the bundle; both dictionaries drop
            // the path so the next call reopens the file.
            if (--syncBundleRefs[path] == 0)
            {
                syncBundles[path].Unload(false);
                syncBundles.Remove(path);
                syncBundleRefs.Remove(path);
            }
        }

        /// <summary>
        /// 异步加载AssetBundle
        /// </summary>
        /// <param name="assetName"></param>
        /// <param name="isClone"></param>
        public void ABLoadAsyn<T>(string assetName,Action<string, Object, object> eCall,LoadType loadType, bool isClone,bool isCache, object param = null) where T : Object
        {
            //寻找GameObjectCachePool
            GameObject temp = CPoolManager.GetInstance().GetGameObject(assetName);
            // A pooled GameObject is delivered before this method returns, with no queuing, and
            // isClone does not apply to it.
            if (temp != null)
            {
                eCall(assetName, temp, param);
                return;
            }
            //寻找TempAssetCachePool
            Object target = CPoolManager.GetInstance().FindObject(assetName, out CPoolManager.PoolType founded);
            // Other cached objects are also delivered immediately, cloned only when isClone is
            // set.
            if (target != null)
            {
                if (!isClone)
                {
                    eCall(assetName, target, param);
                }
                else
                {
                    eCall(assetName, GetObject(target, isClone), param);
                }
                
                return;
            }
            //加载AssetBundle
            //寻找AssetBundle
            string fileName = string.Format("{0}{1}", assetName, CLoaderPath.EXTENSION_ASSET);
            // Same resolution as ABLoadSync, plus a remote option: when the persistent copy is
            // missing, IsRemoteAsset can switch to GetAssetUrl's address. The final string, after
            // FormatPrefix, is the key for deduplication.
            string strPath = string.Format("{0}{1}", CLoaderPath.GetABPathPersis(), fileName);

            if (!File.Exists(strPath))
            {
                if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    // Comparing with true treats an unset IsRemoteAsset delegate as false.
                    if (IsRemoteAsset?.Invoke(fileName) == true && GetAssetUrl != null)
                    {
                        strPath = GetAssetUrl(fileName);
                    }
                    else
                    {
                        if (Application.platform == RuntimePlatform.IPhonePlayer && !string.IsNullOrEmpty(cryptoKeyIOS))
                        {
                            fileName = string.Format("{0}{1}", CLoadBlur.EnblurFileName(assetName, cryptoKeyIOS), CLoaderPath.EXTENSION_ASSET);
                        }
                        strPath = string.Format("{0}{1}", CLoaderPath.GetABPathStreaming(false), fileName);
                    }
                }
            }
            strPath = CLoaderPath.FormatPrefix(strPath);

            //寻找忙碌列表LoaderInfo
            LoaderInfo loaderInfo = m_listBusyLoaderInfo.Where(x => x != null && x.path.Equals(strPath)).FirstOrDefault();

            if (loaderInfo != null)
            {
                if (isCache && loaderInfo.poolType != CPoolManager.PoolType.DontDestory)
                {
                    loaderInfo.poolType = CPoolManager.PoolType.DontDestory;
                }
                loaderInfo.AddCall(isClone, eCall, param);
                return;
            }

            //寻找异步加载器
            if (m_listAsyncLoaderInfo.ContainsKey(strPath))
            {
                if (isCache && m_listAsyncLoaderInfo[strPath].poolType != CPoolManager.PoolType.DontDestory)
                {
                    m_listAsyncLoaderInfo[strPath].poolType = CPoolManager.PoolType.DontDestory;
                }
                m_listAsyncLoaderInfo[strPath].AddCall(isClone, eCall, param);
                return;
            }

            //寻找空闲LoaderInfo
            LoaderInfo lInfo = GetFreeLoaderInfo();
            //初始化
            lInfo.name = assetName;
            lInfo.type = typeof(T);
            lInfo.path = strPath;
            lInfo.loadType = loadType;
            lInfo.poolType = isCache ? CPoolManager.PoolType.DontDestory : CPoolManager.PoolType.Temp;
            lInfo.AddCall(isClone, eCall, param);
            AddLoaderToBusy(lInfo);

            // Without permission the record stays queued until PermitLoad(true) enables the
            // component.
            if (m_isPermit)
            {
                CheckEnable(true);
            }
        }
        /// <summary>
        /// 桶调度压入队列
        /// </summary>
        /// <param name="lInfo"></param>
        void AddLoaderToBusy(LoaderInfo lInfo, int index = -1)
        {
            // An explicit index is used when it is within the list (Count >= index allows
            // appending at the end); a larger index falls through to the loadType rule. UI records
            // go to the front, so the newest UI request is taken first; others go to the back.
            if (index >= 0 && m_listBusyLoaderInfo.Count >= index)
            {
                m_listBusyLoaderInfo.Insert(index, lInfo);
                return;
            }
            if (lInfo.loadType == LoadType.UI)
            {
                m_listBusyLoaderInfo.Insert(0, lInfo);
                return;
            }
            m_listBusyLoaderInfo.Add(lInfo);

        }

        /// <summary>
        /// 异步加载器
        /// </summary>
        void Update()
        {
            // Disabling stops Update until a new request calls CheckEnable(true); coroutines
            // already started keep running, since disabling a MonoBehaviour does not stop its
            // coroutines.
            if (m_listBusyLoaderInfo.Count == 0 && waitSaveFiles.Count == 0)
            {
                CheckEnable(false);
                return;
            }

            //降低写文件频率
            if (Time.frameCount % 2 == 0)
            {
                //每帧写一个文件
                foreach (KeyValuePair<string, byte[]> kvp in waitSaveFiles)
                {
                    // Breaking right after Remove handles one file per even frame and ends the
                    // enumeration before the modified dictionary is iterated again.
                    string path = string.Format("{0}{1}{2}", CLoaderPath.GetABPathPersis(), kvp.Key, CLoaderPath.EXTENSION_ASSET);
                    // A file that already exists is not overwritten, but its entry goes all the same.
                    if (!File.Exists(path))
                    {
                        File.WriteAllBytes(path, kvp.Value);
                    }
                    waitSaveFiles.Remove(kvp.Key);
                    break;
                }
            }

            //每帧最大加载量
            LoaderInfo loaderInfo = null;
            // Each iteration removes the queue head and then either completes it from the pool,
            // requeues it, or starts its coroutine.
            for (int i = 0; i < m_maxLoading; i++)
            {
                if (m_listBusyLoaderInfo.Count > 0)
                {
                    loaderInfo = m_listBusyLoaderInfo[0];
                    m_listBusyLoaderInfo.RemoveAt(0);
                    // Scene loads skip the pool check because their callbacks receive the bundle
                    // itself.
                    if (loaderInfo.loadType != LoadType.Sce)
                    {
                        Object finded = CPoolManager.GetInstance().FindObject(loaderInfo.name);
                        if (finded != null)
                        {
                            // An asset cached since the request was queued completes without a
                            // load; each caller still gets a clone when it asked for one.
                            loaderInfo.ExcuteCall(loaderInfo.name, finded);
                            RecycleLoaderInfo(loaderInfo);
                            continue;
                        }
                    }

                    // At the cap, a non-UI head goes to the back, but a UI head returns to the
                    // front and is taken again on the next iteration of this loop.
                    if (m_curLoading == m_maxLoading)
                    {
                        AddLoaderToBusy(loaderInfo);
                    }
                    else if (m_loadingAssets.Contains(loaderInfo.name))
                    {
                        deferredNum++;
                        // After more than 100 * m_maxLoading consecutive deferrals (500 with the
                        // default 5), the load is started anyway so the queue cannot stall; this
                        // start takes a slot and marks the name as any other does.
                        if (deferredNum > 100 * m_maxLoading)
                        {
                            deferredNum = 0;
                            m_curLoading++;
                            m_loadingAssets.Add(loaderInfo.name);
                            StartCoroutine(LoadAssetBundleAsyn(loaderInfo));
                        }
                        else
                        {
                            // Puts the record a few places back: with m_maxLoading 5 and i 0 it
                            // goes to index 4 when the queue holds at least 4 entries, and
                            // otherwise follows the loadType rule.
                            AddLoaderToBusy(loaderInfo, m_maxLoading + i - 1);
                        }
                    }
                    else
                    {
                        // A normal start resets the deferral count, takes a slot and marks the
                        // name before the coroutine begins.
                        deferredNum = 0;
                        m_curLoading++;
                        m_loadingAssets.Add(loaderInfo.name);
                        StartCoroutine(LoadAssetBundleAsyn(loaderInfo));
                        
                    }
                }
            }
        }


        IEnumerator LoadAssetBundleAsyn(LoaderInfo loaderInfo)
        {
            // A URL load whose bytes are still waiting to be saved is built from memory with no
            // request. The slot, name and record are handed back here because the finally block
            // below is not reached on this path.
            if (CLoaderPath.IsUrl(loaderInfo.path) && waitSaveFiles.ContainsKey(loaderInfo.name))
            {
                //从内存中加载
                var bundle = AssetBundle.LoadFromMemory(waitSaveFiles[loaderInfo.name]);
                LoadAssetFromAssetBundle(loaderInfo, bundle);
                m_curLoading--;
                m_loadingAssets.Remove(loaderInfo.name);
                RecycleLoaderInfo(loaderInfo);
                yield break;
            }

            // Registering by path while the request runs lets ABLoadAsyn attach more callbacks to
            // this load.
            m_listAsyncLoaderInfo.Add(loaderInfo.path, loaderInfo);

            // The using block disposes the request after the finally block has run.
            using (UnityWebRequest www = UnityWebRequest.Get(loaderInfo.path))
            {
                yield return www.SendWebRequest();
                try
                {
                    // On a request error the callbacks still run, with null, so callers learn that
                    // the load ended.
                    if (!string.IsNullOrEmpty(www.error))
                    {
                        DebugLog("UnityWebRequest Error: " + loaderInfo.name + " UnityWebRequestAssetBundle is null. UnityWebRequest.error: " + www.error, LogType.Error);
                        //安全回收控制器
                        loaderInfo.ExcuteCall(loaderInfo.name, null);
                    }
                    else
                    {
                        //protected-> load from memory

                        AssetBundle bundle = null;
                        // Same iOS rule as ABLoadSync: bytes from the iOS streaming path pass
                        // through DeblurFile before the bundle is built.
                        if (Application.platform == RuntimePlatform.IPhonePlayer && !string.IsNullOrEmpty(cryptoKeyIOS) && loaderInfo.path.Contains(CLoaderPath.PATH_ASSETBUNDLE_STREAMINGASSETS_IOS))
                        {
                            bundle = AssetBundle.LoadFromMemory((CLoadBlur.DeblurFile(www.downloadHandler.data, cryptoKeyIOS)));
                        }
                        else
                        {
                            bundle = AssetBundle.LoadFromMemory(www.downloadHandler.data);
                        }

                        // Only bundles that loaded and came from a URL are queued for saving, as a
                        // copy of the downloaded bytes; a newer download of the same name replaces
                        // the older one.
                        if (bundle != null && CLoaderPath.IsUrl(loaderInfo.path))
                        {
                            byte[] bytes = www.downloadHandler.data.ToArray();
                            if (waitSaveFiles.ContainsKey(loaderInfo.name))
                            {
                                waitSaveFiles[loaderInfo.name] = bytes;
                            }
                            else
                            {
                                waitSaveFiles.Add(loaderInfo.name, bytes);
                            }
                            // Update may have gone idle during the download; it saves the file.
                            CheckEnable(true);
                        }
                        // A null bundle reaches this call, which logs it and calls back with null.
                        LoadAssetFromAssetBundle(loaderInfo, bundle);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged, and the finally block below still hands the slot
                    // and the record back.
                    DebugLog("UnityWebRequest Exception " + " path = " + loaderInfo.path + "\n" + ex, LogType.Error);

                }
                finally
                {

                    //加载数控制
                    m_curLoading--;
                    // The name must be removed before RecycleLoaderInfo, which returns a record to
                    // the free list only when its name is no longer listed.
                    m_loadingAssets.Remove(loaderInfo.name);
                    m_listAsyncLoaderInfo.Remove(loaderInfo.path);
                    RecycleLoaderInfo(loaderInfo);
                }
            }
        }

        void LoadAssetFromAssetBundle(LoaderInfo loaderInfo, AssetBundle bundle)
        {
            // Non-scene loads resolve the name as ABLoadSync does, cache the asset by poolType,
            // unload the bundle with Unload(false) and then run the callbacks. Scene loads pass
            // the bundle to the callbacks and leave it loaded.
            if (loaderInfo.loadType != LoadType.Sce)
            {
                if (bundle == null)
                {
                    DebugLog("LoaderInfo Error : bundle is null for path " + loaderInfo.path, LogType.Error);
                    //安全控制器回收
                    loaderInfo.ExcuteCall(loaderInfo.name, null);
                    return;
                }
                //加载Asset

                //类型推导
                string addressableName = loaderInfo.name.ToLower();
                // assetName starts as the lowered name, so that name is used when it has a
                // directory part or no entry matches.
                string assetName = addressableName;
                if (Path.GetFileName(addressableName) == addressableName)
                {
                    //没有扩展名
                    if (string.IsNullOrEmpty(Path.GetExtension(addressableName)))
                    {
                        //类型推导
                        assetName = GetAddressableName(bundle.GetAllAssetNames(), addressableName, loaderInfo.type);
                    }
                    else
                    {
                        //名称搜索
                        //模糊匹配，名字只加载一次
                        string[] filePaths = bundle.GetAllAssetNames();
                        foreach (string filePath in filePaths)
                        {
                            if (Path.GetFileName(filePath) == addressableName)
                            {
                                assetName = filePath;
                                break;
                            }
                        }
                    }
                }

                var asset = bundle.LoadAsset(assetName, loaderInfo.type);
                if (loaderInfo.poolType == CPoolManager.PoolType.DontDestory)
                {
                    CPoolManager.GetInstance().CacheDontDestroyObj(loaderInfo.name, asset);
                }
                else
                {
                    CPoolManager.GetInstance().CacheTempObj(loaderInfo.name, asset);
                }
                // The bundle is unloaded before the callbacks run; the asset stays valid because
                // Unload(false) keeps loaded assets.
                bundle.Unload(false);
                loaderInfo.ExcuteCall(loaderInfo.name, asset);
            }
            else
            {
                //加载场景
                loaderInfo.ExcuteCall(loaderInfo.name, bundle);
            }
        }

        /// <summary>
        /// Filters bundle entries by extensions for the requested type and by an exact base-name
        /// match, then returns the first hit. Example: "hero" with GameObject among
        /// "assets/ui/hero.png" and "assets/ui/hero.prefab" gives the prefab. The type test is
        /// exact equality, so subclasses, such as ScriptableObject subtypes, use the last branch,
        /// which accepts any extension.
        /// </summary>
        string GetAddressableName(string[] assetBundleAllNames, string assetName, Type type)
        {
            List<string> results;
            //类型过滤
            if (type == typeof(GameObject))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return extension == ".prefab" &&
                           Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(AnimationClip))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return (extension == ".fbx" ||
                            extension == ".anim") &&
                           Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(Font))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return (extension == ".ttf" ||
                            extension == ".fontsettings") &&
                           Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(Texture2D))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return (extension == ".png" ||
                            extension == ".jpg" ||
                            extension == ".tga" ||
                            extension == ".exr" ||
                            extension == ".bmp" ||
                            extension == ".psd" ||
                            extension == ".dds" ||
                            extension == ".tif"
                            ) &&
                           Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(Shader))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return extension == ".shader" &&
                           Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(Material))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return extension == ".mat" &&
                           Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(AudioClip))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return (extension == ".mp3" ||
                            extension == ".wav" ||
                            extension == ".ogg"
                            ) &&
                            Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(UnityEngine.U2D.SpriteAtlas))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return (extension == ".spriteatlas" ||
                            extension == ".spriteatlasv2"
                            ) &&
                            Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(TextAsset))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return (extension == ".txt" ||
                            extension == ".json" ||
                            extension == ".bytes"
                            ) &&
                            Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else if (type == typeof(ScriptableObject))
            {
                results = assetBundleAllNames.Where(x =>
                {
                    string extension = Path.GetExtension(x).ToLower();
                    return extension == ".asset" &&
                           Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }
            else
            {
                results = assetBundleAllNames.Where(x =>
                {
                    return Path.GetFileNameWithoutExtension(x) == assetName;
                }).ToList();
            }

            if (results.Count > 0)
            {
                return results.First();
            }

            // With no match the name comes back unchanged, and LoadAsset then tries it as is.
            return assetName;
        }

        LoaderInfo GetFreeLoaderInfo()
        {
            LoaderInfo lInfo = null;
            // Reuses the first free record; a new one is made only when the free list is empty.
            if (m_listFreeLoaderInfo.Count > 0)
            {
                lInfo = m_listFreeLoaderInfo[0];
                m_listFreeLoaderInfo.RemoveAt(0);
            }
            else
            {
                lInfo = new LoaderInfo();
            }

            return lInfo;
        }

        /// <summary>
        /// 资源加载完回收控制器
        /// </summary>
        /// <param name="lInfo"></param>
        void RecycleLoaderInfo(LoaderInfo lInfo)
        {
            // A record whose name is still loading is neither released nor pooled, so it is simply
            // dropped once no list holds it.
            if (!m_loadingAssets.Contains(lInfo.name))
            {
                lInfo.Release();
                m_listFreeLoaderInfo.Add(lInfo);
            }

        }

        Object GetObject(Object obj,bool isClone)
        {
            if (isClone)
            {
                Object target = Object.Instantiate(obj);
                // Instantiate adds a "(Clone)" suffix to the name; copying the source name back
                // keeps clones findable by the original name.
                target.name = obj.name;
                return target;
            }
            return obj;
        }

        /// <summary>
        /// 清理加载器队列
        /// </summary>
        /// <param name="ignorePrefix">忽略列表</param>
        public void CleanLoaderList(string[] ignorePrefix)
        {
            // Only queued records are affected; loads already running continue and still call
            // back. Records whose name starts with any prefix stay queued in order; the rest are
            // recycled without their callbacks running, and a null ignorePrefix recycles them all.
            List<LoaderInfo> ignoreList = new List<LoaderInfo>();
            for (int i = 0; i < m_listBusyLoaderInfo.Count; i++)
            {
                if (ignorePrefix != null)
                {
                    foreach (string prefix in ignorePrefix)
                    {
                        if (m_listBusyLoaderInfo[i].name.StartsWith(prefix))
                        {
                            ignoreList.Add(m_listBusyLoaderInfo[i]);
                            break;
                        }
                    }
                    if (!ignoreList.Contains(m_listBusyLoaderInfo[i]))
                    {
                        RecycleLoaderInfo(m_listBusyLoaderInfo[i]);
                    }
                }
                else
                {
                    RecycleLoaderInfo(m_listBusyLoaderInfo[i]);
                }
            }
            m_listBusyLoaderInfo.Clear();
            // The kept records become the whole queue, replacing the list just cleared.
            m_listBusyLoaderInfo = ignoreList;
        }

        public void CleanGameObjectPool()
        {
            CPoolManager.GetInstance().CleanGameObjectPool();
        }
        public void CleanTempObjectPool()
        {
            CPoolManager.GetInstance().CleanTempObjectPool();
        }

        public void GCAll()
        {
            GC.Collect();
            Caching.ClearCache();
            // Resources.UnloadUnusedAssets runs asynchronously, and the operation it returns is
            // not awaited here.
            Resources.UnloadUnusedAssets();
        }

        #endregion
    }
}
