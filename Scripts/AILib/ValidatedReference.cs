using System;
using System.Collections.Generic;

namespace AILib
{
    public abstract class ValidatedReference<T> : IValidatedReference, IPrettyPrintable, IEquatable<ValidatedReference<T>>
        where T : ValidatedReference<T>
    {
        protected string _value;

        // Abstract methods for derived classes to implement validation logic
        protected abstract bool VerifyId(string id);  // Required hook
        protected abstract List<string> GetAllValidIds();  // Required hook

        // Abstract property for derived classes to provide type name for context
        protected abstract string ReferenceTypeName { get; }

        protected ValidatedReference(string value)
        {
            _value = value;
        }

        /// <summary>
        /// Null prints as an empty string, whereas ToString returns null.
        /// </summary>
        public string PrettyPrint(SerializationType serializationType = SerializationType.Default) => _value ?? string.Empty;

        public string GetValue() => _value;

        public bool Verify()
        {
            // Null/empty values are always valid (no value specified)
            if (string.IsNullOrEmpty(_value))
                return true;

            // Casing is canonicalized only after VerifyId accepts the raw value, so a rejected
            // value keeps its original text.
            if (!VerifyId(_value))
                return false;

            // Update _value to canonical case if it differs
            // This ensures consistent casing in the validated reference for serialization
            string canonicalValue = FindCanonicalValue();
            // Rewriting _value changes EqualityKey and the hash code, so verify a reference before
            // storing it in a hash-based collection. For example, "Iron_Sword" becomes
            // "iron_sword".
            if (canonicalValue != null && canonicalValue != _value)
                _value = canonicalValue;

            return true;
        }

        List<string> IValidatedReference.GetAllValidIds() => GetAllValidIds();

        // Default implementation: lowercase canonical form
        // Override this method to use other custom canonicalization
        protected virtual string? FindCanonicalValue()
        {
            return _value?.ToLowerInvariant();
        }

        public string GetReferenceTypeName() => ReferenceTypeName;

        public override string ToString() => _value;

        protected virtual object? EqualityKey => _value;

        // IEquatable<ValidatedReference<T>> implementation for type-safe equality comparison
        public bool Equals(ValidatedReference<T>? other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Keys compare case-sensitively, so "Abc" and "abc" differ until both have been
            // verified.
            return Equals(EqualityKey, other.EqualityKey);
        }

        // Object.Equals override for runtime equality checks
        public override bool Equals(object? obj)
        {
            // Two ValidatedReference<T> objects for the same type T can be compared
            if (obj is ValidatedReference<T> other)
                return Equals(other);

            // Allow comparison with a raw string
            if (obj is string str)
                return _value == str;

            return false;
        }

        /// <summary>
        /// A null key hashes to 0.
        /// </summary>
        public override int GetHashCode() => EqualityKey?.GetHashCode() ?? 0;

        // Equality operators for type-safe comparisons
        public static bool operator ==(ValidatedReference<T>? left, ValidatedReference<T>? right)
        {
            // Two null references are equal, and a null left side never reaches Equals.
            if (left is null)
                return right is null;

            return left.Equals(right);
        }

        public static bool operator !=(ValidatedReference<T>? left, ValidatedReference<T>? right)
        {
            return !(left == right);
        }
    }
}
