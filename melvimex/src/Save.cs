/*
 * The save command: starts the engine, builds the timeline the render command builds of the files
 * and options named on the command line, and saves it as a project file through Graph.save, which
 * writes on the dispatcher of the host's WPF Application (ProjectFileWriter's XML).
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using AudioPlayback;

namespace melvimex
{
	static class Save
	{
		public const string Usage =
			"  save     <project> [render options] <file>...\n" +
			"           start the engine and save the timeline render builds as a project file (needs WPF)";

		// names the program that wrote the project (the Release attribute of <Project>)
		const string ReleaseId = "melvimex";

		// The host is a WPF application: its main thread is STA and owns the Application's dispatcher,
		// on which Graph.save and the text sources work. The job runs there.
		internal static int OnWpfThread(Func<int> job)
		{
			int result = 1;
			ExceptionDispatchInfo error = null;
			Thread thread = new Thread(() =>
			{
				try { result = InApplication(job); }
				catch (Exception exc) { error = ExceptionDispatchInfo.Capture(exc); }
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			if (error != null) error.Throw();
			return result;
		}

		static int InApplication(Func<int> job)
		{
			if (System.Windows.Application.Current == null)
				new System.Windows.Application();
			return job();
		}

		public static int Run(string[] args)
		{
			if (args.Length < 3) { Console.WriteLine("usage: melvimex\n" + Usage); return 2; }
			string project = Path.GetFullPath(args[1]);
			return Plugins.WithEngine("save", () => OnWpfThread(() =>
			{
				Graph timeline = Render.Build(Render.Parse(args, 2, new Render.Timeline()));
				string root = Path.GetDirectoryName(project) + Path.DirectorySeparatorChar;
				using (ProjectFileWriter writer = new ProjectFileWriter(project, ReleaseId, root))
				{
					timeline.save(writer);
				}
				Console.WriteLine("saved a timeline of {0} clip(s) to {1}", timeline.GetInputCount(), project);
				return 0;
			}));
		}
	}
}
