using System;
using System.Reflection;

public static class ReflectionUtils
{
    /// <summary>
    /// Writes value to a field or writable property of obj. Returns false when the member cannot
    /// be written or the value does not fit its type.
    /// </summary>
    public static bool SetValue(MemberInfo member, object obj, object value)
    {
        try
        {
            switch (member)
            {
                case FieldInfo field when !field.IsInitOnly && !field.IsLiteral:
                    field.SetValue(obj, value);
                    return true;
                case PropertyInfo prop when prop.CanWrite:
                    prop.SetValue(obj, value);
                    return true;
                default:
                    return false;
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (TargetException)
        {
            return false;
        }
    }
}
