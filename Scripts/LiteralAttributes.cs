using System;

/// <summary>
/// Specifies that the field/property can be null (will not be validated as required).
/// Optional fields must be explicitly marked with this attribute.
/// </summary>
public class NotRequiredAttribute : System.Attribute
{
}


/// <summary>
/// Unlike NotRequiredAttribute, these markers limit their targets, and none of them allows classes.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
public class VerifySentenceAttribute : System.Attribute { }

/// <summary>
/// With no AttributeUsage this may be placed on any target, but it may be applied only once per
/// target.
/// </summary>
public class DoesntNeedResponseFromAIAttribute : System.Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class AIMustProvideEntriesAttribute : System.Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class AllowEmptyAttribute : System.Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class TreatAsIDAttribute : System.Attribute { }
