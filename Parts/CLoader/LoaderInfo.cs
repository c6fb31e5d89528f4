/*
 * Holds one queued asynchronous load: its name, asset type, path, load and pool kinds, and the
 * callers waiting on it. ExcuteCall delivers the loaded object to each caller in order, and
 * Release empties the record for reuse from the free list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CLoader
{
	class LoaderInfo
	{
		public string name;
		public Type type;
		public string path;
		public LoadType loadType;
		public CPoolManager.PoolType poolType;
		public List<LoaderCall> eCall;

		public LoaderInfo()
		{
			loadType = LoadType.Com;
			poolType = CPoolManager.PoolType.Temp;
		}

		public void AddCall(bool isClone, Action<string, Object, object> action, object param)
		{
			if (eCall == null) eCall = new List<LoaderCall>();
			eCall.Add(new LoaderCall { isClone = isClone, action = action, param = param });
		}

		public void ExcuteCall(string assetName, Object obj)
		{
			if (eCall != null)
			{
				foreach (var temp in eCall)
				{
					temp?.Excute(assetName, obj);
				}
			}
		}

		public void Release()
		{
			name = null;
			type = null;
			path = null;
            loadType = LoadType.Com;
			poolType = CPoolManager.PoolType.None;
			// eCall is non-null here because every record gets AddCall before it is queued, and
			// Release is reached only through recycling.
			foreach (var temp in eCall)
			{
				temp.Release();
			}
			eCall.Clear();
			eCall = null;
		}
	}

	class LoaderCall
	{
		public bool isClone;
		public Action<string, Object, object> action;
		public object param;

		public void Excute(string assetName, Object obj)
		{
			// Each caller that asked for a clone gets its own instance, named like the source; a
			// null object is passed to the callback without cloning.
			if (isClone && obj != null)
			{
				Object target = Object.Instantiate(obj);
				target.name = obj.name;
				action?.Invoke(assetName, target, param);
			}
			else
			{
				action?.Invoke(assetName, obj, param);
			}
		}

		public void Release()
		{
			action = null;
			param = null;
		}
	}
}
