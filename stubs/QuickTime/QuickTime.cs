/*
 * Stand-in for QuickTime (QTML start-up, the movie toolbox and its media handlers, and the session
 * licence service; outside libraries not had here), as far as the engine's QuickTime export calls
 * it. A movie's file is written as it is built, as a run of chunks: a 4-byte tag, a 4-byte payload
 * length, the payload (little-endian ints):
 *   "trak" track id, width, height           (a sound track has width and height 0)
 *   "mdia" track id, media type, time scale
 *   "smpl" track id, duration, byte count, then the sample's bytes as given
 * The movie export component converts nothing: ConvertMovieToFile writes an "expt" chunk (the file
 * type, then the exporter's settings as given) and copies the movie's chunks after it, calling the
 * progress proc (message 0 open, 1 per chunk with the share done as a 16.16 fixed value, 2 close)
 * and stopping when the proc answers non-zero, which it hands back.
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
		public string path;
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
		m.path = path;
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
		chunk(m.file, "trak", t.id, width, height);
		return (TrackHandle**)newHandle(t);
	}

	public static MediaHandle** AddMedia(TrackHandle** track, uint media_type, int time_scale)
	{
		Track t = target<Track>(track);
		Media d = new Media();
		d.track = t;
		chunk(t.movie.file, "mdia", t.id, (int)media_type, time_scale);
		return (MediaHandle**)newHandle(d);
	}

	/// <summary>Appends one sample of size bytes lasting duration units of the media's time scale.</summary>
	public static short AddSample(MediaHandle** media, byte* data, int size, int duration)
	{
		Media d = target<Media>(media);
		byte[] bytes = new byte[size];
		if (size > 0)
			Marshal.Copy((IntPtr)data, bytes, 0, size);
		chunk(d.track.movie.file, "smpl", bytes, d.track.id, duration, size);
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

	/// <summary>
	/// Exports the (closed) movie to the file named by the Pascal string, as file_type with the
	/// exporter settings given; answers what the progress proc answered when it stopped the export.
	/// </summary>
	public static short ConvertMovieToFile(MovieHandle** movie, byte* file_name, uint file_type, byte* settings, int settings_size,
		delegate*<MovieHandle**, short, short, int, int, short> progress, int ref_con)
	{
		byte[] data = File.ReadAllBytes(target<Movie>(movie).path);
		byte[] settings_bytes = new byte[settings_size];
		if (settings_size > 0)
			Marshal.Copy((IntPtr)settings, settings_bytes, 0, settings_size);
		string path = new string((sbyte*)file_name, 1, file_name[0]);
		using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) {
			chunk(output, "expt", settings_bytes, (int)file_type);
			short result = progress(movie, 0, 0, 0, ref_con);
			int done = 0, percent = 0;
			while (result == 0 && done < data.Length) {
				int size = 8 + BitConverter.ToInt32(data, done + 4);
				output.Write(data, done, size);
				done += size;
				percent = (int)((long)done * 0x10000 / data.Length);
				result = progress(movie, 1, 0, percent, ref_con);
			}
			progress(movie, 2, 0, result == 0 ? 0x10000 : percent, ref_con);
			return result;
		}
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

	static void chunk(Stream s, string tag, params int[] values)
	{
		chunk(s, tag, new byte[0], values);
	}

	static void chunk(Stream s, string tag, byte[] tail, params int[] values)
	{
		s.Write(Encoding.ASCII.GetBytes(tag), 0, 4);
		s.Write(BitConverter.GetBytes(values.Length * 4 + tail.Length), 0, 4);
		foreach (int v in values)
			s.Write(BitConverter.GetBytes(v), 0, 4);
		s.Write(tail, 0, tail.Length);
	}

	// A handle is a pointer to a block that holds a GCHandle of the object behind it.
	internal static void* newHandle(object o)
	{
		IntPtr* p = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
		*p = GCHandle.ToIntPtr(GCHandle.Alloc(o));
		return p;
	}

	internal static T target<T>(void* handle) where T : class
	{
		return (T)GCHandle.FromIntPtr(*(IntPtr*)handle).Target;
	}

	internal static void freeHandle(void* handle)
	{
		if (handle == null)
			return;
		GCHandle.FromIntPtr(*(IntPtr*)handle).Free();
		Marshal.FreeHGlobal((IntPtr)handle);
	}
}
