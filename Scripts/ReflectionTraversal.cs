using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Provides reflection-based traversal of object graphs.
/// </summary>
public static class ReflectionTraversal
{
	/// <summary>
	/// Traverses an object graph using reflection.
	/// </summary>
	/// <param name="root">The root object to start traversal from.</param>
	/// <param name="visitor">Action to invoke for each object found. Return false to skip the object's children.</param>
	public static void Traverse(object root, Func<object, bool> visitor)
	{
		if (root == null)
		{
			return;
		}

		// Identity is tracked by reference so objects that override Equals, or two distinct but
		// equal lists, are still each visited once and cycles terminate.
		var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
		TraverseRecursive(root, visitor, visited);
	}

	/// <summary>
	/// Traverses an object graph using reflection with a simple visitor.
	/// </summary>
	/// <param name="root">The root object to start traversal from.</param>
	/// <param name="visitor">Action to invoke for each object found.</param>
	public static void Traverse(object root, Action<object> visitor)
	{
		Traverse(
			root,
			obj =>
			{
				visitor(obj);
				return true;
			});
	}

	/// <summary>
	/// Traverses an object graph and finds all objects of a specific type.
	/// </summary>
	/// <typeparam name="T">The type to search for.</typeparam>
	/// <param name="root">The root object to start traversal from.</param>
	/// <returns>List of all objects of type T found in the object graph.</returns>
	public static List<T> FindAll<T>(object root) where T : class
	{
		var results = new List<T>();
		Traverse(
			root,
			obj =>
			{
				if (obj is T typed)
				{
					results.Add(typed);
				}

				return true;
			});
		return results;
	}

	/// <summary>
	/// Traverses an object graph and finds all objects matching a predicate.
	/// </summary>
	/// <param name="root">The root object to start traversal from.</param>
	/// <param name="predicate">Predicate to filter objects.</param>
	/// <returns>List of all matching objects found in the object graph.</returns>
	public static List<object> FindAll(object root, Func<object, bool> predicate)
	{
		var results = new List<object>();
		Traverse(
			root,
			obj =>
			{
				if (predicate(obj))
				{
					results.Add(obj);
				}

				return true;
			});
		return results;
	}

	/// <summary>
	/// Recursive traversal helper.
	/// </summary>
	private static void TraverseRecursive(object obj, Func<object, bool> visitor, HashSet<object> visited)
	{
		if (obj == null)
		{
			return;
		}

		Type type = obj.GetType();

		// Skip value types and strings (no circular references possible).
		if (!type.IsValueType && type != typeof(string))
		{
			if (visited.Contains(obj))
			{
				return;
			}

			visited.Add(obj);
		}

		// Invoke visitor - if it returns false, don't traverse into this object.
		if (!visitor(obj))
		{
			return;
		}

		// Skip primitive types and common value types.
		if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal))
		{
			return;
		}

		// Skip common Unity types to avoid deep traversal into game-specific structures.
		if (type.Namespace?.StartsWith("UnityEngine") ?? false)
		{
			return;
		}

		// Skip System types (let the visitor see them but don't traverse into them).
		if ((type.Namespace?.StartsWith("System") ?? false) && !type.Namespace.StartsWith("System.Collections"))
		{
			return;
		}

		// Handle enumerable collections (arrays, lists, sets, etc.).
		if (obj is IEnumerable enumerable and not string and not IDictionary)
		{
			foreach (object item in enumerable)
			{
				if (item != null)
				{
					TraverseRecursive(item, visitor, visited);
				}
			}

			return;
		}

		// Handle dictionaries specially (traverse values).
		if (obj is IDictionary dictionary)
		{
			foreach (object value in dictionary.Values)
			{
				if (value != null)
				{
					TraverseRecursive(value, visitor, visited);
				}
			}

			return;
		}

		// Reflect over all public instance fields and properties.
		BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

		// Traverse properties.
		foreach (PropertyInfo prop in type.GetProperties(flags))
		{
			// Indexed properties also pass this check, and their GetValue call throws without
			// index arguments, which the catch below absorbs.
			if (!prop.CanRead)
			{
				continue;
			}

			try
			{
				object value = prop.GetValue(obj);
				TraverseRecursive(value, visitor, visited);
			}
			catch
			{
				// Some properties might throw exceptions when accessed; skip them.
			}
		}

		// Traverse fields.
		foreach (FieldInfo field in type.GetFields(flags))
		{
			try
			{
				object value = field.GetValue(obj);
				TraverseRecursive(value, visitor, visited);
			}
			catch
			{
				// Some fields might throw exceptions when accessed; skip them.
			}
		}
	}

	/// <summary>
	/// Reference equality comparer for cycle detection.
	/// </summary>
	private class ReferenceEqualityComparer : IEqualityComparer<object>
	{
		/// <summary>
		/// Compares with the object operator, which is reference comparison because both parameters
		/// are typed as object.
		/// </summary>
		public new bool Equals(object x, object y)
		{
			return x == y;
		}

		public int GetHashCode(object obj)
		{
			// Uses the identity hash so it agrees with the reference comparison above even when a
			// type overrides GetHashCode.
			return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
		}

		public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
	}
}
