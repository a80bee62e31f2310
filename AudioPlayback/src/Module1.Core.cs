using System.Timers;

// the csproj's InternalsVisibleTo item is not generated (GenerateAssemblyInfo is off)
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

// Module1 members called by the core files.
unsafe partial class Module1
{
	// RefCountedTimer's tick (every 10 s while a graph plays or a capture runs): tells the system
	// that the display and the machine are in use, so neither sleeps nor blanks while it lasts.
	internal static void OnTimerElapsed(object sender, ElapsedEventArgs e)
	{
		Kernel32.SetThreadExecutionState(Kernel32.ES_SYSTEM_REQUIRED | Kernel32.ES_DISPLAY_REQUIRED);
	}
}
