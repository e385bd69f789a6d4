namespace AILib
{
    /// <summary>
    /// Interface for objects that require validation and cleanup after instantiation.
    /// Implementations should check for invalid references and either fix or remove them.
    /// </summary>
    public interface IValidated
    {
        /// <summary>
        /// Validates and fixes invalid references. Returns an error message if validation
        /// cannot be performed or if a critical error occurs, or null if validation succeeded.
        /// </summary>
        string Validate();

        /// <summary>
        /// If set to false, skips validation of this property.
        /// </summary>
        /// <param name="propertyName">The name of the property being checked</param>
        /// <returns>True if the property should be validated, false to skip</returns>
        public bool ShouldValidateProperty(string propertyName)
        {
            // This default interface implementation validates every property; implementers
            // override it to skip members by name.
            return true;
        }
    }
}
