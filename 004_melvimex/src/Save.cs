/*
 * The save command: builds a timeline of the files named on the command line (one simple graph
 * per file, placed one after another) and saves it as a project file through Graph.save, which
 * writes on the dispatcher of the host's WPF Application (ProjectFileWriter's XML).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using AudioPlayback;

namespace melvimex
{
	static class Save
	{
		public const string Usage =
			"  save     <project> <file>... [--size WxH]\n" +
			"           save a timeline of the files, one after another, as a project file (needs WPF)";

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

		internal static Graph BuildTimeline(IList<string> files, int width, int height)
		{
			Graph timeline = Graph.createTimelineGraph();
			timeline.Width = width;
			timeline.Height = height;
			long start = 0;
			for (int i = 0; i < files.Count; i++)
			{
				Graph clip = Graph.createSimpleFileSourceGraph(Path.GetFullPath(files[i]), null, false);
				timeline.AddInput(clip, start, i);
				start += clip.ActualDuration;
			}
			return timeline;
		}

		public static int Run(string[] args)
		{
			var files = new List<string>();
			int width = 1280, height = 720;
			for (int i = 1; i < args.Length; i++)
			{
				if (args[i] == "--size" && i + 1 < args.Length)
				{
					string[] size = args[++i].Split('x');
					width = int.Parse(size[0]);
					height = int.Parse(size[1]);
				}
				else files.Add(args[i]);
			}
			if (files.Count < 2) { Console.WriteLine("usage: melvimex\n" + Usage); return 2; }
			string project = Path.GetFullPath(files[0]);
			files.RemoveAt(0);
			return OnWpfThread(() =>
			{
				Graph timeline = BuildTimeline(files, width, height);
				string root = Path.GetDirectoryName(project) + Path.DirectorySeparatorChar;
				using (ProjectFileWriter writer = new ProjectFileWriter(project, ReleaseId, root))
				{
					timeline.save(writer);
				}
				Console.WriteLine("saved a timeline of {0} clip(s) to {1}", timeline.GetInputCount(), project);
				return 0;
			});
		}
	}
}
