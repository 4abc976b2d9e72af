using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace ElbeLix.EvalKit.Serial.Utils;

/// <summary>
/// Contains generic utilities to work with spans of unmanaged data.
/// </summary>
internal static class MemoryUtils
{
	/// <summary>
	/// Removes the specified amount of common data from the beginning of the span. Note: In order for this method to be savely usable with structs, it is restricted to unmanaged data.
	/// </summary>
	/// <param name="span">The span to modify.</param>
	/// <param name="count">The amount of times to remove <code>default</code></param>
	/// <returns><code>True</code> if the specified amount of common data was at the beginning of the span, <code>False</code> otherwise.</returns>
	public static bool TryRemoveLeadingDefaults<T>(ref ReadOnlySpan<T> span, int count, IEqualityComparer<T> equalityComparer = null) where T : unmanaged
	{
		// For numeric T, default is zero, so this strips leading zero elements.
		return TryRemoveLeading(ref span, default(T), count, equalityComparer);
	}

	/// <summary>
	/// Removes the specified amount of the passed value from the beginning of the span. Note: In order for this method to be savely usable with structs, it is restricted to unmanaged data.
	/// </summary>
	/// <param name="span">The span to modify.</param>
	/// <param name="remove">The value which is to be removed from the beginning of the span.</param>
	/// <param name="count">The amount of times to remove the value.</param>
	/// <returns><code>True</code> if the specified amount of common data was at the beginning of the span, <code>False</code> otherwise.</returns>
	public static bool TryRemoveLeading<T>(ref ReadOnlySpan<T> span, [DisallowNull] T remove, int count, IEqualityComparer<T> equalityComparer = null) where T : unmanaged
	{
		// A null comparer falls back to the default equality for T.
		equalityComparer ??= EqualityComparer<T>.Default;

		// The span is too short to hold count values. It is left unchanged.
		if (count > span.Length)
		{
			return false;
		}

		// Every element is checked before slicing, so a mismatch returns false and leaves the span
		// untouched.
		for (int i = 0; i < count; i++)
		{
			if (!equalityComparer.Equals(span[i], remove))
			{
				return false;
			}
		}

		// Example: [0, 0, 5] with count 2 becomes [5]. A count of zero returns true and leaves the
		// span unchanged.
		span = span.Slice(count, span.Length - count);

		return true;
	}
}
