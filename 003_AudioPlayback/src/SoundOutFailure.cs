using System;

internal sealed class SoundOutFailure
{
	private Exception cause;

	public SoundOutFailure(Exception cause)
	{
		this.cause = cause;
	}

	public object Fail(object state)
	{
		throw new AudioPlayback.CriticalError("Error in DSSoundOut", cause);
	}
}
