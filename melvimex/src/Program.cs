/*
 * The program's start: it does the host program's part and no more. Each typed command creates
 * the real classes and sets one job going.
 */
using System;

namespace melvimex
{
	public static class Program
	{
		/// <summary>
		/// Part of this text is queried rather than fixed: QuickTimeWMV.Usage() asks the QuickTime
		/// and WMV encoders for their formats, presets and codecs.
		/// </summary>
		static readonly string Usage =
			"usage: melvimex <command> [arguments]\n" +
			"  check    run the framework check (DotNetCheck)\n" +
			Burn.Usage + "\n" +
			Save.Usage + "\n" +
			Open.Usage + "\n" +
			Capture.Usage + "\n" +
			Plugins.Usage + Render.Usage + Export.Usage + QuickTimeWMV.Usage() + "\n" +
			Play.Usage;

		public static int Main(string[] args)
		{
			// With no arguments the command is null, which reaches the default case, so the usage
			// is printed and the exit code is 0.
			string command = args.Length > 0 ? args[0] : null;
			try
			{
				switch (command)
				{
					case "check":
						// Prints whatever DotNetCheck.check returns, and the command exits 0
						// either way.
						Console.WriteLine("check returned {0}", DotNetCheck.check(null));
						return 0;
					case "burn":
						return Burn.Run(args);
					case "save":
						return Save.Run(args);
					case "open":
						return Open.Run(args);
					case "capture":
						return Capture.Run(args);
					case "plugins":
						return Plugins.Run(args);
					case "render":
						return Render.Run(args);
					case "export":
						return Export.Run(args);
					case "play":
						return Play.Run(args);
					default:
						Console.WriteLine(Usage);
						// An unknown command exits with 2, like the commands' own usage errors.
						return command == null ? 0 : 2;
				}
			}
			catch (AudioPlayback.NotSupportedFileException exc)
			{
				// A NotSupportedFileException, such as Render.OpenClip's for a missing file or one
				// no plug-in reads, prints only its message; any other exception prints in full.
				Console.WriteLine("{0}: {1}", command, exc.Message);
				return 1;
			}
			catch (Exception exc)
			{
				Console.WriteLine("{0} failed: {1}", command, exc);
				return 1;
			}
		}
	}
}
