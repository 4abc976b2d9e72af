namespace ElbeLix.EvalKit.Serial.Utils;

/// <summary>
/// Provides methods to convert between decimal and Binary-Coded Decimal (BCD) representations.
/// </summary>
internal static class BcdNumber
{
	/// <summary>
	/// Converts a decimal value (0–99) to its Binary-Coded Decimal (BCD) representation.
	/// </summary>
	/// <param name="value">The decimal value to convert, which must be between 0 and 99.</param>
	/// <returns>
	/// A byte where the upper nibble contains the tens digit and the lower nibble contains the units digit.
	/// </returns>
	/// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="value"/> is greater than 99.</exception>
	public static byte ConvertToBcd(byte value)
	{
		// Two decimal digits, one per nibble, are all a byte can hold.
		if (value > 99)
			throw new ArgumentOutOfRangeException(
				nameof(value),
				$"{nameof(value)} is {value}, which is bigger than the maximal value that can be converted to BCD format (99)");

		// Example: 42 splits into tens 4 and units 2.
		var tensDigit = (byte)(value / 10);
		var unitsDigit = (byte)(value % 10);

		// Tens go into the upper nibble, so 42 becomes 0x42.
		return (byte)((tensDigit << 4) | unitsDigit);
	}

	/// <summary>
	/// Converts a Binary-Coded Decimal (BCD) value to its equivalent decimal representation.
	/// </summary>
	/// <param name="value">The BCD value to convert.</param>
	/// <returns>
	/// A byte representing the decimal equivalent of the BCD value.
	/// </returns>
	/// <exception cref="ArgumentException">
	/// Thrown if one of the nibbles in <paramref name="value"/> is greater than 9,
	/// which is invalid in BCD representation.
	/// </exception>
	public static byte ConvertFromBcd(byte value)
	{
		var upperNibbleValue = (byte)(value >> 4);
		var lowerNibbleValue = (byte)(value & 0x0f);

		// A nibble of 10 to 15 has no decimal digit, so a value such as 0x1A is rejected.
		if (upperNibbleValue > 9 || lowerNibbleValue > 9)
			throw new ArgumentException(
				$"One of the nibbles of {nameof(value)} (value {value}) is bigger than the maximal value a BCD nibble can hold (9). {nameof(upperNibbleValue)} is {upperNibbleValue}, {nameof(lowerNibbleValue)} is {lowerNibbleValue}",
				nameof(value));

		// Example: 0x42 gives 4 * 10 + 2 = 42. The largest possible result is 99.
		return (byte)(upperNibbleValue * 10 + lowerNibbleValue);
	}
}
