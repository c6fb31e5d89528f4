// A stand-in for the Unity engine's objects, components and frame loop; not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static Object Instantiate(Object original)
        {
            // A GameObject copy is a new GameObject with only a Transform, without the original's
            // components or children, unlike Unity, which clones them.
            if (original is GameObject)
                return new GameObject(original.name + "(Clone)");
            Object copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
                return;
            // Destruction takes effect at once here, unlike Unity, which destroys at the end of
            // the frame. A destroyed GameObject's children are not destroyed here either.
            obj.destroyed = true;
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                StandIn.Call(component, "OnDestroy");
            }
            else if (obj is GameObject go)
            {
                GameObject.live.Remove(go);
                go.transform.parent = null;
                foreach (Component c in go.components.ToArray())
                    StandIn.Call(c, "OnDestroy");
            }
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            Destroy(obj);
        }

        public static void DontDestroyOnLoad(Object obj)
        {
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // An asset of the given type, as Resources and AssetBundle hand out; a GameObject made here
        // is a prefab, not live in the scene.
        internal static Object CreateAsset(Type type, string name)
        {
            Object asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        internal bool activeSelf { get; private set; } = true;

        private GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public GameObject(string name) : this()
        {
            this.name = name;
            live.Add(this);
        }

        public static GameObject Find(string name)
        {
            // This also finds inactive objects, unlike Unity, which finds only active ones.
            return live.FirstOrDefault(go => go.name == name);
        }

        public void SetActive(bool value)
        {
            // Only the flag is set here; OnEnable and OnDisable are not called, as Unity would
            // call them.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here; Unity would also call OnEnable and later Start.
            StandIn.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        private Transform mParent;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public int childCount => children.Count;

        public new string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public Transform parent
        {
            get { return mParent; }
            set
            {
                mParent?.children.Remove(this);
                mParent = value;
                mParent?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                StandIn.coroutines.Add(routine);
        }
    }

    /// <summary>
    /// The engine's loop, which the example and the tests run in its place.
    /// </summary>
    public static class StandIn
    {
        internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>
        /// One frame: Update on every enabled MonoBehaviour of every active live GameObject, then
        /// one step of every coroutine that was running before it.
        /// </summary>
        public static void Frame()
        {
            Time.frameCount++;
            IEnumerator[] running = coroutines.ToArray();
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (!go.activeSelf)
                    continue;
                foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (behaviour.enabled && !behaviour.destroyed)
                        Call(behaviour, "Update");
                }
            }
            foreach (IEnumerator routine in running)
            {
                if (routine.Current is AsyncOperation operation && !operation.isDone)
                    continue;
                if (!routine.MoveNext())
                    coroutines.Remove(routine);
            }
        }

        // Runs a magic method whatever its access, also where a base class declares it.
        internal static void Call(Component component, string method)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(component, null);
                    return;
                }
            }
        }
    }
}
