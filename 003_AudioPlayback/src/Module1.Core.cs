using System.Timers;

// Module1 members called by the core files.
unsafe partial class Module1
{
	// RefCountedTimer's tick (every 10 s while a graph plays or a capture runs).
	internal static void OnTimerElapsed(object sender, ElapsedEventArgs e)
	{
	}
}
