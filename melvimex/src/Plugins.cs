/*
 * The plugins command: starts the engine (Engine.initialize) on a hidden window of the host's
 * own (the device's and the sound output's), which finds the
 * plug-ins in its own assembly and in the plugins folder beside it, and lists them: file sources
 * with the extensions they open, text sources, effects with their CharCode and category, and
 * captors. WithEngine runs a job between the engine's start and stop (with the host's cache
 * folder set, in the temporary folder; once the engine has started it checks the integrated
 * codec's registry entries, as a host does); the engine's classes name WPF types, so where WPF does
 * not load (Mono) the start fails and that is what it prints.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AudioPlayback;

namespace melvimex
{
	public static class Plugins
	{
		public const string Usage =
			"  plugins  start the engine and list the plug-ins it found (needs WPF)\n";

		public static int Run(string[] args)
		{
			return WithEngine("plugins", () =>
			{
				foreach (FileSourcePluginFactory p in Engine.FileSourcePluginList)
					Console.WriteLine("file source  {0,-32} {1}", p.Info.Name, String.Join(" ", p.ExtList));
				foreach (TextSourcePluginFactory p in Engine.TextSourcePluginList)
					Console.WriteLine("text source  {0}", p.Info.Name);
				foreach (EffectPluginFactory p in Engine.VisualEffectPluginList)
					Console.WriteLine("effect       {0,-32} {1,-24} {2}", p.Info.Name, p.charCode, p.Category != null ? p.Category.Name : "-");
				foreach (CaptorPluginFactory p in Engine.CaptorPluginList)
					Console.WriteLine("captor       {0}", p.Info.Name);
				return 0;
			});
		}

		/// <summary>
		/// Starts the engine, runs the job and stops the engine. A type that cannot be loaded
		/// because WPF is missing is reported in one line, with what could not be loaded.
		/// </summary>
		internal static int WithEngine(string command, Func<int> job)
		{
			System.Windows.Forms.Form window = new System.Windows.Forms.Form();	// never shown
			try
			{
				// the host's cache folder (resized stills)
				Engine.setCashDir(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvimex-cache")).FullName);
				Render.FromProgramFolder(() => { Engine.initialize(window.Handle); return 0; });	// its first graph loads Graph's level correction by relative path
				CheckRegistry();
				LoadEngineEffects();
				return job();
			}
			catch (Exception exc) when (MissingWpf(exc) != null)
			{
				Console.WriteLine("{0}: the engine needs WPF, which does not load here: {1}", command, MissingWpf(exc).Message);
				return 1;
			}
			finally
			{
				Engine.uninitialize();
				window.Dispose();
			}
		}

		// its own method: checkRegistry names a WPF Window, which must fail inside WithEngine's try
		static void CheckRegistry()
		{
			IntegratedCodecManager.checkRegistry(null);
		}

		// TransitionHelper's transform and every transition (each kept once made) load their effect
		// files by relative path: made once, from the program's folder, so a render makes none
		public static void LoadEngineEffects()
		{
			Render.FromProgramFolder(() =>
			{
				RuntimeHelpers.RunClassConstructor(typeof(TransitionHelper).TypeHandle);
				foreach (TransitionData data in TransitionData.In.Concat(TransitionData.Out))
					_ = data.Transition;
				return 0;
			});
		}

		static Exception MissingWpf(Exception exc)
		{
			for (Exception e = exc; e != null; e = e.InnerException)
			{
				if ((e is TypeLoadException || e is FileNotFoundException || e is FileLoadException)
					&& (e.Message.Contains("Presentation") || e.Message.Contains("WindowsBase") || e.Message.Contains("System.Xaml")))
					return e;
				ReflectionTypeLoadException types = e as ReflectionTypeLoadException;
				Exception loader = types == null ? null : types.LoaderExceptions.Select(MissingWpf).FirstOrDefault(l => l != null);
				if (loader != null)
					return loader;
			}
			return null;
		}
	}
}
