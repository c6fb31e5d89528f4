/*
 * Gives each MonoBehaviour subclass a single registered instance: Awake claims the static slot
 * when it is empty and destroys later duplicates, and OnDestroy frees the slot only when the
 * registered one goes.
 */
using UnityEngine;

public class SingletonMono<T> : MonoBehaviour where T : SingletonMono<T>
{
    private static T mUniqueInstance;
    public static T Instance { get { return mUniqueInstance; } }
    public static bool Exists { get; private set; }

    private string ERROR_LOG = "Cannot have two instances of a SingletonMonoBehaviour : " + typeof(T) + ".";

    protected virtual void Awake()
    {
        if (mUniqueInstance == null)
        {
            mUniqueInstance = (T)this;
            Exists = true;
        }
        else if (mUniqueInstance != this)
        {
            // This removes only the duplicate component, not its GameObject.
            Destroy(this);
            Debug.LogError(ERROR_LOG);
        }


    }

    protected virtual void OnDestroy()
    {
        if (mUniqueInstance == this)
        {
            Exists = false;
            mUniqueInstance = null;
        }
    }

    protected S AddComponent<S>() where S : Component
    {
        // An existing S on this GameObject is returned before a new one is added.
        S tObj = GetComponent<S>();
        if (tObj == null)
        {
            tObj = gameObject.AddComponent<S>();
        }
        return tObj;
    }

}
