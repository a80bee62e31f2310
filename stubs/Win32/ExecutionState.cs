/*
 * Stand-in for the Win32 call SetThreadExecutionState (kernel32.dll), which tells the system that
 * the display or the machine is in use so that neither sleeps. There is no idle timer here: it
 * keeps the continuous flags and answers the state held before, as the
 * call does (ES_CONTINUOUS flags stay until replaced; without it a request only resets the timers).
 */
internal static class Kernel32
{
	public const uint ES_SYSTEM_REQUIRED = 0x00000001;
	public const uint ES_DISPLAY_REQUIRED = 0x00000002;
	public const uint ES_CONTINUOUS = 0x80000000;

	static uint state = ES_CONTINUOUS;

	public static uint SetThreadExecutionState(uint flags)
	{
		uint previous = state;
		if ((flags & ES_CONTINUOUS) != 0)
		{
			state = flags;
		}
		return previous;
	}
}
