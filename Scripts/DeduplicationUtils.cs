using System.Collections.Generic;
using System.Linq;

public static class DeduplicationUtils
{
    /// <summary>
    /// The names not yet in seenNames, in order, each added to seenNames. A name repeated in the
    /// list or already used by an earlier list is dropped and logged; blank names are dropped.
    /// </summary>
    public static List<string> DeduplicateList(List<string> names, HashSet<string> seenNames, string listLabel)
    {
        if (names == null) return new List<string>();
        var result = new List<string>();
        foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)))
        {
            if (seenNames.Add(name))
                result.Add(name);
            else
                FixupLog.Log($"Removed duplicate '{name}' from {listLabel}");
        }
        return result;
    }
}
