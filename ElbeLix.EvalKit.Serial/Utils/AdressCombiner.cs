namespace ElbeLix.EvalKit.Serial.Utils;

/// <summary>
/// Provides functionality to combine a board address and a parameter address.
/// </summary>
public static class AdressCombiner
{
	/// <summary>
	/// Combines the board address and the parameter address.
	/// </summary>
	/// <param name="boardAddress">The board address represented as a byte array.</param>
	/// <param name="parameterAddress">The parameter address represented as a byte array.</param>
	/// <param name="ignoreBoardAddress">
	/// Determines whether the board address should be ignored during the combination.
	/// </param>
	/// <returns>
	/// A combined address (byte array):
	/// If <paramref name="ignoreBoardAddress"/> is <c>true</c>, only the <paramref name="parameterAddress"/> is returned;
	/// otherwise, the element-wise sum of the two addresses is returned, with the shorter
	/// array effectively padded with zeros.
	/// </returns>
	public static byte[] Combine(byte[] boardAddress, byte[] parameterAddress, bool ignoreBoardAddress = false)
	{
		if (ignoreBoardAddress)
		{
			// Returns the caller's own array, not a copy.
			return parameterAddress;
		}

		// Bytes add with wraparound and no carry, so board 10 00 and address F5 20 give 05 20. The
		// shorter array counts as zero-padded.
		var combinedAddress = new byte[Math.Max(boardAddress.Length, parameterAddress.Length)];
		for (var i = 0; i < combinedAddress.Length; i++)
		{
			if (i < boardAddress.Length)
			{
				combinedAddress[i] += boardAddress[i];
			}

			if (i < parameterAddress.Length)
			{
				combinedAddress[i] += parameterAddress[i];
			}
		}

		return combinedAddress;
	}
}
