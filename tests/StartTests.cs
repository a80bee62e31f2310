using System;
using System.IO;
using Xunit;

namespace Tests
{
	public class StartTests
	{
		static readonly object console = new object();

		// runs the start and answers what it printed; Console is the process's, and test classes
		// run in parallel, so one start runs at a time
		internal static string Run(int exitCode, params string[] args)
		{
			var output = new StringWriter();
			lock (console)
			{
				var saved = Console.Out;
				Console.SetOut(output);
				try { Assert.Equal(exitCode, melvimex.Program.Main(args)); }
				finally { Console.SetOut(saved); }
			}
			return output.ToString();
		}

		[Fact]
		public void UnknownCommandPrintsUsage()
		{
			Assert.StartsWith("usage: melvimex", Run(2, "no-such-command"));
		}
	}
}
