/*
 * WMFormat holds display-name tables for the audio codecs, the video codecs and the audio bitrate
 * formats. WMVEncoder keeps the writer, profile, header, stream and file handles along with the
 * video geometry. It expects YV12 input and reports index-creation state from a native endpoint
 * that it reads under that endpoint's lock. Disposal delegates to releaseWriterResources.
 */
namespace AudioPlayback
{
	using System;
	using System.Collections.Generic;

	/// <summary> Windows media video formats definitions </summary>
	public class WMFormat{
		/// <summary>
		/// The tables are public, static and not readonly, so any code can replace or edit their
		/// entries.
		/// </summary>
		public static string[] AUDIO_CODEC_TABLE = {
													   "Windows Media Audio 9.2",
													   "Windows Media Audio 9.1",
													   "Windows Media Audio 9",
													   "Windows Media Audio V8",
													   "Windows Media Audio V7"
												   };

		public static string[] VIDEO_CODEC_TABLE = {
													   "Windows Media Video 9",
													   "Windows Media Video V8",
													   "Windows Media Video V7"
												   };

		/// <summary>
		/// The bitrate field is padded to three characters with leading spaces, so every entry has
		/// the same width.
		/// </summary>
		public static string[] AUDIO_FORMAT_TABLE = {
														" 32 kbps, 44 kHz, stereo CBR",
														" 48 kbps, 44 kHz, stereo CBR",
														" 64 kbps, 44 kHz, stereo CBR",
														" 96 kbps, 44 kHz, stereo CBR",
														"128 kbps, 44 kHz, stereo CBR",
														"160 kbps, 44 kHz, stereo CBR",
														"192 kbps, 44 kHz, stereo CBR",
														"256 kbps, 44 kHz, stereo CBR"
													};
	}

	#region WMVEncoder
	/// <summary> Export video to WMV format </summary>
	public sealed unsafe partial class WMVEncoder : IEncoder, IDisposable
	{
		#region private Members
		private List<string> exportableVideoCodecList = null;
		private List<string> availableVideoCodecList = null;
		private List<string> availableAudioCodecList = null;
		private uint gVideoCodec = 0;
		private uint gAudioCodec = 0;
		private int[] gAudioFormat = null;
		private unsafe ProfileHandle* gProfile = null;
		private unsafe WriterHandle* gWriter = null;
		private unsafe HeaderHandle* gHeader = null;
		private unsafe StreamConfigHandle* gStreamConfig = null;
		private unsafe FileHandle* gOutputFile = null;
		private int gVideoWidth = 0;
		private int gVideoHeight = 0;
		private int gVideoAspectRatioWidth = 0;
		private int gVideoAspectRatioHeight = 0;
		private double gVideoFrameRate = 0;
		/// <summary>
		/// Stays null until an index endpoint exists. While it is null, both index queries return
		/// false.
		/// </summary>
		private unsafe IndexHandle* indexEndPoint = null;
		private long gVolumeUpdatedCount = 0;
		private bool isEndPointAlreadyRelease = false;
		private bool isFinished = false;
		#endregion

		#region IEncoder methods
		public ColorFmt getInputVideoColorFormat()
		{
			return ColorFmt.YV12;
		}
		/// <summary>
		/// Reads the polling flag under the endpoint lock, so the read does not overlap a writer
		/// holding the lock.
		/// </summary>
		public bool createIndexPolling()
		{
			if(indexEndPoint == null)
				return (false);

			LockHandle* indexLock = &indexEndPoint->indexLock;
			NativeLock.Enter(indexLock);
			bool polling = indexEndPoint->dispatchIndexPolling != 0;
			NativeLock.Leave(indexLock);
			return polling;
		}
		/// <summary>
		/// Returns true only when the polling flag and then the success flag are both set. Each
		/// flag is read under its own separate acquisition of the lock.
		/// </summary>
		public bool isCreateIndexSucceeded()
		{
			if(indexEndPoint == null)
				return (false);

			LockHandle* indexLock = &indexEndPoint->indexLock;
			NativeLock.Enter(indexLock);
			bool polling = indexEndPoint->dispatchIndexPolling != 0;
			NativeLock.Leave(indexLock);
			if(!polling)
				return (false);

			NativeLock.Enter(indexLock);
			bool succeeded = indexEndPoint->createIndexSucceeded != 0;
			NativeLock.Leave(indexLock);
			return succeeded;
		}
		#endregion

		#region IDispose methods
		protected void Dispose(bool disposing)
		{
			if (disposing){
				releaseWriterResources();                
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
	#endregion
}
