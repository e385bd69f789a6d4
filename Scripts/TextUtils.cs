using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>String helpers shared by every part: checks, lists, truncation, tags, emojis and pretty printing.</summary>
public static class TextUtils
{
    public static bool IsSet(this string s) => !string.IsNullOrWhiteSpace(s);

    /// <summary>Cuts a string to at most maxLength characters, ending with "…" when cut.</summary>
    public static string Truncate(this string s, int maxLength)
    {
        if (s == null || s.Length <= maxLength) return s;
        return maxLength <= 1 ? s.Substring(0, Math.Max(0, maxLength)) : s.Substring(0, maxLength - 1) + "…";
    }

    public static string CommaList<T>(this IEnumerable<T> items)
        => items == null ? "" : string.Join(", ", items.Where(i => i != null).Select(i => i.ToString()));

    /// <summary>The items joined with separator; null for a null sequence.</summary>
    public static string CommaList<T>(this IEnumerable<T> items, string separator)
        => items == null ? null : string.Join(separator, items.Where(i => i != null).Select(i => i.ToString()));

    /// <summary>One item a line, each indented by indent levels of two spaces and preceded by bullet.</summary>
    public static string NewlineList<T>(this IEnumerable<T> items, int indent = 0, string bullet = "")
    {
        if (items == null) return "";
        string pad = new string(' ', indent * 2) + (bullet ?? "");
        return string.Join("\n", items.Where(i => i != null).Select(i => pad + i));
    }

    /// <summary>"HintDeliveryMode" → "Hint Delivery Mode".</summary>
    public static string CamelCaseToSpaced(this string s)
        => string.IsNullOrEmpty(s) ? s : Regex.Replace(s, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

    /// <summary>"WallPainting" → "Wall Painting", and underscores become spaces.</summary>
    public static string RemoveCamelCase(this string s)
        => string.IsNullOrEmpty(s) ? s : CamelCaseToSpaced(s.Replace('_', ' ')).Replace("  ", " ").Trim();

    public static string StripTags(this string s) => s == null ? null : Regex.Replace(s, "<[^>]+>", "");

    public static string StripSmartQuotes(string s)
        => s?.Replace('\u2018', '\'').Replace('\u2019', '\'').Replace('\u201C', '"').Replace('\u201D', '"');

    public static string FixEndlines(string s) => s?.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>Joins common abbreviations to the next word with a no-break space so that a line never ends on them.</summary>
    public static string PreventAbbreviationWrapping(string s)
        => s == null ? null : Regex.Replace(s, @"\b(Mr|Mrs|Ms|Dr|St|Prof|Sr|Jr|Mt|vs)\. ", "$1.\u00A0");

    /// <summary>Escapes each segment of a URL's path, leaving the scheme, host and query as they are.</summary>
    public static string EncodeUrlPath(string url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        var segments = uri.AbsolutePath.Split('/').Select(seg => Uri.EscapeDataString(Uri.UnescapeDataString(seg)));
        return $"{uri.Scheme}://{uri.Authority}{string.Join("/", segments)}{uri.Query}";
    }

    private static bool IsEmojiElement(string element)
    {
        if (string.IsNullOrEmpty(element)) return false;
        int cp = char.ConvertToUtf32(element, 0);
        return (cp >= 0x1F000 && cp <= 0x1FAFF) || (cp >= 0x2600 && cp <= 0x27BF) || (cp >= 0x2B00 && cp <= 0x2BFF)
               || (cp >= 0x2190 && cp <= 0x21FF) || cp == 0x00A9 || cp == 0x00AE || (cp >= 0x2300 && cp <= 0x23FF);
    }

    /// <summary>The emojis of a text, in order, one per text element.</summary>
    public static List<string> ParseEmojis(string s)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(s)) return result;
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext())
        {
            string element = e.GetTextElement();
            if (IsEmojiElement(element)) result.Add(element);
        }
        return result;
    }

    public static string StripEmojis(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new StringBuilder(s.Length);
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext())
        {
            string element = e.GetTextElement();
            if (!IsEmojiElement(element) && element != "\uFE0F") sb.Append(element);
        }
        return Regex.Replace(sb.ToString(), @"\s{2,}", " ").Trim();
    }

    private static readonly Dictionary<string, string> EmojiCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["star"] = "\u2B50", ["sparkles"] = "\u2728", ["heart"] = "\u2764\uFE0F", ["fire"] = "\U0001F525",
        ["smile"] = "\U0001F604", ["skull"] = "\U0001F480", ["ghost"] = "\U0001F47B", ["castle"] = "\U0001F3F0",
        ["rocket"] = "\U0001F680", ["sword"] = "\U0001F5E1\uFE0F", ["moon"] = "\U0001F319", ["music"] = "\U0001F3B5",
        ["masks"] = "\U0001F3AD", ["key"] = "\U0001F511", ["crown"] = "\U0001F451", ["tree"] = "\U0001F333",
    };

    /// <summary>Turns ":name:" codes into emojis (unknown codes stay); null or blank gives null.</summary>
    public static string ResolveEmojis(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        return Regex.Replace(s, @":([a-z0-9_+\-]+):", m => EmojiCodes.TryGetValue(m.Groups[1].Value, out var emoji) ? emoji : m.Value,
            RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// Readable text of any value: strings as they are, lists one item a line, objects one "Name: value"
    /// line a public field or property (nested objects indented), as XML-like tags for
    /// <see cref="SerializationType.XML"/> and snake_case names for <see cref="SerializationType.SNAKE"/>.
    /// Members excluded for the given serialization type are left out, unless it is IgnoreAll.
    /// </summary>
    public static string ToStringPretty(this object obj, int indent = 0, SerializationType serializationType = SerializationType.Default, bool includeNulls = true)
    {
        var sb = new StringBuilder();
        AppendPretty(sb, obj, indent, serializationType, includeNulls, 0);
        return sb.ToString().TrimEnd('\n');
    }

    private static bool IsSimple(Type t)
        => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid) || t == typeof(TimeSpan);

    private static string FormatName(string name, SerializationType type)
        => (type & SerializationType.SNAKE) != 0 ? Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant() : name;

    private static bool IsExcluded(MemberInfo m, SerializationType type)
    {
        if ((type & SerializationType.IgnoreAll) != 0) return false;
        var mask = type & SerializationType.All;
        if (mask == 0) mask = SerializationType.AI;
        return m.GetCustomAttributes<ExcludeFromSerializationAttribute>().Any(a => (a.SerializationType & mask) != 0);
    }

    private static void AppendPretty(StringBuilder sb, object obj, int indent, SerializationType type, bool includeNulls, int depth)
    {
        string pad = new string(' ', indent * 2);
        if (obj == null) { sb.Append(pad).Append("null\n"); return; }
        var t = obj.GetType();
        if (IsSimple(t) || depth > 8 || obj is Exception or MemberInfo or Assembly or Module or Delegate) { sb.Append(pad).Append(obj).Append('\n'); return; }
        if (obj is IDictionary dict)
        {
            foreach (DictionaryEntry kv in dict) AppendMember(sb, kv.Key?.ToString(), kv.Value, indent, type, includeNulls, depth);
            return;
        }
        if (obj is IEnumerable list)
        {
            foreach (var item in list)
            {
                if (item == null || IsSimple(item.GetType())) sb.Append(pad).Append("- ").Append(item).Append('\n');
                else { sb.Append(pad).Append("-\n"); AppendPretty(sb, item, indent + 1, type, includeNulls, depth + 1); }
            }
            return;
        }
        var members = t.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
            .Concat(t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0));
        bool any = false;
        foreach (var m in members)
        {
            if (IsExcluded(m, type)) continue;
            object value;
            try { value = m is FieldInfo f ? f.GetValue(obj) : ((PropertyInfo)m).GetValue(obj); }
            catch (Exception) { continue; }
            AppendMember(sb, m.Name, value, indent, type, includeNulls, depth);
            any = true;
        }
        if (!any) sb.Append(pad).Append(obj).Append('\n');
    }

    private static void AppendMember(StringBuilder sb, string name, object value, int indent, SerializationType type, bool includeNulls, int depth)
    {
        if (value == null && !includeNulls) return;
        string pad = new string(' ', indent * 2);
        name = FormatName(name, type);
        bool xml = (type & SerializationType.XML) != 0;
        if (value == null || IsSimple(value.GetType()))
        {
            sb.Append(pad).Append(xml ? $"<{name}>{value}</{name}>" : $"{name}: {value}").Append('\n');
            return;
        }
        sb.Append(pad).Append(xml ? $"<{name}>" : $"{name}:").Append('\n');
        AppendPretty(sb, value, indent + 1, type, includeNulls, depth + 1);
        if (xml) sb.Append(pad).Append($"</{name}>").Append('\n');
    }
}
