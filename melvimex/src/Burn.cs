/*
 * The burn command: finds the disc-writer libraries ([Library] classes) in the assemblies beside
 * the program, picks the one named on the command line (e.g. bd or dvd), locks the drive (index or
 * folder), and burns the movie files with a menu built from the arguments: a top menu with play and
 * chapter buttons, chapter pages of up to ButtonsPerPage chapter buttons with top/prev/next/first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using melvimex.DiscCreator;

namespace melvimex
{
	static class Burn
	{
		public const string Usage =
			"  burn     <library> <drive> <movie>... [--drives f1;f2] [--label text] [--eject] [--skip-menu]\n" +
			"           [--ntsc] [--menu-bg movie] [--chapter-bg movie] [--overlay png]\n" +
			"           burn the movies with menus to the drive (index or folder) with the disc library\n" +
			"           (bd, dvd); --drives sets MELVIMEX_DRIVES, the drive folders; Ctrl+C cancels";

		/// <summary>
		/// Caps the chapter buttons on one chapter page; further movies spill onto more pages.
		/// </summary>
		const int ButtonsPerPage = 6;

		/// <summary>
		/// Lazy: assemblies load one by one until the caller stops, so FirstOrDefault in Run loads
		/// only up to the first match. A ReflectionTypeLoadException still yields the types that
		/// did load, with nulls for the rest, hence the null test; any other load failure skips
		/// that file.
		/// </summary>
		static IEnumerable<Type> Libraries()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			foreach (string file in Directory.GetFiles(folder, "*.dll"))
			{
				Type[] types;
				try { types = Assembly.LoadFrom(file).GetTypes(); }
				catch (ReflectionTypeLoadException exc) { types = exc.Types; }
				catch (Exception) { continue; }
				foreach (Type type in types)
					if (type != null && type.IsDefined(typeof(LibraryAttribute), false) && typeof(ILibrary).IsAssignableFrom(type))
						yield return type;
			}
		}

		static MenuTemplate.Button Button(int x, int y, string overlay)
		{
			// Every button is 200 by 60 with its top-left at (x, y), using color set 0 of the
			// overlay.
			return new MenuTemplate.Button { Position = new Point(x, y), Bounds = new Rectangle(x, y, 200, 60), OverlayImage = overlay, OverlayColorIndex = 0 };
		}

		static MenuTemplate Template(int chapter_buttons, string overlay_file)
		{
			MenuTemplate.Overlay overlay = null;
			if (overlay_file != null)
				overlay = new MenuTemplate.Overlay { File = overlay_file, Colors = new[] { new MenuTemplate.ColorSet { color1 = Color.White, color2 = Color.Yellow, color3 = Color.Red } } };
			var chapters = new List<MenuTemplate.Button>();
			// Chapter buttons step 100 to the right from 60, so six buttons sit at x 60, 160, 260,
			// 360, 460 and 560.
			for (int i = 0; i < chapter_buttons; i++) chapters.Add(Button(60 + i * 100, 200, overlay_file));
			return new MenuTemplate
			{
				Top = new MenuTemplate.TopMenu { Overlay = overlay, Play = Button(60, 300, overlay_file), Chapter = Button(60, 380, overlay_file) },
				Chapter = new MenuTemplate.ChapterMenu
				{
					Overlay = overlay, Chapters = chapters, Top = Button(60, 400, overlay_file),
					Prev = Button(260, 400, overlay_file), Next = Button(460, 400, overlay_file), First = Button(660, 400, overlay_file),
				},
			};
		}

		public static int Run(string[] args)
		{
			var options = new Dictionary<string, string>();
			var positional = new List<string>();
			// args[0] is the command word itself. The three flags take no value; any other option
			// takes the next argument, and one left last with no value is dropped. Example: burn
			// bd 0 a.mp4 --label X gives positional bd, 0, a.mp4 and --label X.
			for (int i = 1; i < args.Length; i++)
			{
				if (!args[i].StartsWith("--")) positional.Add(args[i]);
				else if (args[i] == "--eject" || args[i] == "--skip-menu" || args[i] == "--ntsc") options[args[i]] = "";
				else if (i + 1 < args.Length) options[args[i]] = args[++i];
			}
			// A library, a drive and at least one movie are required; exit code 2 signals usage, 1
			// failure and 0 success.
			if (positional.Count < 3) { Console.WriteLine("usage: melvimex\n" + Usage); return 2; }
			if (options.ContainsKey("--drives")) Environment.SetEnvironmentVariable("MELVIMEX_DRIVES", options["--drives"]);
			string name = positional[0].ToLowerInvariant();
			List<string> movies = positional.Skip(2).ToList();

			// Matching is a case-insensitive substring of the assembly name or the full type name;
			// the first match in file order wins.
			Type type = Libraries().FirstOrDefault(t => t.Assembly.GetName().Name.ToLowerInvariant().Contains(name) || t.FullName.ToLowerInvariant().Contains(name));
			if (type == null) { Console.WriteLine("no disc library named {0}", positional[0]); return 1; }
			var library = (ILibrary)Activator.CreateInstance(type);
			string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			// The invariant culture reports iv, which is mapped to en.
			library.initialize(lang == "iv" ? "en" : lang);
			try
			{
				List<IDrive> drives = library.Drives.ToList();
				int index;
				// A number picks a drive by index, and an out-of-range index gives null; anything
				// else matches a drive whose text starts with the folder's full path followed by a
				// space. A folder named with digits alone is therefore taken as an index.
				IDrive drive = int.TryParse(positional[1], out index)
					? drives.ElementAtOrDefault(index)
					: drives.FirstOrDefault(d => d.ToString().StartsWith(Path.GetFullPath(positional[1]) + " "));
				if (drive == null)
				{
					Console.WriteLine("no drive {0}; drives: {1}", positional[1], String.Join(", ", drives));
					return 1;
				}
				Console.WriteLine("library {0}, drive {1}, media capacity {2}", type.FullName, drive, drive.MediaCapacity?.ToString() ?? "none");
				IDriveLock drive_lock;
				try { drive_lock = drive.Lock; }
				catch (DriveLockException exc)
				{
					Console.WriteLine("cannot lock the drive: {0} ({1})", exc.ErrorCode, exc.Message);
					return 1;
				}
				bool cancelled = false;
				// Cancelling the event keeps the process alive; the flag is polled through
				// IsCancelled, and the handler is removed in the finally.
				ConsoleCancelEventHandler on_cancel = (sender, e) => { e.Cancel = true; cancelled = true; };
				Console.CancelKeyPress += on_cancel;
				try
				{
					// The creator is disposed before the lock; an early return inside still
					// disposes both, unhooks the handler and uninitializes the library.
					using (drive_lock)
					using (ICreator creator = library.createCreator())
					{
						string value;
						creator.VolumeLabel = options.TryGetValue("--label", out value) ? value : "MELVIMEX";
						creator.Eject = options.ContainsKey("--eject");
						creator.SkipMenuOnFirstPlay = options.ContainsKey("--skip-menu");
						creator.IsNtsc = options.ContainsKey("--ntsc");
						creator.OnProgress = p => Console.WriteLine("progress {0:0.000}", p);
						creator.OnMessage = m => Console.WriteLine("message: {0}", m);
						creator.IsCancelled = () => cancelled;
						foreach (string movie in movies)
							if (!creator.addMovie(movie)) { Console.WriteLine("movie not added: {0}", movie); return 1; }

						string top_bg = options.TryGetValue("--menu-bg", out value) ? value : movies[0];
						string chapter_bg = options.TryGetValue("--chapter-bg", out value) ? value : top_bg;
						var pages = new List<ChapterBgInfo>();
						// One page per six movies: 14 movies give pages 0-5, 6-11 and 12-13, all
						// on the chapter background.
						for (int first = 0; first < movies.Count; first += ButtonsPerPage)
							pages.Add(new ChapterBgInfo { file = chapter_bg, linkedMovieIndex = Enumerable.Range(first, Math.Min(ButtonsPerPage, movies.Count - first)).ToArray() });
						options.TryGetValue("--overlay", out value);
						IMenuData menu = creator.createMenuData(Template(Math.Min(ButtonsPerPage, movies.Count), value), top_bg, pages);
						creator.buildMenu(menu);
						creator.setupLinks();
						creator.write(drive_lock);
					}
				}
				catch (LibraryError exc)
				{
					Console.WriteLine(exc.IsCancelled ? "burn cancelled" : "burn failed: " + exc.Message);
					return 1;
				}
				finally { Console.CancelKeyPress -= on_cancel; }
				Console.WriteLine("burned {0} movies to {1}", movies.Count, drive);
				return 0;
			}
			finally { library.uninitialize(); }
		}
	}
}
