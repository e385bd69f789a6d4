using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PelnoRo;

namespace AILib
{
    /// <summary>
    /// Validates and cleans objects that implement IValidated.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// Validates function arguments and returns an error message if any invalid IValidatedReferences are found.
        /// </summary>
        /// <param name="args">The arguments to validate</param>
        /// <param name="functionName">The name of the function being called (for error messages)</param>
        /// <returns>An error message describing all invalid IDs, or null if all IDs are valid</returns>
        public static string ValidateArgs(object[] args, string functionName)
        {
            // Passes no parameter info, so the [VerifySentence] check on top-level string
            // arguments is skipped and only object contents are checked.
            return ValidateArgs(args, functionName, null);
        }

        /// <summary>
        /// Validates function arguments and returns an error message if any validation fails.
        /// This includes ValidatedReferences, IValidated validation, and [AIMustProvideEntries] checks.
        /// </summary>
        /// <param name="args">The arguments to validate</param>
        /// <param name="functionName">The name of the function being called (for error messages)</param>
        /// <param name="parameters">The parameter info array for the function (to check for [VerifySentence])</param>
        /// <returns>An error message describing all issues, or null if all validations pass</returns>
        public static string ValidateArgs(object[] args, string functionName, ParameterInfo[] parameters)
        {
            // A null or empty argument array counts as valid, and null means success.
            if (args == null || args.Length == 0)
            {
                return null;
            }

            var result = new ValidationResult();

            // First pass: check for [VerifySentence] on specific parameters
            if (parameters != null)
            {
                // The loop is bounded by both lengths, so extra arguments or extra parameters are
                // ignored in this pass.
                for (int i = 0; i < args.Length && i < parameters.Length; i++)
                {
                    if (args[i] is string strValue)
                    {
                        var verifySentenceAttr = parameters[i].GetCustomAttribute<VerifySentenceAttribute>();
                        if (verifySentenceAttr != null)
                        {
                            // Only top-level string arguments are checked here; strings nested
                            // inside objects are checked through member attributes in
                            // ValidateMember.
                            ValidateSentenceEnding(strValue, parameters[i].Name, result);
                        }
                    }
                }
            }

            // Second pass: validate object contents recursively
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != null)
                {
                    // The path prefix "args[i]" makes every reported location non-empty, e.g.
                    // "args[0].Items[2]".
                    ValidateObject(args[i], result, $"args[{i}]");
                }
            }

            // Null is returned only when all four failure collections are empty.
            if (result.InvalidIdsByType.Count == 0 && result.IValidatedFailures.Count == 0 && result.EmptyListFailures.Count == 0 && result.RequiredFieldFailures.Count == 0)
            {
                return null; // All valid
            }

            var errors = new List<string>();

            // Report invalid ValidatedReference IDs grouped by type
            errors.Add($"The function '{functionName}' was called with invalid arguments:");

            foreach (var kvp in result.InvalidIdsByType)
            {
                var typeName = kvp.Key;
                var invalidIds = kvp.Value;
                // A sample always exists for each type listed, because ValidateObject stores the
                // sample before it records any invalid ID of that type.
                var sampleRef = result.SampleReferenceByType[typeName];

                // Get all valid IDs for this type
                var validIds = sampleRef.GetAllValidIds();
                var validIdsList = string.Join("\n  ", validIds.Select(id => $"'{id}'"));

                errors.Add($"\nInvalid {typeName} reference(s):");
                foreach (var (invalid, path) in invalidIds)
                {
                    // Gives at most three suggestions, each with a similarity of at least 0.5,
                    // best first.
                    var suggestions = FindClosestMatches(invalid, validIds, maxResults: 3, minSimilarity: 0.5f);
                    var pathInfo = string.IsNullOrEmpty(path) ? "" : $" at '{path}'";

                    if (suggestions.Count > 0)
                    {
                        var suggestionText = string.Join(" or ", suggestions.Select(m => $"'{m}'"));
                        errors.Add($"  - '{invalid}'{pathInfo} (did you mean {suggestionText}?)");
                    }
                    else
                    {
                        errors.Add($"  - '{invalid}'{pathInfo}");
                    }
                }
                // The full list of valid IDs follows each type's invalid entries, so the model can
                // pick an exact value.
                errors.Add($"Valid {typeName} references are:\n  {validIdsList}");
            }

            // Report other validation failures
            if (result.IValidatedFailures.Count > 0)
            {
                errors.Add("\nValidation error(s):");
                foreach (var failure in result.IValidatedFailures)
                {
                    errors.Add($"  - {failure}");
                }
            }

            // Report empty list failures (from [AIMustProvideEntries])
            if (result.EmptyListFailures.Count > 0)
            {
                errors.Add("\nEmpty list error(s) - you must provide at least one entry:");
                foreach (var failure in result.EmptyListFailures)
                {
                    errors.Add($"  - {failure}");
                }
            }

            // Report required field failures (from strings without [AllowEmpty])
            if (result.RequiredFieldFailures.Count > 0)
            {
                errors.Add("\nRequired field error(s) - you must provide a value:");
                foreach (var failure in result.RequiredFieldFailures)
                {
                    errors.Add($"  - {failure}");
                }
            }

            errors.Add("\nPlease try again with valid arguments. Fix the issues described above and call the function again.");

            // Sections are joined with newlines, so the reply is a header, then one block per
            // failure kind, then the retry instruction.
            return string.Join("\n", errors);
        }

        /// <summary>
        /// Collects failures across the whole traversal so they can be reported together instead of
        /// stopping at the first one.
        /// </summary>
        private class ValidationResult
        {
            // Dictionary of type name -> list of (invalid ID, path) tuples
            public Dictionary<string, List<(string invalid, string path)>> InvalidIdsByType = new();
            // Dictionary of type name -> sample reference for that type (used to get GetAllValidIds)
            public Dictionary<string, IValidatedReference> SampleReferenceByType = new();
            public List<string> IValidatedFailures = new();
            public List<string> EmptyListFailures = new();
            public List<string> RequiredFieldFailures = new();
        }

        /// <summary>
        /// Checks run in a fixed order, and each matching branch returns early. References come
        /// first, then IValidated, then string lists, collections and finally public members. This
        /// method also changes data in place, removing list entries and nulling or normalizing
        /// members.
        /// </summary>
        private static void ValidateObject(object obj, ValidationResult result, string path = "")
        {
            if (obj == null) return;

            var objType = obj.GetType();

            // Check if it's a ValidatedReference
            if (obj is IValidatedReference validatedRef)
            {
                var typeName = validatedRef.GetReferenceTypeName();

                // Store/update sample reference for this type
                if (!result.SampleReferenceByType.ContainsKey(typeName))
                {
                    // Only the first reference seen for a type is kept as its sample; later ones
                    // are only checked against it.
                    result.SampleReferenceByType[typeName] = validatedRef;
                }

                // Allow empty references (optional fields)
                if (!validatedRef.IsSet())
                {
                    // A reference with a null or empty value is treated as an optional field left
                    // blank and is never reported.
                    return;
                }

                if (!validatedRef.Verify())
                {
                    // Track invalid references grouped by type with their path
                    if (!result.InvalidIdsByType.ContainsKey(typeName))
                    {
                        result.InvalidIdsByType[typeName] = new List<(string, string)>();
                    }
                    result.InvalidIdsByType[typeName].Add((validatedRef.GetValue(), path));
                }

                // The invalid value is recorded together with its path, so the same bad ID at two
                // places is reported twice.
                return; // ValidatedReferences contain no nested IValidated objects
            }

            // Check if it implements IValidated
            if (obj is IValidated validatedObj)
            {
                var error = validatedObj.Validate();
                if (TextUtils.IsSet(error))
                {
                    result.IValidatedFailures.Add(error);
                    // When Validate() reports an error, the object's members are not traversed, so
                    // each failing object gives at most one IValidated message.
                    return;
                }
            }

            // Special case: List<string> of IDs - remove empty strings
            if (obj is List<string> stringList)
            {
                // Remove null, empty, and "null"/"none" entries
                stringList.RemoveAll(x => string.IsNullOrEmpty(x) || IsNullOrNoneString(x));

                // Don't recurse into these strings
                return;
            }

            // Recursively validate all enumerable items
            if (obj is IEnumerable enumerable && !(obj is string))
            {
                // The index also counts null items, so reported paths match the actual positions.
                int index = 0;
                foreach (var item in enumerable)
                {
                    if (item != null)
                    {
                        ValidateObject(item, result, $"{path}[{index}]");
                    }
                    index++;
                }
                return;
            }

            // Recursively validate dictionary values
            if (obj is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (entry.Value != null)
                    {
                        ValidateObject(entry.Value, result, $"{path}[{entry.Key}]");
                    }
                }
                return;
            }

            // Skip primitive types
            if (objType.IsPrimitive || objType.IsEnum || objType == typeof(string) ||
                objType == typeof(DateTime) || objType == typeof(decimal))
            {
                return;
            }
            if (objType.Namespace?.StartsWith("UnityEngine") == true)
            {
                return;
            }

            // Skip PelnoRo types - nothing in PelnoRo assembly can or needs to be validated at this level
            if (objType.Namespace == "PelnoRo")
            {
                return;
            }

            // Skip System.* types (but not System.Collections)
            if (objType.Namespace?.StartsWith("System") == true &&
                !objType.Namespace.StartsWith("System.Collections"))
            {
                // System.Collections types go on to member traversal; other System types are
                // skipped.
                return;
            }

            // Recursively check all properties and fields
            var bindingFlags = BindingFlags.Public | BindingFlags.Instance;

            // Check properties
            foreach (var prop in objType.GetProperties(bindingFlags))
            {
                if (!prop.CanRead) continue;
                // Property getters run here, so any side effects in them happen during validation.
                ValidateMember(obj, prop.GetValue(obj), prop.PropertyType, prop.Name, objType.Name, prop, result, path);
            }

            // Check fields
            foreach (var field in objType.GetFields(bindingFlags))
            {
                ValidateMember(obj, field.GetValue(obj), field.FieldType, field.Name, objType.Name, field, result, path);
            }
        }

        /// <summary>
        /// Applies the per-member attribute rules in order: null/none clearing, non-empty lists,
        /// required strings, ID normalization, sentence endings, then recursion.
        /// </summary>
        private static void ValidateMember(object obj, object value, Type memberType, string memberName, string typeName, MemberInfo member, ValidationResult result, string parentPath)
        {
            // Check if this property should be validated
            if (obj is IValidated validatedObj && !validatedObj.ShouldValidateProperty(memberName))
            {
                return;
            }

            var path = string.IsNullOrEmpty(parentPath) ? memberName : parentPath + "." + memberName;

            // Null out "null"/"none" string values before validation
            if (value is string strVal && IsNullOrNoneString(strVal))
            {
                // The local value is nulled only when the write succeeds, so the required-field
                // check below reports the cleared string.
                if (ReflectionUtils.SetValue(member, obj, null))
                    value = null;
            }

            // Any exception ends all remaining checks for this member without reporting anything.
            try
            {
                // Check for [ExcludeFromSerialization] attribute to determine if this should be LLM-visible
                var excludeAttr = member.GetCustomAttribute<ExcludeFromSerializationAttribute>();
                // A member is model-visible unless it is excluded for Serialization, Both or
                // Invisible.
                var isLLMVisible = excludeAttr == null ||
                                  (excludeAttr.SerializationType != SerializationType.Serialization &&
                                   excludeAttr.SerializationType != SerializationType.Both &&
                                   excludeAttr.SerializationType != SerializationType.Invisible);

                // Check for [AIMustProvideEntries] - list must be non-empty
                var mustProvideEntries = member.GetCustomAttribute<AIMustProvideEntriesAttribute>() != null;
                if (mustProvideEntries)
                {
                    ValidateListNotEmpty(value, path, result);
                }

                // Check for required string fields (LLM-visible strings without [AllowEmpty])
                if (memberType == typeof(string) && isLLMVisible)
                {
                    var allowEmpty = member.GetCustomAttribute<AllowEmptyAttribute>() != null;
                    if (!allowEmpty)
                    {
                        // Whitespace-only strings count as missing, just as null does.
                        ValidateRequiredField(value, path, result);
                    }
                }

                // Check for [TreatAsID] and normalize the value
                var treatAsID = member.GetCustomAttribute<TreatAsIDAttribute>() != null;
                if (treatAsID && value != null)
                {
                    // The normalized value is written back to the member, but the local value
                    // stays the original string for the sentence check and recursion below.
                    NormalizeIdField(obj, value, memberType, member);
                }

                // Check for [VerifySentence] - ensure string ends properly
                var verifySentenceAttr = member.GetCustomAttribute<VerifySentenceAttribute>();
                if (verifySentenceAttr != null && value is string strValue)
                {
                    ValidateSentenceEnding(strValue, path, result);
                }

                // Recursively validate the value
                if (value != null)
                {
                    ValidateObject(value, result, path);
                }
            }
            catch
            {
                // Silently skip properties that can't be validated
            }
        }

        /// <summary>
        /// Normalizes an ID-like string field by filtering invalid characters.
        /// Lowercases, replaces whitespace, - and _ with _, removes chars that aren't a-z, 0-9, or _,
        /// and collapses consecutive _ into one.
        /// </summary>
        private static void NormalizeIdField(object obj, object value, Type memberType, MemberInfo member)
        {
            // Only string and List<string> members are normalized; [TreatAsID] on any other type
            // has no effect.
            if (memberType == typeof(string))
            {
                string s = (string)value;
                string normalized = NormalizeIdString(s);
                if (normalized != s)
                    ReflectionUtils.SetValue(member, obj, normalized);
            }
            else if (memberType == typeof(List<string>))
            {
                var list = (List<string>)value;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] != null)
                    {
                        string normalized = NormalizeIdString(list[i]);
                        // List entries are replaced in place; null entries are kept as they are.
                        if (normalized != list[i])
                            list[i] = normalized;
                    }
                }
            }
        }

        /// <summary>
        /// Filters a string to only contain a-z, 0-9, and _. Whitespace and - become _,
        /// all other characters are removed. Lowercases and collapses consecutive underscores.
        /// </summary>
        public static string NormalizeIdString(string input)
        {
            // Example: " Iron-Sword (Old) " becomes "iron_sword_old". char.IsLetterOrDigit also
            // keeps non-ASCII letters such as 'é'.
            if (string.IsNullOrEmpty(input)) return input;

            var sb = new System.Text.StringBuilder(input.Length);
            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
                else if (char.IsWhiteSpace(c) || c == '-' || c == '_')
                    sb.Append('_');
                // Remove any other characters (periods, quotes, parens, punctuation)
            }

            string result = sb.ToString();
            // Collapse consecutive underscores
            while (result.Contains("__"))
                result = result.Replace("__", "_");
            // The result can be empty, e.g. "!!!" becomes "".
            return result.Trim('_');
        }

        public static void ApplyValidationFixups(object obj)
        {
            // Validate() is called only for its fixes; any error string it returns is dropped
            // here.
            ReflectionTraversal.Traverse(obj, o =>
            {
                if (o is IValidated validatedObj)
                {
                    validatedObj.Validate();
                }
            });
        }

        /// <summary>
        /// Validates an object without removing invalid references.
        /// Returns a list of validation errors found.
        /// Use ApplyValidationFixups separately if you want cleanup.
        /// </summary>
        public static List<string> CleanAndValidate(object obj)
        {
            if (obj == null) return new List<string>();

            var result = new ValidationResult();
            // The root object has an empty path, so failures on top-level members show just the
            // member name.
            ValidateObject(obj, result);

            // Collect all failures
            var allFailures = new List<string>();

            // Handle ValidatedReference type errors grouped by type
            foreach (var kvp in result.InvalidIdsByType)
            {
                var typeName = kvp.Key;
                var invalidIds = kvp.Value;
                var sampleRef = result.SampleReferenceByType[typeName];

                var validIds = sampleRef.GetAllValidIds();
                var refTypeName = sampleRef.GetType().Name;
                // validIdsMessage is attached to every failure of this type.
                var validIdsMessage = validIds.Count > 0
                    ? $"Valid {typeName}s:\n{string.Join("\n", validIds)}"
                    : $"No valid {typeName}s available - ensure game state is initialized.";

                foreach (var (invalid, path) in invalidIds)
                {
                    var pathInfo = string.IsNullOrEmpty(path) ? "" : $" at '{path}'";
                    var suggestions = FindClosestMatches(invalid, validIds, maxResults: 3, minSimilarity: 0.5f);
                    var suggestion = suggestions.Count > 0 ? $" - did you mean '{string.Join("' or '", suggestions)}'?" : "";

                    if (validIds.Count > 0)
                    {
                        allFailures.Add($"Invalid {typeName} reference '{invalid}'{pathInfo} ({refTypeName}){suggestion}. {validIdsMessage}");
                    }
                    else
                    {
                        // When no valid IDs of a type exist, the first invalid reference throws,
                        // and failures gathered so far are not returned.
                        throw new Exception($"Invalid {typeName} reference '{invalid}'{pathInfo} ({refTypeName}). {validIdsMessage}");
                    }
                }
            }

            // Failures come out in a fixed order: references, then IValidated, then empty lists,
            // then required fields.
            allFailures.AddRange(result.IValidatedFailures);
            allFailures.AddRange(result.EmptyListFailures);
            allFailures.AddRange(result.RequiredFieldFailures);

            return allFailures;
        }

        /// <summary>
        /// Validates that a list/collection is not empty when required by [AIMustProvideEntries].
        /// </summary>
        private static void ValidateListNotEmpty(object value, string path, ValidationResult result)
        {
            bool isEmpty = false;

            if (value == null)
            {
                isEmpty = true;
            }
            else if (value is IEnumerable enumerable)
            {
                // Only the first element is read. A non-null value that is not enumerable is never
                // reported as empty.
                var enumerator = enumerable.GetEnumerator();
                isEmpty = !enumerator.MoveNext();
            }

            if (isEmpty)
            {
                result.EmptyListFailures.Add($"'{path}' must have at least one entry but was empty. Please provide at least one item.");
            }
        }

        /// <summary>
        /// Validates that a required string field (without [AllowEmpty]) is not empty/null/whitespace.
        /// </summary>
        private static void ValidateRequiredField(object value, string path, ValidationResult result)
        {
            bool isEmpty = value == null;

            if (!isEmpty && value is string strValue)
            {
                isEmpty = string.IsNullOrWhiteSpace(strValue);
            }

            if (isEmpty)
            {
                result.RequiredFieldFailures.Add($"'{path}' is required but was not assigned.");
            }
        }

        /// <summary>
        /// Validates that a string ends with proper sentence punctuation.
        /// Reports an error if the string appears truncated mid-sentence.
        /// </summary>
        private static void ValidateSentenceEnding(string value, string path, ValidationResult result)
        {
            // Empty text is left to the required-field check rather than reported as truncated.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var trimmed = value.TrimEnd();

            // Indexing is safe because the text has at least one non-whitespace character after
            // trimming.
            var lastChar = trimmed[trimmed.Length - 1];

            // Valid sentence endings
            char[] validEndings = new[] { '.', '!', '?', '"', ')', '\'', '\u2019', '\u201D' };

            if (!validEndings.Contains(lastChar))
            {
                // Only the last 20 characters are quoted, so the message stays short for long
                // text.
                result.IValidatedFailures.Add($"'{path}' appears truncated (ends with \"{trimmed.Substring(Math.Max(0, trimmed.Length - 20))}\"). Your message was cut off mid-sentence. Please provide the complete message ending with proper punctuation.");
            }
        }

        private static List<string> FindClosestMatches(string target, List<string> candidates, int maxResults = 3, float minSimilarity = 0.5f)
        {
            if (candidates == null || candidates.Count == 0)
                return new List<string>();

            // OrderByDescending is stable, so candidates with equal scores keep their original
            // order.
            return candidates
                .Select(candidate => new { Candidate = candidate, Score = StringUtils.StringSimilarity(target, candidate) })
                .Where(x => x.Score >= minSimilarity)
                .OrderByDescending(x => x.Score)
                .Take(maxResults)
                .Select(x => x.Candidate)
                .ToList();
        }

        /// <summary>
        /// Returns true if the string is "null" or "none" (case-insensitive, ignoring trailing punctuation).
        /// </summary>
        private static bool IsNullOrNoneString(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;

            // Trailing punctuation is ignored, so "None." and "null;" match, while "nothing" does
            // not.
            var trimmed = s.TrimEnd('.', ',', '!', '?', ';', ':');
            return trimmed.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("none", StringComparison.OrdinalIgnoreCase);
        }

    }

}
