using System;

/// <summary>
/// A parameterless method DevMenuUI shows as a button. Category is a slash path ("Game/Save") of nested menu
/// groups; groups with a higher priority sort lower.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public class DevCommandAttribute : Attribute
{
    public string DisplayName { get; }
    public string Category { get; }
    public string Description { get; }
    public int? CategoryPriority { get; }
    /// <summary>Position of the command within its group.</summary>
    public int Order { get; }

    public DevCommandAttribute(string name = null, string category = null, string description = null, int priority = 0, int order = 0)
    {
        DisplayName = name;
        Category = category;
        Description = description;
        CategoryPriority = priority;
        Order = order;
    }
}
