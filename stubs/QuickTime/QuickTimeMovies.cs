/*
 * Stand-in for QuickTime's movie toolbox as the QuickTime decoder plays a movie (007): opening a
 * movie file, its tracks, media and media handlers, times and durations, drawing the movie's
 * frame at its current time into an offscreen GWorld, clip regions, and sound extraction. A movie
 * file is one QuickTime.cs writes (its chunks; an exported file's "expt" chunk is passed over):
 * each track's media type and time scale, and its samples with their durations. The movie time
 * scale is 600. A video sample is a frame of 32-bit pixels (B, G, R, X), as the export writes
 * them; MoviesTask copies the frame at the movie's time into the GWorld's rows. A sound sample is
 * 16-bit PCM; extraction hands out the sound tracks' PCM from its start time in pieces of the size
 * asked for, then the end. An MPEG media ('MPEG') has the 'mpeg' characteristic. The last call's
 * error is kept for GetMoviesError; a file that is not such a movie is an invalidMovie error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

unsafe partial class Module1
{
	const int MovieTimeScale = 600;
	const uint QTVideoMedia = 0x76696465;   // 'vide'
	const uint QTSoundMedia = 0x736F756E;   // 'soun'
	const uint QTMPEGMedia = 0x4D504547;    // 'MPEG'
	const short invalidMovie = -2010;
	const short fnfErr = -43;

	static short moviesError;

	sealed class QTSample
	{
		public long Offset;
		public int Size, Duration;
		public long Time;
	}

	sealed class QTTrack
	{
		public QTMovie Movie;
		public int Id, Width, Height, MediaScale;
		public uint MediaType;
		public long MediaDuration;
		public readonly List<QTSample> Samples = new List<QTSample>();
		/// <summary>The track's handle, which is also its media's and media handler's.</summary>
		public void* Handle;
	}

	sealed class QTMovie
	{
		public string Path;
		public readonly List<QTTrack> Tracks = new List<QTTrack>();
		public int Time;
		public QTGWorld GWorld;
	}

	sealed class QTGWorld
	{
		public int Width, Height, RowBytes;
		public sbyte* Pixels;
	}

	sealed class QTExtraction
	{
		public QTMovie Movie;
		public long Frame;
		public int Channels, Rate;
	}

	static readonly Dictionary<short, string> openFiles = new Dictionary<short, string>();

	// QTML and the movie toolbox: started and stopped as the export's stand-in does
	internal static void call_Initialize_QTML(int flags)
	{
		NQTML.InitializeQTML(flags);
	}

	internal static void call_Enter_Movies()
	{
		NErrors.EnterMovies();
	}

	internal static void call_ExitMovies()
	{
		NErrors.ExitMovies();
	}

	internal static void call_TerminateQTML()
	{
		NQTML.TerminateQTML();
	}

	internal static short GetMoviesError()
	{
		return moviesError;
	}

	/// <summary>OpenMovieFile: a reference number for the file.</summary>
	internal static short OpenMovieFile(string path, short* ref_num)
	{
		*ref_num = 0;
		if (!File.Exists(path))
		{
			return moviesError = fnfErr;
		}
		lock (openFiles)
		{
			short n = 1;
			while (openFiles.ContainsKey(n))
			{
				n++;
			}
			openFiles[n] = path;
			*ref_num = n;
		}
		return moviesError = 0;
	}

	/// <summary>CloseMovieFile (the movie proxy of a reference number).</summary>
	internal static void DShowPlayer_DisposeIMovieProxy(short ref_num)
	{
		lock (openFiles)
		{
			openFiles.Remove(ref_num);
		}
	}

	/// <summary>NewMovieFromFile: reads the movie's tracks and samples.</summary>
	internal static short NewMovieFromFile(MovieRecord*** movie, short ref_num, short* res_id)
	{
		*movie = null;
		*res_id = 0;
		string path;
		lock (openFiles)
		{
			if (!openFiles.TryGetValue(ref_num, out path))
			{
				return moviesError = fnfErr;
			}
		}
		QTMovie m = new QTMovie { Path = path };
		using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
		{
			Stream s = reader.BaseStream;
			while (s.Position + 8 <= s.Length)
			{
				string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
				int length = reader.ReadInt32();
				long next = s.Position + length;
				if (length < 0 || next > s.Length || (tag != "expt" && tag != "trak" && tag != "mdia" && tag != "smpl"))
				{
					return moviesError = invalidMovie;
				}
				if (tag == "trak")
				{
					m.Tracks.Add(new QTTrack { Movie = m, Id = reader.ReadInt32(), Width = reader.ReadInt32(), Height = reader.ReadInt32() });
				}
				else if (tag != "expt")
				{
					int id = reader.ReadInt32();
					QTTrack t = m.Tracks.Find(x => x.Id == id);
					if (t == null)
					{
						return moviesError = invalidMovie;
					}
					if (tag == "mdia")
					{
						t.MediaType = (uint)reader.ReadInt32();
						t.MediaScale = reader.ReadInt32();
					}
					else
					{
						QTSample sample = new QTSample { Duration = reader.ReadInt32(), Size = reader.ReadInt32(), Time = t.MediaDuration };
						sample.Offset = s.Position;
						t.Samples.Add(sample);
						t.MediaDuration += sample.Duration;
					}
				}
				s.Position = next;
			}
		}
		if (m.Tracks.Count == 0 || m.Tracks.Exists(t => t.MediaScale <= 0))
		{
			return moviesError = invalidMovie;
		}
		*movie = (MovieRecord**)NQT.newHandle(m);
		return moviesError = 0;
	}

	internal static void DShowPlayer_DisposeMovie(MovieRecord** movie)
	{
		foreach (QTTrack t in movieOf(movie).Tracks)
		{
			NQT.freeHandle(t.Handle);
		}
		NQT.freeHandle(movie);
	}

	static QTMovie movieOf(MovieRecord** movie)
	{
		return NQT.target<QTMovie>(movie);
	}

	internal static int GetMovieTimeScale(MovieRecord** movie)
	{
		moviesError = 0;
		return MovieTimeScale;
	}

	static int trackDuration(QTTrack t)
	{
		return (int)(t.MediaDuration * MovieTimeScale / t.MediaScale);
	}

	internal static int GetMovieDuration(MovieRecord** movie)
	{
		int duration = 0;
		foreach (QTTrack t in movieOf(movie).Tracks)
		{
			duration = Math.Max(duration, trackDuration(t));
		}
		moviesError = 0;
		return duration;
	}

	internal static int GetMovieTrackCount(MovieRecord** movie)
	{
		return movieOf(movie).Tracks.Count;
	}

	static bool isVideo(QTTrack t)
	{
		return t.MediaType == QTVideoMedia || t.MediaType == QTMPEGMedia;
	}

	/// <summary>
	/// GetMovieIndTrackType: the index-th (1-based) track of the media type (flags 1) or with the
	/// characteristic ('eyes' and 'vfrr' for video, 'ears' for sound).
	/// </summary>
	internal static TrackRecord** GetMovieIndTrackType(MovieRecord** movie, int index, uint type, int flags)
	{
		foreach (QTTrack t in movieOf(movie).Tracks)
		{
			bool match = (flags & 1) != 0
				? t.MediaType == type
				: (type == 0x65617273 ? t.MediaType == QTSoundMedia : isVideo(t));
			if (match && --index == 0)
			{
				if (t.Handle == null)
				{
					t.Handle = NQT.newHandle(t);
				}
				return (TrackRecord**)t.Handle;
			}
		}
		return null;
	}

	internal static int GetTrackDuration(TrackRecord** track)
	{
		return trackDuration(NQT.target<QTTrack>(track));
	}

	internal static MediaRecord** GetTrackMedia(TrackRecord** track)
	{
		return (MediaRecord**)track;
	}

	internal static ComponentInstanceRecord* GetMediaHandler(MediaRecord** media)
	{
		return (ComponentInstanceRecord*)media;
	}

	internal static int MediaHasCharacteristic(ComponentInstanceRecord* handler, uint characteristic, byte* has)
	{
		QTTrack t = NQT.target<QTTrack>(handler);
		*has = (byte)(characteristic == 0x6D706567 && t.MediaType == QTMPEGMedia ? 1 : 0);
		return 0;
	}

	internal static int GetMediaTimeScale(MediaRecord** media)
	{
		moviesError = 0;
		return NQT.target<QTTrack>(media).MediaScale;
	}

	internal static long GetMediaDisplayDuration(MediaRecord** media)
	{
		moviesError = 0;
		return NQT.target<QTTrack>(media).MediaDuration;
	}

	internal static long GetMediaSampleCount(MediaRecord** media)
	{
		moviesError = 0;
		return NQT.target<QTTrack>(media).Samples.Count;
	}

	/// <summary>
	/// GetMovieNextInterestingTime with nextTimeStep: the start (movie units) of the first video
	/// sample after time (at or after it with nextTimeEdgeOK, 0x4000), or -1 past the last.
	/// </summary>
	internal static int GetMovieNextInterestingTime(MovieRecord** movie, short flags, int time)
	{
		if ((flags & 0x4000) != 0)
		{
			time--;
		}
		int next = -1;
		foreach (QTTrack t in movieOf(movie).Tracks)
		{
			if (!isVideo(t))
			{
				continue;
			}
			foreach (QTSample sample in t.Samples)
			{
				int start = (int)(sample.Time * MovieTimeScale / t.MediaScale);
				if (start > time)
				{
					next = next < 0 ? start : Math.Min(next, start);
					break;
				}
			}
		}
		return next;
	}

	/// <summary>GetMovieBox: the size of the movie's first video track.</summary>
	internal static void GetMovieBox(MovieRecord** movie, int* width, int* height)
	{
		QTTrack t = movieOf(movie).Tracks.Find(isVideo);
		*width = t == null ? 0 : t.Width;
		*height = t == null ? 0 : t.Height;
	}

	/// <summary>NewGWorldFromPtr (32-bit pixels) over the caller's buffer.</summary>
	internal static short NewGWorldFromPtr(OffscreenGWorld** gworld, int width, int height, sbyte* pixels, int row_bytes)
	{
		*gworld = (OffscreenGWorld*)NQT.newHandle(new QTGWorld { Width = width, Height = height, Pixels = pixels, RowBytes = row_bytes });
		return 0;
	}

	internal static void DShowPlayer_DisposeOffscreenGWorld(OffscreenGWorld* gworld)
	{
		NQT.freeHandle(gworld);
	}

	internal static void SetMovieGWorld(MovieRecord** movie, OffscreenGWorld* gworld)
	{
		movieOf(movie).GWorld = gworld == null ? null : NQT.target<QTGWorld>(gworld);
	}

	internal static Region** NewRgn()
	{
		return (Region**)NQT.newHandle(new object());
	}

	internal static void DShowPlayer_DisposeRgn(Region** region)
	{
		NQT.freeHandle(region);
	}

	// the port's clip region: the frame is always drawn whole here
	internal static void DShowPlayer_SetClip(Region** region)
	{
	}

	internal static void DShowPlayer_GetClip(Region** region)
	{
	}

	internal static void DShowPlayer_ClipRect(void* rect)
	{
	}

	internal static void DShowPlayer_SetMovieTimeValue(MovieRecord** movie, int time)
	{
		movieOf(movie).Time = time;
	}

	/// <summary>GetMovieTime: the movie's time, also written into the time record if given.</summary>
	internal static int DShowPlayer_GetMovieTime_def_helper(MovieRecord** movie, Pointer* time_record)
	{
		int time = movieOf(movie).Time;
		if (time_record != null)
		{
			*(long*)time_record = time;
			*(int*)((byte*)time_record + 8) = MovieTimeScale;
		}
		return time;
	}

	internal static void DShowPlayer_UpdateMovie(MovieRecord** movie)
	{
	}

	/// <summary>
	/// MoviesTask: draws the video frame at the movie's time into its GWorld (the last frame past
	/// the end).
	/// </summary>
	internal static void DShowPlayer_MoviesTask(MovieRecord** movie, int max_milliseconds)
	{
		QTMovie m = movieOf(movie);
		QTGWorld g = m.GWorld;
		QTTrack t = m.Tracks.Find(isVideo);
		if (g == null || t == null || t.Samples.Count == 0)
		{
			return;
		}
		long media_time = (long)m.Time * t.MediaScale / MovieTimeScale;
		QTSample sample = t.Samples.FindLast(x => x.Time <= media_time) ?? t.Samples[0];
		byte[] frame = read(m, sample);
		int row = t.Width * 4;
		for (int y = 0; y < Math.Min(g.Height, t.Height); y++)
		{
			Marshal.Copy(frame, y * row, (IntPtr)(g.Pixels + (long)y * g.RowBytes), Math.Min(row, g.RowBytes));
		}
	}

	static byte[] read(QTMovie m, QTSample sample)
	{
		using (FileStream f = File.OpenRead(m.Path))
		{
			byte[] data = new byte[sample.Size];
			f.Position = sample.Offset;
			f.Read(data, 0, data.Length);
			return data;
		}
	}

	/// <summary>
	/// MovieAudioExtractionBegin with the start time (movie units): the sound's channels and
	/// rate (16-bit PCM); null when the movie has no sound.
	/// </summary>
	internal static void* MovieAudioExtractionBegin(MovieRecord** movie, long start, int* channels, int* rate)
	{
		QTMovie m = movieOf(movie);
		QTTrack t = m.Tracks.Find(x => x.MediaType == QTSoundMedia);
		if (t == null || t.Samples.Count == 0 || t.Samples[0].Duration == 0)
		{
			return null;
		}
		QTExtraction e = new QTExtraction { Movie = m, Rate = t.MediaScale, Channels = t.Samples[0].Size / t.Samples[0].Duration / 2 };
		e.Frame = start * e.Rate / MovieTimeScale;
		*channels = e.Channels;
		*rate = e.Rate;
		return NQT.newHandle(e);
	}

	/// <summary>
	/// MovieAudioExtractionFillBuffer: up to max_frames frames of PCM into buffer; the frames
	/// given, and the end flag once nothing is left.
	/// </summary>
	internal static short MovieAudioExtractionFillBuffer(void* session, byte* buffer, int max_frames, int* frames, bool* end)
	{
		QTExtraction e = NQT.target<QTExtraction>(session);
		QTTrack t = e.Movie.Tracks.Find(x => x.MediaType == QTSoundMedia);
		int frame_bytes = e.Channels * 2;
		*frames = 0;
		foreach (QTSample sample in t.Samples)
		{
			if (*frames == max_frames)
			{
				break;
			}
			if (sample.Time + sample.Duration <= e.Frame)
			{
				continue;
			}
			int skip = (int)(e.Frame - sample.Time);
			int count = Math.Min(sample.Duration - skip, max_frames - *frames);
			byte[] data = read(e.Movie, sample);
			Marshal.Copy(data, skip * frame_bytes, (IntPtr)(buffer + *frames * frame_bytes), count * frame_bytes);
			*frames += count;
			e.Frame += count;
		}
		*end = *frames == 0;
		return 0;
	}

	internal static void MovieAudioExtractionEnd(void* session)
	{
		NQT.freeHandle(session);
	}
}
