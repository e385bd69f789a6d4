/*
 * Parses loosely written element references. NormalizeOptionalRef trims text and turns blanks,
 * lone dashes and placeholder words into null. The two reference types resolve names against the
 * current game's elements, one accepting any element and one only characters, and their implicit
 * conversions and JSON converters give null rather than a reference when the text normalizes to
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Newtonsoft.Json;

namespace LanriNia
{
    public static class PelnoRoReferenceParsing
    {
        /// <summary>
        /// Matched case-insensitively against the trimmed text, so "None", "N/A" and "No-One" all
        /// count as unset.
        /// </summary>
        private static readonly HashSet<string> UnsetTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "none",
            "null",
            "nil",
            "n/a",
            "na",
            "n.a.",
            "unset",
            "absent",
            "nothing",
            "nobody",
            "noone",
            "no-one",
            "no_one",
            "empty",
            "void",
            "undefined"
        };

        public static string NormalizeOptionalRef(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var t = value.Trim();
            if (t.Length == 0) return null;
            // A lone hyphen, em dash or en dash counts as unset. Example: "  Bob " returns "Bob",
            // while " — " trims to the em dash and returns null.
            if (t.Length == 1 && (t[0] == '-' || t[0] == '\u2014' || t[0] == '\u2013')) return null;
            if (UnsetTokens.Contains(t)) return null;
            return t;
        }
    }

    [JsonConverter(typeof(PelnoRoObjRefConverter))]
    public class PelnoRoObjRef : ValidatedReference<PelnoRoObjRef>
    {
        /// <summary>
        /// The constructor normalizes as well, so constructing directly with "none" gives a
        /// reference holding null, whereas the implicit conversion below gives null itself.
        /// </summary>
        public PelnoRoObjRef(string value) : base(PelnoRoReferenceParsing.NormalizeOptionalRef(value)) { }

        /// <summary>
        /// Any element of the current game passes; with no current game every id fails.
        /// </summary>
        protected override bool VerifyId(string id) => AIGameDefinition.CurrentGame?.GetElement(id) != null;

        /// <summary>
        /// Valid names come from StoryElements here, while the character reference lists them from
        /// AllElements.
        /// </summary>
        protected override List<string> GetAllValidIds() =>
            AIGameDefinition.CurrentGame?.StoryElements.Select(e => e.Name).ToList() ?? new List<string>();

        protected override string ReferenceTypeName => "object";

        protected override string FindCanonicalValue() =>
            AIGameDefinition.CurrentGame?.GetElement(_value)?.Name;

        public AIElement GetElement() => AIGameDefinition.CurrentGame?.GetElement(GetValue());

        public static implicit operator PelnoRoObjRef(string value)
        {
            var normalized = PelnoRoReferenceParsing.NormalizeOptionalRef(value);
            return string.IsNullOrEmpty(normalized) ? null : new PelnoRoObjRef(normalized);
        }

        /// <summary>
        /// A null reference converts to a null string.
        /// </summary>
        public static implicit operator string(PelnoRoObjRef objRef) => objRef?.GetValue();
    }

    public class PelnoRoObjRefConverter : ValidatedReferenceConverter<PelnoRoObjRef>
    {
        protected override PelnoRoObjRef CreateInstance(string value)
        {
            // JSON text that normalizes to nothing deserializes as a null property rather than an
            // empty reference.
            var normalized = PelnoRoReferenceParsing.NormalizeOptionalRef(value);
            return string.IsNullOrEmpty(normalized) ? null : new PelnoRoObjRef(normalized);
        }
    }

    [JsonConverter(typeof(PelnoRoCharacterRefConverter))]
    public class PelnoRoCharacterRef : ValidatedReference<PelnoRoCharacterRef>
    {
        public PelnoRoCharacterRef(string value) : base(PelnoRoReferenceParsing.NormalizeOptionalRef(value)) { }

        /// <summary>
        /// Only elements whose Story is an AIStoryCharacter pass, so the name of an existing
        /// non-character element is rejected.
        /// </summary>
        protected override bool VerifyId(string id) => AIGameDefinition.CurrentGame?.GetElement(id)?.Story is AIStoryCharacter;

        protected override List<string> GetAllValidIds() =>
            AIGameDefinition.CurrentGame?.AllElements.Where(e => e.Story is AIStoryCharacter).Select(e => e.Name).ToList()
                ?? new List<string>();

        protected override string ReferenceTypeName => "character";

        protected override string FindCanonicalValue() =>
            AIGameDefinition.CurrentGame?.GetElement(_value)?.Name;

        public AIElement GetElement() => AIGameDefinition.CurrentGame?.GetElement(GetValue());

        public static implicit operator PelnoRoCharacterRef(string value)
        {
            var normalized = PelnoRoReferenceParsing.NormalizeOptionalRef(value);
            // Same rule as the object reference: placeholder text yields null rather than an empty
            // character reference.
            return string.IsNullOrEmpty(normalized) ? null : new PelnoRoCharacterRef(normalized);
        }

        public static implicit operator string(PelnoRoCharacterRef charRef) => charRef?.GetValue();
    }

    public class PelnoRoCharacterRefConverter : ValidatedReferenceConverter<PelnoRoCharacterRef>
    {
        protected override PelnoRoCharacterRef CreateInstance(string value)
        {
            var normalized = PelnoRoReferenceParsing.NormalizeOptionalRef(value);
            return string.IsNullOrEmpty(normalized) ? null : new PelnoRoCharacterRef(normalized);
        }
    }
}
