/*
 * Compares an expected and an actual value with the given or default comparer, and throws a
 * general Exception naming the mismatched field with both values.
 */
using System;
using System.Collections.Generic;

namespace ElbeLix.EvalKit.Serial.Utils;

internal static class TelegramAssert
{
	public static void Equal<T>(string name, T expected, T actual, IEqualityComparer<T> equalityComparer = null)
	{
        equalityComparer ??= EqualityComparer<T>.Default;
        if (!equalityComparer.Equals(expected, actual))
		{
			throw new Exception($"Unexpected {name}. Expected: {expected}, Actual: {actual}");
		}
	}
}
