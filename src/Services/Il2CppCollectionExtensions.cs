/*
 * Moves data between the game's Il2Cpp collections and plain .NET ones. Each ToManaged overload
 * builds a new managed collection, by index for lists and arrays and through the native enumerator
 * for hash sets and dictionaries. A null source gives an empty result instead of an exception. Map
 * applies a projection during the same copy, and Enumerate yields items lazily without copying.
 * ToIl2Cpp and AddRange go the other way, filling a native list from any managed sequence.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SwarmKit.Services;

/// <summary>
/// Conversions between Il2Cpp interop collections and managed ones.
/// </summary>
/// <remarks>
/// Il2Cpp collections such as <see cref="Il2CppSystem.Collections.Generic.List{T}"/>,
/// <see cref="Il2CppSystem.Collections.Generic.HashSet{T}"/> and <see cref="Il2CppArrayBase{T}"/>
/// are interop wrappers whose iteration and indexing differ from BCL collections;
/// these helpers copy them into managed collections and back.
/// </remarks>
public static class Il2CppCollectionExtensions
{
	/// <summary>
	/// Copies the items of an Il2Cpp collection into a managed one.
	/// </summary>
	/// <param name="source">
	/// The Il2Cpp collection; may be <see langword="null"/>.
	/// </param>
	/// <returns>
	/// An empty managed collection is returned for null.
	/// </returns>
	public static List<T> ToManaged<T>(this Il2CppSystem.Collections.Generic.List<T> source)
	{
		var result = new List<T>();

		if (source is null)
		{
			return result;
		}

		// Count is read again on each pass through the interop wrapper, so the loop follows the
		// list's length at that moment.
		for (int i = 0; i < source.Count; i++)
		{
			result.Add(source[i]);
		}

		return result;
	}

	/// <inheritdoc cref="ToManaged{T}(Il2CppSystem.Collections.Generic.List{T})"/>
	public static List<T> ToManaged<T>(this Il2CppSystem.Collections.Generic.HashSet<T> source)
	{
		var result = new List<T>();

		if (source is null)
		{
			return result;
		}

		// A hash set has no indexer, so the native enumerator is driven by hand with MoveNext and
		// Current.
		var enumerator = source.GetEnumerator();

		while (enumerator.MoveNext())
		{
			result.Add(enumerator.Current);
		}

		return result;
	}

	/// <inheritdoc cref="ToManaged{T}(Il2CppSystem.Collections.Generic.List{T})"/>
	public static T[] ToManaged<T>(this Il2CppArrayBase<T> source)
	{
		if (source is null)
		{
			return [];
		}

		// The array is sized from Length up front and filled by index, so a native array of 3
		// items gives a managed array of 3.
		var result = new T[source.Length];

		for (int i = 0; i < source.Length; i++)
		{
			result[i] = source[i];
		}

		return result;
	}

	/// <inheritdoc cref="ToManaged{T}(Il2CppSystem.Collections.Generic.List{T})"/>
	public static Dictionary<TKey, TValue> ToManaged<TKey, TValue>(this Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue> source) where TKey : notnull
	{
		var result = new Dictionary<TKey, TValue>();

		if (source is null)
		{
			return result;
		}

		var enumerator = source.GetEnumerator();

		while (enumerator.MoveNext())
		{
			var current = enumerator.Current;
			// Assigning through the indexer instead of Add means a repeated key would overwrite
			// rather than throw; keys in the native dictionary are unique, so each entry is copied
			// once.
			result[current.Key] = current.Value;
		}

		return result;
	}

	/// <summary>
	/// Copies a managed sequence into a new Il2Cpp list.
	/// </summary>
	/// <returns><see cref="Il2CppSystem.Collections.Generic.List{T}"/> non-null</returns>
	public static Il2CppSystem.Collections.Generic.List<T> ToIl2Cpp<T>(this IEnumerable<T> source)
	{
		var result = new Il2CppSystem.Collections.Generic.List<T>();

		// Unlike the ToManaged overloads, there is no null check here, so a null source throws
		// when it is enumerated; an empty source gives an empty, non-null list.
		foreach (var item in source)
		{
			result.Add(item);
		}

		return result;
	}

	/// <summary>
	/// Appends every item into an existing Il2Cpp list, without a temporary list being created.
	/// </summary>
	public static void AddRange<T>(this Il2CppSystem.Collections.Generic.List<T> target, IEnumerable<T> items)
	{
		// Items are added one at a time, in enumeration order; an empty sequence leaves the target
		// unchanged.
		foreach (var item in items)
		{
			target.Add(item);
		}
	}

	/// <summary>
	/// Projects every item into a new managed list, like LINQ's <c>Select</c>.
	/// </summary>
	/// <param name="selector">
	/// Projection applied to each item in <paramref name="source"/>.
	/// </param>
	/// <inheritdoc cref="ToManaged{T}(Il2CppSystem.Collections.Generic.List{T})"/>
	public static List<TResult> Map<TSource, TResult>(this Il2CppSystem.Collections.Generic.List<TSource> source, Func<TSource, TResult> selector)
	{
		var result = new List<TResult>();

		if (source is null)
		{
			return result;
		}

		for (int i = 0; i < source.Count; i++)
		{
			// The selector runs once per item, in index order; an exception from it propagates,
			// and the partial result is discarded.
			result.Add(selector(source[i]));
		}

		return result;
	}

	/// <inheritdoc cref="Map{TSource, TResult}(Il2CppSystem.Collections.Generic.List{TSource}, Func{TSource, TResult})"/>
	/// <inheritdoc cref="ToManaged{T}(Il2CppSystem.Collections.Generic.List{T})"/>
	public static List<TResult> Map<TSource, TResult>(this Il2CppArrayBase<TSource> source, Func<TSource, TResult> selector)
	{
		var result = new List<TResult>();

		if (source is null)
		{
			return result;
		}

		for (int i = 0; i < source.Length; i++)
		{
			result.Add(selector(source[i]));
		}

		return result;
	}

	/// <summary>
	/// Yields items of an Il2Cpp list straight from a foreach as a managed IEnumerable<typeparamref name="T"/>.
	/// </summary>
	/// <remarks>
	/// Evaluated lazily; a <see langword="null"/> source yields nothing.
	/// </remarks>
	public static IEnumerable<T> Enumerate<T>(this Il2CppSystem.Collections.Generic.List<T> source)
	{
		// Because this is an iterator, the null check runs only when enumeration starts, not when
		// Enumerate is called.
		if (source is null)
		{
			yield break;
		}

		// Count is read again at each step, so items added to the native list during enumeration
		// are also yielded, and removals shorten the walk.
		for (int i = 0; i < source.Count; i++)
		{
			yield return source[i];
		}
	}

	/// <inheritdoc cref="Enumerate{T}(Il2CppSystem.Collections.Generic.List{T})"/>
	public static IEnumerable<T> Enumerate<T>(this Il2CppArrayBase<T> source)
	{
		if (source is null)
		{
			yield break;
		}

		for (int i = 0; i < source.Length; i++)
		{
			yield return source[i];
		}
	}

	/// <summary>
	/// <see cref="Il2CppInterop.Runtime.Il2CppType.Of{T}"/>, so mod authors
	/// don't need the Il2CppInterop namespace.
	/// </summary>
	public static Il2CppSystem.Type TypeOf<T>() => Il2CppType.Of<T>();
}
