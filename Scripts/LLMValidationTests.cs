/*
 * Exercises an ILLM client's validated structured output with ten tests, appending their results
 * under a "Validation" section of the shared summary. Each test sends a prompt through
 * client.Get<T> along with a validate callback, which returns null to accept the parsed object or
 * a message naming the first broken rule. Each test then checks the same constraints again on the
 * returned object through LLMTestBase.Assert. The tests are awaited one after another, so they
 * never overlap and are recorded in source order. Each request is tagged with the model name plus
 * the test name and logged as AILogType.Test.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;

#pragma warning disable SA1600, CS8603, CS8602, CS8625
public static class LLMValidationTests
{
    /// <summary>
    /// llmName only labels the requests, client performs every call, and summary receives the
    /// section heading and each test's outcome through LLMTestBase.
    /// </summary>
    public static async UniTask Run(string llmName, ILLM client, System.Text.StringBuilder summary)
    {
        // Writes the heading before any test runs so that all ten results are grouped under it.
        LLMTestBase.LogSection(summary, "Validation");

        // 1. Simple range validation
        await LLMTestBase.RunTest(summary, "RangeValidation", async () =>
        {
            string prompt = "Return any color and a number between 1-100.";
            var response = await client.Get<LLMTestTypes.ColorNumber>(
                prompt, $"{llmName}:RangeValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    // Bounds are inclusive: 1 and 100 are accepted, while 0 or 101 return the
                    // message.
                    if (obj.Number is < 1 or > 100) return "Number must be 1-100";
                    return null;
                });
            // Rechecks the range after Get returns, so an out-of-range value that still comes back
            // fails the test instead of passing unnoticed.
            LLMTestBase.Assert(response.Number >= 1 && response.Number <= 100, $"Range validation failed, got: {response.Number}");
        });

        // 2. Retry on invalid (number must be even)
        await LLMTestBase.RunTest(summary, "RetryOnInvalid", async () =>
        {
            // The prompt never asks for an even number; only the validator demands it, so an odd
            // answer such as 37 gets "Number must be even".
            string prompt = "Return any number between 1-100.";
            var response = await client.Get<LLMTestTypes.IntWrapper>(
                prompt, $"{llmName}:RetryOnInvalid", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    if (obj.Value % 2 != 0) return "Number must be even";
                    return null;
                });
            LLMTestBase.Assert(response.Value % 2 == 0, $"Expected even number, got: {response.Value}");
        });

        // 3. Date validation (year must be 2024)
        await LLMTestBase.RunTest(summary, "DateValidation", async () =>
        {
            string prompt = "Return a valid date in 2024.";
            var response = await client.Get<LLMTestTypes.DateResponse>(
                prompt, $"{llmName}:DateValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    // Checks run in order and stop at the first failure, so a response of year
                    // 2023, month 13, day 40 reports only the year. Day is bounded by 31 whatever
                    // the month.
                    if (obj.Year != 2024) return "Year must be 2024";
                    if (obj.Month is < 1 or > 12) return "Month must be 1-12";
                    if (obj.Day is < 1 or > 31) return "Day must be 1-31";
                    return null;
                });
            LLMTestBase.Assert(response.Year == 2024, $"Expected year 2024, got: {response.Year}");
            LLMTestBase.Assert(response.Month is >= 1 and <= 12, $"Invalid month: {response.Month}");
            LLMTestBase.Assert(response.Day is >= 1 and <= 31, $"Invalid day: {response.Day}");
        });

        // 4. Complex object validation
        await LLMTestBase.RunTest(summary, "PersonValidation", async () =>
        {
            string prompt = "Return info for a person named 'Alice' who is 25 years old from 'USA'.";
            var response = await client.Get<PersonInfo>(
                prompt, $"{llmName}:PersonValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    // IsNullOrWhiteSpace treats null, empty and whitespace-only names alike as
                    // missing.
                    if (string.IsNullOrWhiteSpace(obj.Name)) return "Name is required";
                    if (obj.Age is < 0 or > 150) return "Age must be 0-150";
                    if (string.IsNullOrWhiteSpace(obj.Country)) return "Country is required";
                    return null;
                });
            LLMTestBase.Assert(!string.IsNullOrWhiteSpace(response.Name), "Name should not be empty");
            LLMTestBase.Assert(response.Age is >= 0 and <= 150, $"Invalid age: {response.Age}");
            LLMTestBase.Assert(!string.IsNullOrWhiteSpace(response.Country), "Country should not be empty");
        });

        // 5. Coordinate validation
        await LLMTestBase.RunTest(summary, "CoordinateValidation", async () =>
        {
            string prompt = "Return coordinates for New York City (approximately 40.7, -74.0).";
            var response = await client.Get<CoordinateResponse>(
                prompt, $"{llmName}:CoordinateValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    // Ranges are inclusive and follow the standard latitude and longitude limits.
                    // Any in-range point is accepted, not only one near 40.7, -74.0.
                    if (obj.Latitude is < -90 or > 90) return "Latitude must be -90 to 90";
                    if (obj.Longitude is < -180 or > 180) return "Longitude must be -180 to 180";
                    return null;
                });
            LLMTestBase.Assert(response.Latitude >= -90 && response.Latitude <= 90, $"Invalid latitude: {response.Latitude}");
            LLMTestBase.Assert(response.Longitude >= -180 && response.Longitude <= 180, $"Invalid longitude: {response.Longitude}");
        });

        // 6. Enum-like validation (status field)
        await LLMTestBase.RunTest(summary, "EnumValidation", async () =>
        {
            // Both arrays are captured by the validator and by the final asserts, so the two
            // checks use the same allowed values.
            string[] validStatuses = { "pending", "approved", "rejected" };
            string[] validPriorities = { "low", "medium", "high", "critical" };
            
            string prompt = "Return Status='approved' and Priority='high'.";
            
            var response = await client.Get<LLMTestTypes.EnumLikeResponse>(
                prompt, $"{llmName}:EnumValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    // ToLower makes the match case-insensitive, so "Approved" passes. A null
                    // Status stays null through ?., which the array never contains, so the message
                    // is returned instead of an exception being thrown.
                    if (!validStatuses.Contains(obj.Status?.ToLower())) 
                        return $"Status must be one of: {string.Join(", ", validStatuses)}";
                    if (!validPriorities.Contains(obj.Priority?.ToLower()))
                        return $"Priority must be one of: {string.Join(", ", validPriorities)}";
                    return null;
                });
            LLMTestBase.Assert(validStatuses.Contains(response.Status?.ToLower()), $"Invalid status: {response.Status}");
            LLMTestBase.Assert(validPriorities.Contains(response.Priority?.ToLower()), $"Invalid priority: {response.Priority}");
        });

        // 7. Business rule validation
        await LLMTestBase.RunTest(summary, "BusinessRuleValidation", async () =>
        {
            string prompt = "Return a product order: ProductName='Widget', Quantity=5, UnitPrice=19.99, DiscountPercent=10.";
            
            var response = await client.Get<LLMTestTypes.ProductOrder>(
                prompt, $"{llmName}:BusinessRuleValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    if (string.IsNullOrWhiteSpace(obj.ProductName)) return "ProductName is required";
                    if (obj.Quantity is < 1 or > 100) return "Quantity must be 1-100";
                    if (obj.UnitPrice is < 0.01m or > 10000m) return "UnitPrice must be 0.01-10000";
                    if (obj.DiscountPercent is < 0 or > 50) return "DiscountPercent must be 0-50";
                    // This cross-field rule runs after the single-field ranges. 25% off with
                    // Quantity 5 is rejected, while the requested 10% with Quantity 5 passes
                    // because the rule only applies above 20%.
                    if (obj.DiscountPercent > 20 && obj.Quantity < 10) 
                        return "Discount > 20% requires quantity >= 10";
                    return null;
                });
            // The asserts recheck only name and quantity; price and discount limits are enforced
            // by the validator alone.
            LLMTestBase.Assert(!string.IsNullOrWhiteSpace(response.ProductName), "ProductName should not be empty");
            LLMTestBase.Assert(response.Quantity is >= 1 and <= 100, $"Invalid quantity: {response.Quantity}");
        });

        // 8. Email format validation
        await LLMTestBase.RunTest(summary, "EmailFormatValidation", async () =>
        {
            var emailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
            string prompt = @"Return a valid email address for 'test@example.com'.";
            
            var response = await client.Get<LLMTestTypes.EmailResponse>(
                prompt, $"{llmName}:EmailFormatValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    // The null-or-blank check comes first, so IsMatch is never handed a null
                    // Email.
                    if (string.IsNullOrWhiteSpace(obj.Email)) return "Email is required";
                    if (!emailRegex.IsMatch(obj.Email)) return "Invalid email format";
                    return null;
                });
            LLMTestBase.Assert(emailRegex.IsMatch(response.Email), $"Invalid email format: {response.Email}");
        });

        // 9. URL format validation
        await LLMTestBase.RunTest(summary, "UrlFormatValidation", async () =>
        {
            string prompt = @"Return a valid URL: 'https://example.com'.";
            
            var response = await client.Get<LLMTestTypes.UrlResponse>(
                prompt, $"{llmName}:UrlFormatValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    if (string.IsNullOrWhiteSpace(obj.Url)) return "URL is required";
                    if (!obj.Url.StartsWith("http://") && !obj.Url.StartsWith("https://"))
                        return "URL must start with http:// or https://";
                    return null;
                });
            LLMTestBase.Assert(response.Url.StartsWith("http://") || response.Url.StartsWith("https://"), $"Invalid URL: {response.Url}");
        });

        // 10. Multi-constraint validation
        await LLMTestBase.RunTest(summary, "MultiConstraintValidation", async () =>
        {
            // Allows only ASCII letters, 2 to 50 of them, and is shared by both name fields: "Jo"
            // passes, while "J" and "Mary-Ann" fail.
            var combinedRegex = new Regex(@"^[a-zA-Z]{2,50}$");
            // Requires exactly ten digits and nothing else: 5551234567 passes, while 555-123-4567
            // fails.
            var phoneRegex = new Regex(@"^\d{10}$");
            
            string prompt = "Return a person: FirstName='John', LastName='Smith', Age=30, Phone='5551234567'.";
            
            var response = await client.Get<LLMTestTypes.MultiConstraintPerson>(
                prompt, $"{llmName}:MultiConstraintValidation", AILogType.Test, images: null, 1024,
                validate: async (obj) =>
                {
                    // ?? "" turns a missing name into an empty string, which fails the regex and
                    // yields the message.
                    if (!combinedRegex.IsMatch(obj.FirstName ?? "")) 
                        return "FirstName must be 2-50 letters only";
                    if (!combinedRegex.IsMatch(obj.LastName ?? ""))
                        return "LastName must be 2-50 letters only";
                    // The lower bound of 18 is stricter than the 0 used in PersonValidation.
                    if (obj.Age is < 18 or > 120) return "Age must be 18-120";
                    if (!phoneRegex.IsMatch(obj.Phone ?? ""))
                        return "Phone must be exactly 10 digits";
                    return null;
                });
            LLMTestBase.Assert(combinedRegex.IsMatch(response.FirstName), $"Invalid first name: {response.FirstName}");
            LLMTestBase.Assert(combinedRegex.IsMatch(response.LastName), $"Invalid last name: {response.LastName}");
            LLMTestBase.Assert(response.Age is >= 18 and <= 120, $"Invalid age: {response.Age}");
            // Phone is coalesced here as in the validator, so a null phone fails the assertion and
            // reports its message.
            LLMTestBase.Assert(phoneRegex.IsMatch(response.Phone ?? ""), $"Invalid phone: {response.Phone}");
        });
    }
}
