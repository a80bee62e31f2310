/*
 * The host's contract with the disc-writer libraries (Blu-ray and DVD-Video). A library marks its
 * entry class with [Library]; the host finds it by that attribute, initialises it, lists its
 * drives, locks one, and drives an ICreator through movies, menus, links and the write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace melvimex.DiscCreator
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class LibraryAttribute : Attribute { }

	public interface ILibrary
	{
		void initialize(string lang_code);
		void uninitialize();
		IEnumerable<IDrive> Drives { get; }
		ICreator createCreator();
	}

	public interface IDrive
	{
		IDriveLock Lock { get; }
		ulong? MediaCapacity { get; }
	}

	public interface IDriveLock : IDisposable { }

	public interface IMenuData { }

	public interface ICreator : IDisposable
	{
		string VolumeLabel { get; set; }
		bool Eject { get; set; }
		bool SkipMenuOnFirstPlay { get; set; }
		bool IsNtsc { get; set; }
		Action<string> OnMessage { get; set; }
		Action<double> OnProgress { get; set; }
		Func<bool> IsCancelled { get; set; }
		bool addMovie(string movie_file);
		bool addMovie(IEnumerable<string> streams);
		IMenuData createMenuData(MenuTemplate menu_template, string top_bg_movie, IEnumerable<ChapterBgInfo> chapter_bg_movies);
		void buildMenu(IMenuData data);
		void setupLinks();
		void write(IDriveLock drive_lock);
	}

	/// <summary>What a DVD-Video creator adds: where each title goes when it ends.</summary>
	public interface IDVDCreator
	{
		RepeatMode RepeatMode { get; set; }
	}

	public enum RepeatMode
	{
		None = 0,
		RepeatEach = 1,
		RepeatAll = 2,
	}

	/// <summary>A chapter menu page: its background movie and the movies its buttons link to.</summary>
	public struct ChapterBgInfo
	{
		public string file;
		public int[] linkedMovieIndex;
	}

	public sealed class MenuTemplate
	{
		public sealed class Button
		{
			public Point Position { get; set; }
			public Rectangle Bounds { get; set; }
			public string OverlayImage { get; set; }
			public int OverlayColorIndex { get; set; }
		}

		public struct ColorSet
		{
			public Color color1;
			public Color color2;
			public Color color3;
		}

		public sealed class Overlay
		{
			public string File { get; set; }
			public ColorSet[] Colors { get; set; }
		}

		public sealed class TopMenu
		{
			public Overlay Overlay { get; set; }
			public Button Play { get; set; }
			public Button Chapter { get; set; }
		}

		public sealed class ChapterMenu
		{
			public Overlay Overlay { get; set; }
			public List<Button> Chapters { get; set; }
			public Button Top { get; set; }
			public Button Prev { get; set; }
			public Button Next { get; set; }
			public Button First { get; set; }
		}

		public TopMenu Top { get; set; }
		public ChapterMenu Chapter { get; set; }
	}

	public class LibraryError : Exception
	{
		public LibraryError(string message, Exception inner) : base(message, inner) { }
		public bool IsCancelled { get; set; }
	}

	public sealed class DriveLockException : LibraryError
	{
		public enum Code
		{
			Unknown,
			WriteProtected,
			MediaIncompatible,
			MediaNotPresent,
		}

		public DriveLockException(Code code, Exception inner) : base(inner.Message, inner) { ErrorCode = code; }

		public Code ErrorCode { get; private set; }
	}
}
