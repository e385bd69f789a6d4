namespace AILib
{
    /// <summary>
    /// Extension methods for IValidatedReference.
    /// </summary>
    public static class ValidatedReferenceExtensions
    {
        /// <summary>
        /// Returns true if the ValidatedReference has a non-empty value.
        /// </summary>
        public static bool IsSet(this IValidatedReference validatedReference)
        {
            // A null reference and a null or empty value both count as unset; whitespace counts as
            // set.
            return !string.IsNullOrEmpty(validatedReference?.GetValue());
        }
    }
}
