using System;
using System.IO;
using Xunit;

namespace Tests
{
	public class StartTests
	{
		static string Run(params string[] args)
		{
			var output = new StringWriter();
			var saved = Console.Out;
			Console.SetOut(output);
			try { melvimex.Program.Main(args); }
			finally { Console.SetOut(saved); }
			return output.ToString();
		}

		[Fact]
		public void UnknownCommandPrintsUsage()
		{
			Assert.StartsWith("usage: melvimex", Run("no-such-command"));
		}
	}
}
