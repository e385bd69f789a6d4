/// <summary>
/// Lazily created process-wide instance for plain classes: Obj creates it on first read.
/// </summary>
public class SingletonNoMono<T> where T : class, new()
{
    private static T obj;
    private static readonly object createLock = new object();

    public static T Obj
    {
        get
        {
            if (obj != null) return obj;
            lock (createLock)
            {
                obj ??= new T();
            }
            return obj;
        }
    }
}
