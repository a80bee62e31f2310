/*
 * Runs the DVD writer library against a drive that is only a folder. Each test makes a fresh
 * temporary folder with a drive subfolder and points MELVIMEX_DRIVES at it, and Dispose clears the
 * variable and deletes everything. The burn test drives the creator through addMovie,
 * createMenuData, buildMenu, setupLinks and write under a drive lock, then reads the titles,
 * overlay and DISC.txt written into VIDEO_TS. Other tests check cancellation, overlay scaling,
 * drive-selection retries and lock refusals, and call the native map and vector helpers in Module1
 * directly through pointers.
 */
extern alias dvd;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using melvimex.DiscCreator;
using Xunit;
using DVD = dvd::melvimex.DVDWriter;
using DeviceHandle = dvd::DeviceHandle;
using QfTree = dvd::QfTree;
using RhHandle = dvd::RhHandle;
using RqVector = dvd::RqVector;
using RrItem = dvd::RrItem;
using SfNode = dvd::SfTree.SfNode;

namespace Tests
{
	// inside the namespace: 003's own global Module1 is visible to the tests too
	using Module1 = dvd::Module1;

	/// <summary>
	/// Classes in one xUnit collection run one after another, which matters here because
	/// MELVIMEX_DRIVES is process-wide and each test rewrites it.
	/// </summary>
	[Collection("DiscDrives")]
	public unsafe class DVDWriterTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own random folder.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string drive;

		public DVDWriterTests()
		{
			drive = Path.Combine(temp, "drive");
			Directory.CreateDirectory(drive);
			// The library finds its drives through this variable; a test can set it empty to have
			// no drive, or delete the folder to have a drive without media.
			Environment.SetEnvironmentVariable("MELVIMEX_DRIVES", drive);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("MELVIMEX_DRIVES", null);
			Directory.Delete(temp, true);
		}

		/// <summary>
		/// Random bytes seeded by the size, so a given size always yields the same content; the
		/// titles on the disc are later compared byte for byte with these files.
		/// </summary>
		string Movie(string name, int size)
		{
			var bytes = new byte[size];
			new Random(size).NextBytes(bytes);
			string path = Path.Combine(temp, name);
			File.WriteAllBytes(path, bytes);
			return path;
		}

		/// <summary>
		/// Always writes overlay.png, so a second call overwrites the first; the blank image only
		/// needs a size to be scaled from.
		/// </summary>
		string Png(int width, int height)
		{
			string path = Path.Combine(temp, "overlay.png");
			using (var image = new Bitmap(width, height)) image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			return path;
		}

		/// <summary>
		/// Every button sits at y 400 and is 100x40; colorIndex picks one of the template's two
		/// ColorSets, so index 0 shows up in DISC.txt as FF0000 00FF00 0000FF.
		/// </summary>
		static MenuTemplate.Button Button(int x, int colorIndex)
		{
			return new MenuTemplate.Button { Bounds = new Rectangle(x, 400, 100, 40), OverlayColorIndex = colorIndex };
		}

		static MenuTemplate Template(string overlay)
		{
			var colors = new[]
			{
				new MenuTemplate.ColorSet { color1 = Color.Red, color2 = Color.Lime, color3 = Color.Blue },
				new MenuTemplate.ColorSet { color1 = Color.White, color2 = Color.Black, color3 = Color.Yellow },
			};
			// The top menu's Play button uses colour set 0 and its Chapter button colour set 1;
			// the chapter menu offers three chapter slots plus Top, Prev and Next.
			return new MenuTemplate
			{
				Top = new MenuTemplate.TopMenu { Overlay = new MenuTemplate.Overlay { File = overlay, Colors = colors }, Play = Button(10, 0), Chapter = Button(200, 1) },
				Chapter = new MenuTemplate.ChapterMenu
				{
					Overlay = new MenuTemplate.Overlay { File = overlay, Colors = colors },
					Chapters = new List<MenuTemplate.Button> { Button(10, 0), Button(120, 0), Button(230, 0) },
					Top = Button(340, 1), Prev = Button(450, 1), Next = Button(560, 1),
				},
			};
		}

		[Fact]
		public void BurnsMoviesMenusAndLinksIntoTheDriveFolder()
		{
			string first = Movie("first.mpg", 150000), second = Movie("second.mpg", 90000), background = Movie("background.mpg", 1000);
			ILibrary library = new DVD.LibraryProxy();
			library.initialize("en");
			var drives = library.Drives.ToList();
			Assert.Single(drives);
			Assert.NotNull(drives[0].MediaCapacity);
			var progress = new List<double>();
			string scaled;
			// The lock and creator are disposed before uninitialize, and the scaled overlay path
			// is read while the creator is still alive, so its removal on dispose can be checked
			// afterwards.
			using (var driveLock = drives[0].Lock)
			using (var creator = library.createCreator())
			{
				creator.VolumeLabel = "HOLIDAY";
				creator.IsNtsc = true;
				creator.OnProgress = progress.Add;
				((IDVDCreator)creator).RepeatMode = RepeatMode.RepeatAll;
				Assert.True(creator.addMovie(first));
				Assert.True(creator.addMovie(new[] { second }));
				// A missing file is refused with false and adds no title, so the disc ends up with
				// two titles.
				Assert.False(creator.addMovie(Path.Combine(temp, "missing.mpg")));
				// linkedMovieIndex counts from zero: { 1, 0 } makes the chapter page's buttons
				// lead to title 2 and then title 1.
				var menu = creator.createMenuData(Template(Png(1280, 720)), background, new[] { new ChapterBgInfo { file = background, linkedMovieIndex = new[] { 1, 0 } } });
				creator.buildMenu(menu);
				creator.setupLinks();
				creator.write(driveLock);
				scaled = ((DVD.MenuDataProxy)menu).Top.Overlay.ImageFile;
			}
			library.uninitialize();

			// Progress ends at exactly 1.0; the Zip pairs each value with the next, so every step
			// must be non-decreasing.
			Assert.Equal(1.0, progress.Last());
			Assert.True(progress.Zip(progress.Skip(1), (a, b) => a <= b).All(x => x));
			Assert.False(File.Exists(scaled));
			string disc = Path.Combine(drive, "VIDEO_TS");
			Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(disc, "TITLE01_0.mpg")));
			Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(disc, "TITLE02_0.mpg")));
			// The 1280x720 overlay is scaled to the NTSC frame of 720x480.
			using (var overlay = new Bitmap(Path.Combine(disc, "MENU01_OVERLAY.png"))) Assert.Equal(new Size(720, 480), overlay.Size);
			var text = File.ReadAllLines(Path.Combine(disc, "DISC.txt"));
			Assert.Contains("DVD-Video \"HOLIDAY\", NTSC", text);
			Assert.Contains("first play: menu 0", text);
			// With RepeatAll each title chains to the next, and the last one back to the first.
			Assert.Contains("title 1: TITLE01_0.mpg; then title 2", text);
			Assert.Contains("title 2: TITLE02_0.mpg; then title 1", text);
			Assert.Contains("menu 0 (TopMenu): background MENU00_BACKGROUND.mpg, overlay MENU00_OVERLAY.png", text);
			Assert.Contains("  button 10,400 100x40 colours FF0000 00FF00 0000FF -> title 1", text);
			Assert.Contains("  button 200,400 100x40 colours FFFFFF 000000 FFFF00 -> menu 1", text);
			// Takes every line after the chapter menu's header. Only two chapter buttons appear,
			// one per linked movie, even though the template has three slots; then Top leads to
			// menu 0, and Prev and Next both lead to menu 1.
			var page = text.SkipWhile(l => !l.StartsWith("menu 1 ")).Skip(1).ToList();
			Assert.Equal(new[] { "-> title 2", "-> title 1", "-> menu 0", "-> menu 1", "-> menu 1" }, page.Select(l => l.Substring(l.IndexOf("->"))));
		}

		[Fact]
		public void CancelStopsTheBurn()
		{
			ILibrary library = new DVD.LibraryProxy();
			using (var driveLock = library.Drives.Single().Lock)
			using (var creator = library.createCreator())
			{
				// The cancel check answers true from the start, so write stops and reports the
				// cancellation through ProxyException.IsCancelled.
				creator.IsCancelled = () => true;
				creator.addMovie(Movie("first.mpg", 1000));
				var e = Assert.Throws<DVD.ProxyException>(() => creator.write(driveLock));
				Assert.True(e.IsCancelled);
			}
		}

		[Theory]
		[InlineData(true, 480)]
		[InlineData(false, 576)]
		public void OverlaysAreScaledToTheVideoFrame(bool ntsc, int height)
		{
			using (var creator = new DVD.LibraryProxy().createCreator())
			{
				creator.IsNtsc = ntsc;
				var chapter = new ChapterBgInfo { file = "background.mpg", linkedMovieIndex = new[] { 0 } };
				// Both chapter entries come from one template overlay, so they share one scaled
				// overlay object, while the top menu gets its own scaled file.
				var menu = (DVD.MenuDataProxy)creator.createMenuData(Template(Png(1280, 720)), "background.mpg", new[] { chapter, chapter });
				Assert.Same(menu.Chapters[0].Overlay, menu.Chapters[1].Overlay);
				Assert.NotEqual(menu.Top.Overlay.ImageFile, menu.Chapters[0].Overlay.ImageFile);
				foreach (var file in new[] { menu.Top.Overlay.ImageFile, menu.Chapters[0].Overlay.ImageFile })
				{
					// Each scaled PNG is 720 wide, with 480 lines for NTSC and 576 for PAL.
					using (var image = new Bitmap(file)) Assert.Equal(new Size(720, height), image.Size);
				}
			}
		}

		[Fact]
		public void SelectDeviceRetriesFiveTimesThenFailsAndFindsADriveThatComesUpMeanwhile()
		{
			var clock = Stopwatch.StartNew();
			// device is a local of this method, so its address stays valid while the lambda below
			// uses it.
			DeviceHandle device = default(DeviceHandle);
			DeviceHandle* pointer = &device;
			// Only one drive exists, so index 3 never appears; SelectDevice keeps retrying for at
			// least 950 ms before it throws error 5.
			var e = Assert.Throws<DVD.AuthorScriptException>(() => Module1.SelectDevice(pointer, 3));
			Assert.True(clock.ElapsedMilliseconds >= 950);
			Assert.Equal("AuthorScript error 5: no drive at index 3", e.Message);
			Assert.False(e.IsCancelled);

			// With the variable empty, no drive is found until the thread restores it after 300
			// ms. The retries in SelectDevice then pick it up and write 1 into device.value.
			Environment.SetEnvironmentVariable("MELVIMEX_DRIVES", "");
			var later = new Thread(() => { Thread.Sleep(300); Environment.SetEnvironmentVariable("MELVIMEX_DRIVES", drive); });
			later.Start();
			Module1.SelectDevice(pointer, 0);
			later.Join();
			Assert.Equal((nint)1, device.value);
		}

		[Theory]
		[InlineData("WRITE_PROTECTED", DriveLockException.Code.WriteProtected)]
		[InlineData("INCOMPATIBLE", DriveLockException.Code.MediaIncompatible)]
		[InlineData(null, DriveLockException.Code.MediaNotPresent)]
		public void LockRefusesMediaItCannotWrite(string mark, DriveLockException.Code code)
		{
			// The drive is listed before the marker is placed. A WRITE_PROTECTED or INCOMPATIBLE
			// file in the folder, or no folder at all, makes Lock throw with the matching code.
			IDrive target = new DVD.LibraryProxy().Drives.Single();
			if (mark == null) Directory.Delete(drive);
			else File.WriteAllText(Path.Combine(drive, mark), "");
			Assert.Equal(code, Assert.Throws<DriveLockException>(() => target.Lock).ErrorCode);
		}

		static int Height(SfNode* node)
		{
			// Counts nodes down the longest path; a node flagged isnil ends a path with height 0.
			return node->isnil != 0 ? 0 : 1 + Math.Max(Height((SfNode*)node->left), Height((SfNode*)node->right));
		}

		[Fact]
		public void TitleMapKeepsKeysFindsLowerBoundsAndStaysBalanced()
		{
			RhHandle map;
			Module1.InitRhHandle(&map);
			var tree = (QfTree*)&map;
			// Inserts the 128 even keys 0 to 254, each with value key × 10; inserting key 8 again
			// returns false and leaves the size at 128.
			for (int key = 0; key < 256; key += 2) Assert.True(Module1.InsertQfPair(tree, key, key * 10));
			Assert.False(Module1.InsertQfPair(tree, 8, 0));
			Assert.Equal(128u, Module1.GetQfSize(tree));
			for (int key = 0; key < 255; key++)
			{
				SfNode* node = Module1.FindQfNode(tree, &key);
				// FindQfNode gives the first key not below the one asked for: key 3 finds 4, whose
				// value is 40, and (3 + 1) / 2 × 20 = 40.
				Assert.Equal((key + 1) / 2 * 20, node->pair.value);
			}
			int past = 255;
			// Past the largest key no element matches, and the node returned reads 1 through
			// GetSgBytes.
			Assert.Equal(1, *Module1.GetSgBytes(Module1.FindQfNode(tree, &past)));
			// GetQfTail leads to the smallest key and GetQfHead to the largest.
			Assert.Equal(0, (*Module1.GetQfTail(tree))->pair.key);
			Assert.Equal(254, (*Module1.GetQfHead(tree))->pair.key);
			// 128 keys need 8 levels when perfectly balanced; the tree may be at most twice that,
			// 16.
			Assert.True(Height(*Module1.GetQfRoot(tree)) <= 2 * 8);
			Module1.DestroyQf(tree);
		}

		[Fact]
		public void ButtonVectorFillsIndexesAndClears()
		{
			RqVector vector = default(RqVector);
			RqVector* buttons = &vector;
			RrItem blank = default(RrItem);
			blank.link = 7;
			// Resizing to zero elements returns false; resizing to 3 returns true and makes room
			// for three items.
			Assert.False(Module1.ResizeRq(buttons, 0));
			Assert.True(Module1.ResizeRq(buttons, 3));
			// MoveRr fills three items from first with copies of blank and returns the end, which
			// becomes last, so the count reads 3.
			buttons->last = (nint)Module1.MoveRr(buttons, (RrItem*)buttons->first, 3, &blank);
			Module1.GetRrAt(buttons, 2)->menu = 4;
			Assert.Equal(3u, Module1.GetRqCount(buttons));
			Assert.Equal(new[] { 7, 7, 7 }, Enumerable.Range(0, 3).Select(i => ((RrItem*)buttons->first)[i].link));
			Assert.Equal(4, ((RrItem*)buttons->first)[2].menu);
			// Index 3 equals the count and is rejected with ArgumentException.
			Assert.Throws<ArgumentException>(() => Module1.GetRrAt(buttons, 3));
			// ClearRq leaves the vector empty, with a size of 0.
			Module1.ClearRq(buttons);
			Assert.True(Module1.IsRqEmpty(buttons));
			Assert.Equal(0u, Module1.GetRqSize(buttons));
		}
	}
}
