/*
 * Formats bytes as uppercase hexadecimal text, with optional leading-zero trimming and an optional
 * 0x prefix.
 */
using System;

namespace ElbeLix.EvalKit.Serial.Utils;

internal static class HexConvert
{
	public static string ToHex(byte value)
	{
		Span<byte> span = stackalloc byte[1];
		span[0] = value;
		return ToHex(span, false, true);
	}

	public static string ToHex(ReadOnlySpan<byte> bytes, bool skipZeros = false, bool addPrefix = false)
	{
		// Remove leading zeros, that are not required
		if (skipZeros)
		{
			// Only whole zero bytes are dropped: {00, 0A} gives "0A", and all-zero or empty input
			// gives "0".
			while (bytes.Length > 0 && bytes[0] == 0)
				bytes = bytes.Slice(1, bytes.Length - 1);
		}

		var result = bytes.Length > 0
			? Convert.ToHexString(bytes)
			: "0";

		if (addPrefix) result = "0x" + result;

		return result;
	}

}
