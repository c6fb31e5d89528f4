/*
 * Keeps Unity objects for reuse in three keyed caches: a temporary cache of single objects, a
 * persistent cache of single objects, and a pool that holds a list of parked GameObjects per key.
 * GetInstance lazily builds the one instance, finds or creates the CacheGoContainer scene object
 * and keeps it alive across scene loads. The dictionaries are created only there, so every other
 * member assumes GetInstance has run. CacheGameObject parks objects under the cache container, and
 * GetGameObject moves them under a separate using container when it hands them out. FindObject
 * searches the temporary cache before the persistent one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CLoader
{
	/// <summary>
	/// 对象池
	/// </summary>
    public class CPoolManager
    {
        #region 全局变量
        /// <summary>
        /// GetInstance sets this once, and nothing in this class clears it.
        /// </summary>
        private static CPoolManager mInstance;

        /// <summary>
        /// FindObject reports which cache a key was found in through this value, or None when
        /// neither holds it.
        /// </summary>
        public enum PoolType
        {
            None = 0,
            Temp,
            DontDestory
        }

        //对象池
        private GameObject mPoolGo;
        /// <summary>
        /// Parent transform for idle pooled GameObjects. It is also what the editor renames to show
        /// the pool size.
        /// </summary>
        private Transform mPoolTrans;

        //正在使用的容器
        private Transform mUsingGoTrans;
        /// <summary>
        /// The two-argument AddUsingGoContainer creates this on first use with isDontDestory true.
        /// Unlike mUsingGoTrans, it survives scene loads.
        /// </summary>
        private Transform mUsingGoTransDontDestroy;

        /// <summary>
        /// 永久缓存(不会被删除，个数有限)
        /// </summary>
        private Dictionary<string, UnityEngine.Object> mDontDestroyPool;

        /// <summary>
        /// CleanTempObjectPool empties this dictionary without destroying the objects in it.
        /// </summary>
        private Dictionary<string, UnityEngine.Object> mTempObjPool;

        /// <summary>
        /// GameObject缓存
        /// </summary>
        private Dictionary<string, List<GameObject>> mGameObjectPool;
        #endregion

        #region 初始化
        public static CPoolManager GetInstance()
        {
            if (mInstance == null)
            {
                mInstance = new CPoolManager();

                // Reuses a CacheGoContainer already in the scene instead of creating a second one.
                mInstance.mPoolGo = GameObject.Find("CacheGoContainer");
                if (mInstance.mPoolGo == null)
                    mInstance.mPoolGo = new GameObject("CacheGoContainer");

                mInstance.mPoolTrans = mInstance.mPoolGo.transform;

                //根据场景重新加载： 
                //预设拖拽到场景中或者ps游戏对象是可以restScene后消除，但是游戏一开始就需要的功能需要添加此行(DontDestroyOnLoad作用下一场景后，该go不会进行释放)
                GameObject.DontDestroyOnLoad(mInstance.mPoolGo);


                // Other members use these dictionaries without null checks, so an instance must
                // come from GetInstance rather than from new.
                mInstance.mDontDestroyPool = new Dictionary<string, UnityEngine.Object>();
                mInstance.mTempObjPool = new Dictionary<string, UnityEngine.Object>();
                mInstance.mGameObjectPool = new Dictionary<string, List<GameObject>>();

            }

            return mInstance;
        }
        #endregion

        #region GameObject 缓存，正在使用，临时容器
        //归类到cache object容器,为了便于管理/debug
        public void AddCacheGoContainer(GameObject go)
        {
            go.transform.parent = mPoolTrans;

            if (Application.isEditor)
            {
                // The editor name carries the current child count, such as CacheGoContainer(3), to
                // show the pool size in the hierarchy.
                mPoolTrans.name = "CacheGoContainer(" + mPoolTrans.childCount + ")";
            }
        }

        //归类到using cache object容器,为了便于管理/debug
        public void AddUsingGoContainer(GameObject go)
        {
            Transform tParent = null;
            // The using container is created lazily and is not marked DontDestroyOnLoad. A scene
            // load destroys it along with its children, after which Unity's null comparison makes
            // this branch create a new one.
            if (mUsingGoTrans == null)
            {
                GameObject goU = new GameObject("UsingGoContainer");
                mUsingGoTrans = goU.transform;
            }
            tParent = mUsingGoTrans;
            go.transform.parent = tParent;

            if (Application.isEditor)
            {
                tParent.name = "UsingGoContainer(" + tParent.childCount + ")";
            }
        }

        /// <summary>
        /// A call with one argument binds to the overload above, so this version runs only when the
        /// bool is passed explicitly.
        /// </summary>
        public void AddUsingGoContainer(GameObject go, bool isDontDestory= false)
        {
            Transform tParent = null;
            if (isDontDestory)
            {
                if (mUsingGoTransDontDestroy == null)
                {
                    GameObject goU = new GameObject("UsingGoContainerExp");
                    GameObject.DontDestroyOnLoad(goU);
                    mUsingGoTransDontDestroy = goU.transform;
                }
                tParent = mUsingGoTransDontDestroy;
            }

            // When isDontDestory is false, tParent is still null here, so the object is moved to
            // the scene root instead of to a container.
            go.transform.parent = tParent;

            if (Application.isEditor && tParent != null)
            {
                tParent.name = "UsingGoContainerExp(" + tParent.childCount + ")";
            }
        }
        #endregion

        #region Dont destroy object 缓存
        /// <summary>
        /// 永久缓存获取
        /// </summary>
        public Dictionary<string, UnityEngine.Object> GetDontDestroyPool()
        {
            return mDontDestroyPool;
        }
        public UnityEngine.Object GetDontDestroyObj(string key)
        {
            if (mDontDestroyPool.ContainsKey(key))
                return mDontDestroyPool[key];

            return null;
        }
        /// <summary>
        /// A null obj is ignored. A new key is added. If an existing key holds a different object,
        /// an error is logged, the old object is destroyed (assets included, because
        /// allowDestroyingAssets is true) and then replaced. If the key already holds the same
        /// object, it is simply reassigned.
        /// </summary>
        public void CacheDontDestroyObj(string key, UnityEngine.Object obj)
        {
            if (obj == null)
                return;

            if (mDontDestroyPool.ContainsKey(key) == false)
            {
                mDontDestroyPool.Add(key, obj);
            }
            else
            {
                UnityEngine.Object objExist = mDontDestroyPool[key];
                if (!objExist.Equals(obj))
                {
                    Debug.LogError("Cache Dont Destroy Object Error : key is exist " + key + " = " + objExist.GetType());
                    GameObject.DestroyImmediate(objExist, true);
                }

                objExist = null;

                mDontDestroyPool[key] = obj;
            }
        }

        /// <summary>
        /// 清理dont destory的缓存
        /// </summary>
        /// <param name="key"></param>
        public void CleanDontDestroyObj(string key)
        {
            // A null or empty key clears the whole cache. GameObjects are destroyed, and for a
            // Component its whole GameObject is destroyed. Other entries, such as a Texture, are
            // dropped by Clear but not destroyed. For a single key, only GameObject and Component
            // entries are destroyed and removed; any other type stays cached.
            if(string.IsNullOrEmpty(key))
            {
                var enumerator = mDontDestroyPool.GetEnumerator();
                while(enumerator.MoveNext())
                {
                    var keyValue = enumerator.Current;
                    if(keyValue.Value is GameObject)
                    {
                        GameObject.DestroyImmediate(keyValue.Value, true);
                    }
                    else if(keyValue.Value is Component)
                    {
                        GameObject.DestroyImmediate(((Component)keyValue.Value).gameObject, true);
                    }
                }
                mDontDestroyPool.Clear();
            }
            else
            {
                if (mDontDestroyPool.ContainsKey(key) == false)
                    return;

                UnityEngine.Object obj = mDontDestroyPool[key];
                if(obj is GameObject)
                {
                    GameObject.DestroyImmediate(obj, true);
                    mDontDestroyPool.Remove(key);
                }
                else if(obj is Component)
                {
                    GameObject.DestroyImmediate(((Component)obj).gameObject, true);
                    mDontDestroyPool.Remove(key);
                }
            }
        }
        #endregion

        #region Temp object 缓存
        /// <summary>
        /// 临时缓存获取
        /// </summary>
        public Dictionary<string, UnityEngine.Object> GetTempObjPool()
        {
            return mTempObjPool;
        }
        public UnityEngine.Object GetTempObj(string key)
        {
            if (mTempObjPool.ContainsKey(key))
                return mTempObjPool[key];

            return null;
        }
        /// <summary>
        /// Unlike CacheDontDestroyObj, this accepts a null obj, so a key can map to null.
        /// GetTempObj then returns null just as it does for a missing key, and a later replacement
        /// skips the destroy step.
        /// </summary>
        public void CacheTempObj(string key, UnityEngine.Object obj)
        {
            if (mTempObjPool.ContainsKey(key) == false)
            {
                mTempObjPool.Add(key, obj);
            }
            else
            {
                UnityEngine.Object objExist = mTempObjPool[key];
                if (objExist != null && !objExist.Equals(obj))
                {
                    Debug.LogError("Cache Temp Object Error : key is exist " + key + " = " + objExist.GetType());
                    GameObject.DestroyImmediate(objExist, true);
                }

                objExist = null;

                mTempObjPool[key] = obj;
            }
        }

        /// <summary>
        /// 清除临时缓存
        /// </summary>
        public void CleanTempObjectPool()
        {
            // Only the references are dropped; the cached objects themselves are not destroyed.
            mTempObjPool.Clear();
        }
        #endregion

        #region GameObject缓存
        /// <summary>
        /// GameObject缓存获取
        /// </summary>
        public GameObject GetGameObject(string key)
        {
            // Hands out the oldest parked object (index 0) and moves it under the using container.
            // It does not reactivate or reposition the object, so the caller must undo whatever
            // CacheGameObject did.
            GameObject go = null;

            if (string.IsNullOrEmpty(key) == true)
                return null;

            if (mGameObjectPool == null || mGameObjectPool.ContainsKey(key) == false)
                return null;

            List<GameObject> goList = mGameObjectPool[key];
            if (goList != null && goList.Count > 0)
            {
                go = goList[0];
                // An entry destroyed elsewhere compares equal to null. It is not moved, but it is
                // still removed and returned, so the caller gets null even though later entries
                // may remain.
                if (go != null)
                {
                    this.AddUsingGoContainer(go);
                }
                // Taking the last item leaves an empty list under the key. The next call for that
                // key returns null and removes the key.
                goList.RemoveAt(0); //删除缓存的go
            }
            else
            {
                //如果为空(List容量为0)，则删除掉该项
                mGameObjectPool.Remove(key);
            }

            return go;
        }

        /// <summary>
        /// GameObject缓存
        /// </summary>
        public void CacheGameObject(string key, GameObject go, bool isUnActice = true)
        {
            //设置为不激活（方式1）：setActive
            if (isUnActice)
            {
                // With the default flag the object is deactivated. Otherwise it stays active and
                // is pushed to local z 1000000, out of view.
                go.SetActive(false);
            }
            //设置为不激活（方式2）：在远处
            else
            {
                go.transform.localPosition = new Vector3(0.0f, 0.0f, 1000000.0f);
            }

            //添加到缓存容器中
            this.AddCacheGoContainer(go);

            //添加到对象池中
            List<GameObject> goList = null;
            // No duplicate check is made, so caching one object twice puts it in the list twice,
            // and GetGameObject can hand it out twice.
            if (mGameObjectPool.ContainsKey(key) == true)
            {
                goList = mGameObjectPool[key];
                goList.Add(go);
            }
            else
            {
                goList = new List<GameObject>();
                goList.Add(go);
                mGameObjectPool.Add(key, goList);
            }
        }

        /// <summary>
        /// Destroys only the idle objects still in the lists; objects already handed out are no
        /// longer referenced here. allowDestroyingAssets is true, so a prefab asset cached by
        /// mistake would be destroyed too.
        /// </summary>
        public void CleanGameObjectPool()
        {
            foreach (List<GameObject> item in mGameObjectPool.Values)
            {
                for(int i = 0; i < item.Count; ++i)
                {
                    var go = item[i];
                    item[i] = null;
                    if(go != null)
                    {
                        GameObject.DestroyImmediate(go, true);
                        go = null;
                    }
                }
                item.Clear();
            }
            mGameObjectPool.Clear();
        }
        #endregion

        /// <summary>
        /// The temporary cache wins when both caches hold the key. A temporary entry that is null
        /// falls through to the persistent cache.
        /// </summary>
        public UnityEngine.Object FindObject(string key)
        {
            UnityEngine.Object obj = GetTempObj(key);
            if (obj == null)
            {
                obj = GetDontDestroyObj(key);
            }
            return obj;
        }

        /// <summary>
        /// The out value is Temp, DontDestory or None, matching the cache that supplied the result.
        /// </summary>
        public UnityEngine.Object FindObject(string key,out PoolType typeTempPool)
        {
            UnityEngine.Object obj = GetTempObj(key);
            if (obj == null)
            {
                obj = GetDontDestroyObj(key);
                if (obj == null)
                    typeTempPool = PoolType.None;
                else
                    typeTempPool = PoolType.DontDestory;
            }
            else
                typeTempPool = PoolType.Temp;

            return obj;
        }
    }
}
