using System.Collections.Generic;

namespace AILib
{
    /// <summary>
    /// A string id that must name an existing object of one kind (a character, an item…). The
    /// validator checks every reference in a generated object and reports unknown ids with the list
    /// of valid ones.
    /// </summary>
    public interface IValidatedReference
    {
        /// <summary>The raw id, or null when unset.</summary>
        string GetValue();

        /// <summary>True when the id is unset or names an existing object (and is then made canonical).</summary>
        bool Verify();

        /// <summary>Every id this reference may take.</summary>
        List<string> GetAllValidIds();

        /// <summary>Kind of object referenced, used to group errors.</summary>
        string GetReferenceTypeName();
    }
}
