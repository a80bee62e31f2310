/*
 * Tests the BD writer through its command line and its library, each against a drive stood in by a
 * folder. Every test gets its own random temporary folder, and the constructor points
 * MELVIMEX_DRIVES at its "drive" subfolder without creating it, so each test decides whether media
 * is present. Dispose deletes the whole folder afterwards.
 */
extern alias bd;
using System;
using System.IO;
using System.Linq;
using melvimex.DiscCreator;
using bd::melvimex.BDWriter;
using Xunit;

namespace Tests
{
	[Collection("DiscDrives")]
	public class BDWriterTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string drive;

		public BDWriterTests()
		{
			// Left uncreated on purpose: a test that never creates it expects MediaNotPresent when
			// locking.
			drive = Path.Combine(dir, "drive");
			Directory.CreateDirectory(dir);
			Environment.SetEnvironmentVariable("MELVIMEX_DRIVES", drive);
		}

		public void Dispose() { Directory.Delete(dir, true); }

		string Movie(string name)
		{
			File.WriteAllBytes(Path.Combine(dir, name), new byte[] { 1, 2, 3 });
			return Path.Combine(dir, name);
		}

		[Fact]
		public void BurnWritesTheAuthoredDiscIntoTheDriveFolder()
		{
			Directory.CreateDirectory(drive);
			string output = StartTests.Run(0, "burn", "bd", drive, Movie("a.mp4"), Movie("b.m2ts"), "--label", "TRIP");
			// Keeps only lines starting with "progress " (9 characters) and parses the number that
			// follows.
			var progress = output.Split('\n').Where(l => l.StartsWith("progress ")).Select(l => double.Parse(l.Substring(9))).ToList();
			Assert.Equal(0.0, progress.First());
			Assert.Equal(1.0, progress.Last());
			// Equal to its own sorted copy, so progress never goes backwards.
			Assert.Equal(progress.OrderBy(p => p), progress);
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(drive, "BDMV", "STREAM", "00001.m2ts")));
			string disc = File.ReadAllText(Path.Combine(drive, "disc.txt"));
			Assert.Contains("Blu-ray disc \"TRIP\"", disc);
			Assert.Contains("first play: menu 0", disc);
			Assert.Contains("button chapter 2 at 160,200, overlay none -> title 1", disc);
		}

		[Fact]
		public unsafe void ProgressIsSmoothedAcrossStagesAndRestarts()
		{
			bd::ProgressState state;
			bd::Module1.InitializeProgressState(&state);
			Assert.Equal(0.0, bd::Module1.ComputeOverallProgress(&state, 0.0, 1, 2), 9);
			// Stage 1 of 2 at 0.6 is expected to give 0.1 overall.
			Assert.Equal(0.6 / 3 / 2, bd::Module1.ComputeOverallProgress(&state, 0.6, 1, 2), 9);
			// the stage restarts: what the first pass covered stays, the new pass weighs 2/3 of it
			Assert.Equal(1.0 / 3 / 2 + 0.3 * 2 / 3 / 3 / 2, bd::Module1.ComputeOverallProgress(&state, 0.3, 1, 2), 9);
			// Starting stage 2 of 2 means the first half is done.
			Assert.Equal(0.5, bd::Module1.ComputeOverallProgress(&state, 0.0, 2, 2), 9);
		}

		[Theory]
		[InlineData(null, DriveLockException.Code.MediaNotPresent)]
		[InlineData("WRITE_PROTECTED", DriveLockException.Code.WriteProtected)]
		[InlineData("INCOMPATIBLE", DriveLockException.Code.MediaIncompatible)]
		public void LockingADriveWithoutWritableMediaGivesItsCode(string mark, DriveLockException.Code code)
		{
			if (mark != null)
			{
				Directory.CreateDirectory(drive);
				File.WriteAllText(Path.Combine(drive, mark), "");
			}
			// Single also checks that exactly one drive is found from the setting.
			IDrive d = new LibraryProxy().Drives.Single();
			Assert.Null(d.MediaCapacity);
			Assert.Equal(code, Assert.Throws<DriveLockException>(() => d.Lock).ErrorCode);
		}

		[Fact]
		public void CancelAndFailureAreToldApart()
		{
			Directory.CreateDirectory(drive);
			ILibrary library = new LibraryProxy();
			using (var drive_lock = library.Drives.Single().Lock)
			using (var creator = library.createCreator())
			{
				// With cancellation always reported, an added movie still succeeds and a missing
				// file still fails as an error. Only write is expected to report the cancel.
				creator.IsCancelled = () => true;
				creator.addMovie(Movie("a.mp4"));
				var failed = Assert.ThrowsAny<LibraryError>(() => creator.addMovie(Path.Combine(dir, "missing.mp4")));
				Assert.False(failed.IsCancelled);
				Assert.Contains("missing.mp4", failed.Message);
				Assert.True(Assert.ThrowsAny<LibraryError>(() => creator.write(drive_lock)).IsCancelled);
			}
		}
	}
}
