/*
 * Plain data classes whose public properties each carry a System.ComponentModel Description giving
 * their meaning and, for many, a range, format or set of allowed values. The classes hold no
 * logic, and nothing here enforces those constraints; they exist only as description text. Some
 * types nest others: Character holds Stats, ItemList holds a list of Item, and two types carry an
 * AILib AIVerb.
 */
using AILib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A static container, so each nested class is named as LLMTestTypes plus its own name.
/// </summary>
public static class LLMTestTypes
{
    public class ColorNumber
    {
        [Description("A color name")]
        public string Color { get; set; }
        [Description("A number")]
        public int Number { get; set; }
    }

    public class Character
    {
        [Description("Character name")]
        public string Name { get; set; }
        [Description("Character class")]
        public string Class { get; set; }
        [Description("Level 1-100")]
        public int Level { get; set; }
        /// <summary>
        /// Stats is a nested object, so a Character has two levels of properties.
        /// </summary>
        [Description("Character stats")]
        public Stats Stats { get; set; }
    }

    public class Stats
    {
        [Description("Strength value")]
        public int Strength { get; set; }
        [Description("Intelligence value")]
        public int Intelligence { get; set; }
    }

    public class ItemList
    {
        /// <summary>
        /// Items has no initializer, so it is null until something assigns a list.
        /// </summary>
        [Description("List of items")]
        public List<Item> Items { get; set; }
    }

    public class Item
    {
        [Description("Item name")]
        public string Name { get; set; }
    }

    public class IntWrapper
    {
        [Description("Integer value")]
        public int Value { get; set; }
    }

    public class BoolWrapper
    {
        [Description("Boolean value")]
        public bool Value { get; set; }
    }

    public class SecretResponse
    {
        [Description("The secret or code")]
        public string Secret { get; set; }
    }

    public class FruitInfo
    {
        [Description("Fruit name")]
        public string Name { get; set; }
        [Description("Fruit color")]
        public string Color { get; set; }
    }

    /// <summary>
    /// Min and Max are ordinary properties of the same object, not enforced bounds; nothing here
    /// compares Value against them.
    /// </summary>
    public class RangeValue
    {
        [Description("Value between min and max")]
        public int Value { get; set; }
        [Description("Minimum allowed")]
        public int Min { get; set; }
        [Description("Maximum allowed")]
        public int Max { get; set; }
    }

    public class EmailResponse
    {
        [Description("A valid email address")]
        public string Email { get; set; }
    }

    public class UrlResponse
    {
        [Description("A valid URL")]
        public string Url { get; set; }
    }

    public class DateResponse
    {
        /// <summary>
        /// Stored as three separate ints rather than a DateTime, so nothing here rejects values
        /// such as month 13 or day 31 in a 30-day month.
        /// </summary>
        [Description("Year (e.g., 2024)")]
        public int Year { get; set; }
        [Description("Month (1-12)")]
        public int Month { get; set; }
        [Description("Day (1-31)")]
        public int Day { get; set; }
    }

    public class PersonInfo
    {
        [Description("Person's full name")]
        public string Name { get; set; }
        [Description("Age in years (0-150)")]
        public int Age { get; set; }
        [Description("Country of residence")]
        public string Country { get; set; }
    }

    public class ProductOrder
    {
        [Description("Product name")]
        public string ProductName { get; set; }
        [Description("Quantity (1-100)")]
        public int Quantity { get; set; }
        /// <summary>
        /// decimal keeps prices such as 19.99 exact in base ten, where a double would round them.
        /// </summary>
        [Description("Unit price in USD (0.01-10000)")]
        public decimal UnitPrice { get; set; }
        [Description("Discount percentage (0-50)")]
        public int DiscountPercent { get; set; }
    }

    public class CoordinateResponse
    {
        /// <summary>
        /// Both coordinates are doubles; the ranges in the descriptions are not checked.
        /// </summary>
        [Description("Latitude (-90 to 90)")]
        public double Latitude { get; set; }
        [Description("Longitude (-180 to 180)")]
        public double Longitude { get; set; }
    }

    public class EnumLikeResponse
    {
        /// <summary>
        /// The allowed values appear only in the description text; Status and Priority are plain
        /// strings, so any text can be stored.
        /// </summary>
        [Description("Status: must be one of 'pending', 'approved', 'rejected'")]
        public string Status { get; set; }
        [Description("Priority: must be one of 'low', 'medium', 'high', 'critical'")]
        public string Priority { get; set; }
    }

    public class PasswordRequirements
    {
        /// <summary>
        /// The character rules live only in the description; Password is an unchecked string.
        /// </summary>
        [Description("Password (8+ chars, must contain uppercase, lowercase, number)")]
        public string Password { get; set; }
    }

    public class MultiConstraintPerson
    {
        [Description("First name (2-50 chars, letters only)")]
        public string FirstName { get; set; }
        [Description("Last name (2-50 chars, letters only)")]
        public string LastName { get; set; }
        [Description("Age (18-120)")]
        public int Age { get; set; }
        /// <summary>
        /// A string keeps a leading zero, as in 0123456789, and holds ten digits that could exceed
        /// int's maximum of 2147483647.
        /// </summary>
        [Description("Phone number (10 digits)")]
        public string Phone { get; set; }
    }

    public class VerbContainerWrapper
    {
        [Description("Container name")]
        public string Name { get; set; }
        /// <summary>
        /// AIVerb comes from AILib, so this wrapper pairs a plain name with a library type.
        /// </summary>
        [Description("The verb")]
        public AIVerb Verb { get; set; }
    }

    /// <summary>
    /// Same shape as VerbContainerWrapper, a name plus an AIVerb, under different descriptions.
    /// </summary>
    public class TestStep
    {
        [Description("Step name")]
        public string Name { get; set; }
        [Description("Step verb")]
        public AIVerb Verb { get; set; }
    }
}
