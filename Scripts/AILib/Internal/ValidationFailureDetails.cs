using System;
using PelnoRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils;

namespace AILib.Internal
{
    /// <summary>
    /// Failure category returned alongside the validation result so callers can mark a clearer reason
    /// than the generic "Structure validation failed".
    /// </summary>
    public class ValidationFailureDetails
    {
        /// <summary>
        /// This gives callers a clearer reason than a generic structure failure, along with a
        /// preview of the response and the type that was expected.
        /// </summary>
        public string FailureReason { get; set; }
        public string ResponsePreview { get; set; }
        public Type ExpectedType { get; set; }
    }
}
