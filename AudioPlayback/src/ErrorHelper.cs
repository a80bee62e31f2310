/*
 * Turns a negative HRESULT into an exception. Two codes map to dedicated types and all others map
 * to NormalError. A non-negative value throws nothing and hits Debug.Assert(false).
 */
using System;

internal class ErrorHelper
{
	public static void ThrowForHResult(int hr, string message)
	{
		ThrowForHResult(hr, message, null);
	}

	public static void ThrowForHResult(int hr, string message, Exception inner)
	{
		if (hr < 0) {
			// ToString("X") prints a negative int in two's-complement form, so E_OUTOFMEMORY
			// appears as 0x8007000E.
			message = message + "\nHRESULT = 0x" + hr.ToString("X");

			// E_OUTOFMEMORY
			if (hr == unchecked((int)0x8007000E)) {
				throw new OutOfMemoryException(message, inner);
			}
			// D3DERR_OUTOFVIDEOMEMORY
			if (hr == unchecked((int)0x8876017C)) {
				throw new AudioPlayback.VRAMOutOfMemoryException(message, inner);
			}
			throw new AudioPlayback.NormalError(message, inner);
		}
		AudioPlayback.Debug.Assert(false);
	}
}
