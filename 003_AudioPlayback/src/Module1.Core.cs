using System.Timers;

// the csproj's InternalsVisibleTo item is not generated (GenerateAssemblyInfo is off)
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

// Module1 members called by the core files.
unsafe partial class Module1
{
	// RefCountedTimer's tick (every 10 s while a graph plays or a capture runs).
	internal static void OnTimerElapsed(object sender, ElapsedEventArgs e)
	{
	}
}
