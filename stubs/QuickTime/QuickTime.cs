/*
 * Stand-in for QuickTime (QTML start-up, the movie toolbox and its media handlers, and the session
 * licence service; outside libraries not had here), as far as the engine's QuickTime export calls
 * it. A movie file is written as it is built, as a run of chunks: a 4-byte tag, a 4-byte payload
 * length, the payload (little-endian ints):
 *   "trak" track id, width, height           (a sound track has width and height 0)
 *   "mdia" track id, media type, time scale
 *   "smpl" track id, duration, byte count, then the sample's bytes as given
 * Calls answer 0 (no error). A session licence is never granted: the request always answers
 * LicenseRefused and hands back no licence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static unsafe class NQTML
{
	public static short InitializeQTML(int flags)
	{
		return 0;
	}

	public static void TerminateQTML()
	{
	}

	/// <summary>A zero-filled block, freed by NQT.HPDisposePtr.</summary>
	public static void* NewPtrSysClear(uint size)
	{
		byte* p = (byte*)Marshal.AllocHGlobal((IntPtr)(long)Math.Max(size, 1u));
		for (uint i = 0; i < size; i++)
			p[i] = 0;
		return p;
	}
}

internal static unsafe class NErrors
{
	public static short EnterMovies()
	{
		return 0;
	}

	public static void ExitMovies()
	{
	}
}

internal static unsafe class NMediaHandlers
{
	public static short CloseComponent(void* component)
	{
		return 0;
	}
}

internal static unsafe class NQTLic
{
	public const short LicenseRefused = -2;

	public static short QTRequestSessionLicense(LicenseHandle** license)
	{
		*license = null;
		return LicenseRefused;
	}

	public static void QTReleaseSessionLicense(LicenseHandle* license)
	{
	}
}

internal static unsafe class NQT
{
	sealed class Movie
	{
		public FileStream file;
		public int trackCount;
	}

	sealed class Track
	{
		public Movie movie;
		public int id;
	}

	sealed class Media
	{
		public Track track;
	}

	public static void QTShutdown()
	{
	}

	public static void HPDisposePtr(void* p)
	{
		if (p != null)
			Marshal.FreeHGlobal((IntPtr)p);
	}

	/// <summary>Creates (or replaces) the movie file at path.</summary>
	public static short CreateMovie(string path, short* res_ref_num, MovieHandle*** movie)
	{
		Movie m = new Movie();
		m.file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
		*movie = (MovieHandle**)newHandle(m);
		*res_ref_num = 1;
		return 0;
	}

	public static TrackHandle** AddTrack(MovieHandle** movie, int width, int height)
	{
		Movie m = target<Movie>(movie);
		Track t = new Track();
		t.movie = m;
		t.id = ++m.trackCount;
		chunk(m, "trak", t.id, width, height);
		return (TrackHandle**)newHandle(t);
	}

	public static MediaHandle** AddMedia(TrackHandle** track, uint media_type, int time_scale)
	{
		Track t = target<Track>(track);
		Media d = new Media();
		d.track = t;
		chunk(t.movie, "mdia", t.id, (int)media_type, time_scale);
		return (MediaHandle**)newHandle(d);
	}

	/// <summary>Appends one sample of size bytes lasting duration units of the media's time scale.</summary>
	public static short AddSample(MediaHandle** media, byte* data, int size, int duration)
	{
		Media d = target<Media>(media);
		byte[] bytes = new byte[size];
		if (size > 0)
			Marshal.Copy((IntPtr)data, bytes, 0, size);
		chunk(d.track.movie, "smpl", bytes, d.track.id, duration, size);
		return 0;
	}

	public static short CloseMovie(MovieHandle** movie)
	{
		Movie m = target<Movie>(movie);
		if (m.file != null) {
			m.file.Dispose();
			m.file = null;
		}
		return 0;
	}

	public static void ReleaseMovie(MovieHandle** movie)
	{
		CloseMovie(movie);
		freeHandle(movie);
	}

	public static void ReleaseTrack(TrackHandle** track)
	{
		freeHandle(track);
	}

	public static void ReleaseMedia(MediaHandle** media)
	{
		freeHandle(media);
	}

	static void chunk(Movie m, string tag, params int[] values)
	{
		chunk(m, tag, new byte[0], values);
	}

	static void chunk(Movie m, string tag, byte[] tail, params int[] values)
	{
		m.file.Write(Encoding.ASCII.GetBytes(tag), 0, 4);
		m.file.Write(BitConverter.GetBytes(values.Length * 4 + tail.Length), 0, 4);
		foreach (int v in values)
			m.file.Write(BitConverter.GetBytes(v), 0, 4);
		m.file.Write(tail, 0, tail.Length);
	}

	// A handle is a pointer to a block that holds a GCHandle of the object behind it.
	static void* newHandle(object o)
	{
		IntPtr* p = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
		*p = GCHandle.ToIntPtr(GCHandle.Alloc(o));
		return p;
	}

	static T target<T>(void* handle) where T : class
	{
		return (T)GCHandle.FromIntPtr(*(IntPtr*)handle).Target;
	}

	static void freeHandle(void* handle)
	{
		if (handle == null)
			return;
		GCHandle.FromIntPtr(*(IntPtr*)handle).Free();
		Marshal.FreeHGlobal((IntPtr)handle);
	}
}
