using System;
using System.Collections.Generic;

public static class ListExtensions
{
    /// <summary>
    /// The first item matching <paramref name="match"/>; when there is none, the item made by
    /// <paramref name="create"/>, which is added to the list first.
    /// </summary>
    public static T GetOrAdd<T>(this List<T> list, Predicate<T> match, Func<T> create)
    {
        int index = list.FindIndex(match);
        if (index >= 0) return list[index];
        var item = create();
        list.Add(item);
        return item;
    }
}
