using System.Collections.Generic;
using System.Linq;

public static class UnityObjectExtensions
{
    /// <summary>
    /// The items that are neither null nor destroyed engine objects.
    /// </summary>
    public static IEnumerable<T> NonNull<T>(this IEnumerable<T> source) where T : UnityEngine.Object
    {
        return source.Where(x => x != null);
    }
}
