using System;
using System.Globalization;
using System.Linq;

/// <summary>
/// String comparison helpers.
/// </summary>
public static class StringUtils
{
    /// <summary>
    /// Similarity of two strings from 0 (nothing alike) to 1 (equal ignoring case), from their
    /// Levenshtein distance relative to the longer one.
    /// </summary>
    public static float StringSimilarity(string a, string b)
    {
        if (a == null || b == null) return 0f;
        a = a.ToLowerInvariant();
        b = b.ToLowerInvariant();
        if (a == b) return 1f;
        int max = Math.Max(a.Length, b.Length);
        if (max == 0) return 1f;
        return 1f - (float)Levenshtein(a, b) / max;
    }

    /// <summary>
    /// True when both URLs name the same resource: scheme, host and path compared without case,
    /// query strings (signatures, expiry) ignored.
    /// </summary>
    public static bool UrlsEqual(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        if (Uri.TryCreate(a, UriKind.Absolute, out var ua) && Uri.TryCreate(b, UriKind.Absolute, out var ub))
            return string.Equals(ua.GetLeftPart(UriPartial.Path), ub.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase);
        return string.Equals(a.Split('?')[0], b.Split('?')[0], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"old_brass_lamp" becomes "Old Brass Lamp".</summary>
    public static string IdToDisplayName(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return id;
        var words = id.Replace('-', '_').Split('_', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words.Select(w => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(w)));
    }

    private static int Levenshtein(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var curr = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }
        return prev[b.Length];
    }
}
