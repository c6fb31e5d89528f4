/// <summary>
/// Creates one shared T lazily on the first read of Instance, re-checking for null inside the lock
/// so a thread that waited there does not build a second one.
/// </summary>
public abstract class Singleton<T> where T : new()
{
    public static bool Exists => m_Instance != null;

    private static readonly object m_Lock = new object();
    public static T Instance
    {
        get
        {
            if (m_Instance == null)
            {
                lock (m_Lock)
                {
                    if (m_Instance == null)
                    {
                        m_Instance = new T();
                    }
                }
            }
            return m_Instance;
        }
    }

    protected Singleton()
    {
        // Runs before the derived constructor's own body.
        Init();
    }
    protected abstract void Init();
    private static T m_Instance;
}
