using System;

/// <summary>
/// Marks a class whose [DevCommand] methods DevMenuUI lists.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class DevCommandsAttribute : Attribute
{
}
