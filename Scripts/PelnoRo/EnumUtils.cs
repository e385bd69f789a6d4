/*
 * Generic enum helpers: cached name and value lists per enum type, random choice among values that
 * match a predicate, bit-flag tests and edits, and lookup of a member's Description attribute.
 * Each flag method widens both operands to a 64-bit pattern through one private converter, applies
 * a mask, and rebuilds the enum with Enum.ToObject, so any underlying integer type works.
 */
using PelnoRo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PelnoRo
{
    public static class EnumUtils
    {
        public static int Count<T>() where T : Enum => EnumInfo<T>.Names.Count;

        public static List<T> Entries<T>() where T : Enum => EnumInfo<T>.Values;

        public static List<string> Names<T>() where T : Enum => EnumInfo<T>.Names;

        /// <summary>
        /// Throws InvalidOperationException instead of returning a default when nothing matches;
        /// the index comes from RandomUtils.Range called with 0 and the match count.
        /// </summary>
        public static T Random<T>(Func<T, bool> predicate) where T : Enum
        {
            var matching = EnumInfo<T>.Values.Where(predicate).ToList();

            if (matching.Count == 0)
                throw new InvalidOperationException($"No enum values of type {typeof(T).Name} match the given predicate.");

            return matching[RandomUtils.Range(0, matching.Count)];
        }

        /// <summary>
        /// Returns true if any of the specified flags are set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasAnyFlag<T>(this T keys, T flags) where T : unmanaged, Enum
        {
            var k = ToUInt64Bits(keys);
            var f = ToUInt64Bits(flags);
            // True when the two share at least one bit, so a zero flags value always gives false.
            return (k & f) != 0;
        }

        private static ulong ToUInt64Bits<T>(T value) where T : unmanaged, Enum
        {
            // Signed underlying types go through Int64 and an unchecked cast, because
            // Convert.ToUInt64 throws OverflowException on a negative value; an int-backed -1
            // becomes all 64 bits set.
            return Type.GetTypeCode(typeof(T)) switch
            {
                TypeCode.SByte or TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 => unchecked((ulong)Convert.ToInt64(value)),
                _ => Convert.ToUInt64(value),
            };
        }

        /// <summary>
        /// Removes a flag.
        /// </summary>
        public static T RemoveFlag<T>(this T entry, T flag)
            where T : unmanaged, Enum
        {
            var e = ToUInt64Bits(entry);
            var f = ToUInt64Bits(flag);
            // Clears every bit of flag, e.g. entry 7 (0b111) with flag 2 (0b010) gives 5 (0b101).
            var newVal = e & ~f;

            return (T)Enum.ToObject(typeof(T), newVal);
        }

        /// <summary>
        /// Returns a copy of <paramref name="entry"/> with the specified flag removed.
        /// </summary>
        public static T WithoutFlag<T>(this T entry, T flag)
            where T : unmanaged, Enum
        {
            return entry.RemoveFlag(flag);
        }

        /// <summary>
        /// Returns a copy of <paramref name="entry"/> with the specified flag set or cleared.
        /// </summary>
        public static T WithFlagAs<T>(this T entry, T flag, bool set)
            where T : unmanaged, Enum
        {
            var e = ToUInt64Bits(entry);
            var f = ToUInt64Bits(flag);
            // With entry 5 and flag 2, set gives 7 and clear gives 5.
            var newVal = set ? e | f : e & ~f;
            return (T)Enum.ToObject(typeof(T), newVal);
        }

        public static string? Description<T>(this T value) where T : Enum
        {
            // ToString yields a member name only for a single defined value; for a combination or
            // an undefined number GetField finds nothing and the method returns null.
            FieldInfo? fieldInfo = typeof(T).GetField(value.ToString());
            DescriptionAttribute? descriptionAttribute = fieldInfo?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                                                                  .FirstOrDefault() as DescriptionAttribute;
            return descriptionAttribute?.Description;
        }

        /// <summary>
        /// Each closed generic type runs these initializers once, so reflection runs once per enum
        /// type; Entries and Names hand out these same list instances.
        /// </summary>
        private static class EnumInfo<TEnum> where TEnum : Enum
        {
            public static readonly List<string> Names = new(Enum.GetNames(typeof(TEnum)));
            public static readonly List<TEnum> Values = Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToList();
        }
    }
}
