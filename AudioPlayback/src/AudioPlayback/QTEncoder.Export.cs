/*
 * Builds a QuickTime movie in a temporary file and converts it to the chosen output format when
 * encoding ends. The calls must come in order: initializeEncoder starts QuickTime and clears the
 * movie handles, begin creates the movie with optional video and 16-bit PCM audio tracks, the
 * add-sample helpers append data, and end closes the movie, converts it and releases everything.
 * The movie, track, media, frame and sample handles are instance fields shared by all these steps.
 * isFinished makes end run its work once per begin.
 */
namespace AudioPlayback
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;

	/// <summary>
	/// QTEncoder の残り: QuickTime の初期化と、ムービーの作成・サンプルの追加、終了時の書き出し
	/// (出力ファイルの種類の書き出しコンポーネントとプリセットで変換。進み具合と取り消しは
	/// Module1.OnConvertProgress から静的メンバーへ)。
	/// </summary>
	public unsafe sealed partial class QTEncoder
	{
		// メディアの種類
		const uint VideoMediaType = 0x76696465u;	// 'vide'
		const uint SoundMediaType = 0x736F756Eu;	// 'soun'
		// 映像メディアの 1 フレームの長さ (タイムスケールは fps × これ)
		const int VideoFrameDuration = 1000;

		// 書き出す形式 (null ならリストの先頭、QuickTime ムービー) と、組み立て中のムービーの一時ファイル
		protected ExportableFileInfo gExportFileInfo;
		protected string gMovieFileName;

		/// <summary>プリセット (.rtm) を置くフォルダ。無いプリセットは書き出しコンポーネントの既定の設定になる。</summary>
		public static string presetFolder = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>書き出す形式 (getExportableFileList / getFileInfoForExportComponent の 1 つ) を決める。</summary>
		public void setExportFileInfo(ExportableFileInfo file_info)
		{
			gExportFileInfo = file_info;
		}

		// QuickTime の初期化。ライセンスが要る技術を使うときはセッション ライセンスを取る
		// (取れなければ licenseRef は null のまま)。
		void initializeEncoder()
		{
			// Both setup calls run before any movie call, and each result code is passed to
			// checkQuickTimeAPIError with the call's name.
			checkQuickTimeAPIError("InitializeQTML", NQTML.InitializeQTML(0));
			checkQuickTimeAPIError("EnterMovies", NErrors.EnterMovies());

			if (this.activateLicensedTechnology == true) {
				// A session license is requested only when activateLicensedTechnology is set; if
				// the request fails, licenseRef keeps its old value.
				LicenseHandle* license = null;
				if (NQTLic.QTRequestSessionLicense(&license) == 0) {
					this.licenseRef = license;
				}
			}

			gMovie = null;
			gVideoFrame = null;
			gVideoMedia = null;
			gVideoTrack = null;
			gAudioSample = null;
			gAudioMedia = null;
			gAudioTrack = null;
			// With isFinished true, a call to end() before begin() returns at once.
			isFinished = true;
		}

		public void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq)
		{
			gUserCancelled = false;
			gConvertProgress = 0.0;
			gConvertStartTimeRecord = NanoClock.Now;

			// The path is marshalled to ANSI for the Pascal-string conversion, and the HGlobal
			// copy is freed in finally; the Pascal string itself is freed later by releaseMovie.
			IntPtr ansi = Marshal.StringToHGlobalAnsi(output_path);
			try {
				gOutputFileName = Module1.ToPascalString((sbyte*)ansi);
			} finally {
				Marshal.FreeHGlobal(ansi);
			}
			// The temporary file holds the movie being built and is deleted in releaseMovie.
			gMovieFileName = Path.GetTempFileName();

			MovieHandle** movie;
			short res_ref_num;
			checkQuickTimeAPIError("CreateMovie", NQT.CreateMovie(gMovieFileName, &res_ref_num, &movie));
			gMovie = movie;
			gResRefNum = res_ref_num;
			// isFinished is cleared only after CreateMovie succeeded, so end() has a movie to
			// close.
			isFinished = false;

			// 映像 (フレーム情報は映像が無くても置き、isValid で区別する)
			VideoFrameInfo* frame = (VideoFrameInfo*)NQTML.NewPtrSysClear((uint)sizeof(VideoFrameInfo));
			gVideoFrame = frame;
			if (src_width > 0 && src_height > 0) {
				gVideoTrack = NQT.AddTrack(gMovie, src_width, src_height);
				// The time scale is fps × 1000 and each frame lasts 1000 units; for example, 25
				// fps gives a scale of 25000, so one frame is 1/25 s.
				gVideoMedia = NQT.AddMedia(gVideoTrack, VideoMediaType, (int)Math.Round(src_fps * VideoFrameDuration));

				frame->width = src_width;
				frame->height = src_height;
				// The frame buffer uses 4 bytes per pixel, so 1920×1080 needs 8,294,400 bytes.
				frame->bufferSize = src_width * src_height * 4;
				frame->baseAddress = (byte*)NQTML.NewPtrSysClear((uint)frame->bufferSize);
				frame->frameDuration = VideoFrameDuration;
				frame->isValid = 1;
			}

			// 音声 (16 bit PCM)
			AudioSampleInfo* sample = (AudioSampleInfo*)NQTML.NewPtrSysClear((uint)sizeof(AudioSampleInfo));
			gAudioSample = sample;
			if (src_num_channel > 0 && src_freq > 0) {
				gAudioTrack = NQT.AddTrack(gMovie, 0, 0);
				// The audio time scale is the sample rate, so the duration passed in
				// addAudioSamplesToMedia is simply the sample count.
				gAudioMedia = NQT.AddMedia(gAudioTrack, SoundMediaType, src_freq);

				sample->channelCount = (short)src_num_channel;
				sample->bitsPerChannel = 16;
				sample->samplesPerSecond = src_freq;
				sample->isValid = 1;
			}
		}

		public void end()
		{
			if (isFinished)
				return;
			// The flag is set before any work, so a conversion that throws is not repeated by a
			// second end().
			isFinished = true;

			try {
				checkQuickTimeAPIError("CloseMovie", NQT.CloseMovie(gMovie));
				convertMovieToFile();
			} finally {
				// Release runs in finally, so the handles and the temporary file are freed even if
				// closing or converting throws.
				releaseMovie();
			}
		}

		// ムービーを出力ファイルの形式へ変換する。取り消されたときはエラーにしない。
		void convertMovieToFile()
		{
			ExportableFileInfo file_info = gExportFileInfo != null ? gExportFileInfo : getExportableFileList()[0];
			string preset = Path.Combine(presetFolder, file_info.presetFileName);
			// When the preset file is missing, an empty settings block of length 0 is passed.
			byte[] settings = File.Exists(preset) ? File.ReadAllBytes(preset) : new byte[0];
			short err;
			// The settings array is pinned for the native call; with an empty array, fixed yields
			// a null pointer.
			fixed (byte* p = settings) {
				err = NQT.ConvertMovieToFile(gMovie, gOutputFileName, file_info.fileType, p, settings.Length, &Module1.OnConvertProgress, 0);
			}
			// When gUserCancelled was set during the conversion, its error code is dropped, so
			// cancelling is not reported as an error.
			if (!gUserCancelled) {
				checkQuickTimeAPIError("ConvertMovieToFile", err);
			}
		}

		void releaseMovie()
		{
			if (gVideoFrame != null) {
				NQT.HPDisposePtr(gVideoFrame->baseAddress);
				NQT.HPDisposePtr(gVideoFrame);
				gVideoFrame = null;
			}
			if (gAudioSample != null) {
				NQT.HPDisposePtr(gAudioSample->sampleBuffer);
				NQT.HPDisposePtr(gAudioSample);
				gAudioSample = null;
			}
			NQT.ReleaseMedia(gVideoMedia);
			NQT.ReleaseTrack(gVideoTrack);
			NQT.ReleaseMedia(gAudioMedia);
			NQT.ReleaseTrack(gAudioTrack);
			NQT.ReleaseMovie(gMovie);
			gVideoMedia = null;
			gVideoTrack = null;
			gAudioMedia = null;
			gAudioTrack = null;
			gMovie = null;
			Module1.Free(gOutputFileName);
			gOutputFileName = null;
			File.Delete(gMovieFileName);
		}

		// 1 フレームをメディアに追加
		void addVideoSamplesToMedia(MediaHandle** media, VideoFrameInfo* frame)
		{
			checkQuickTimeAPIError("AddSample", NQT.AddSample(media, frame->baseAddress, frame->bufferSize, frame->frameDuration));
		}

		// 音声サンプルをメディアに追加
		void addAudioSamplesToMedia(MediaHandle** media, AudioSampleInfo* sample)
		{
			// Bytes = channels × bits × samples / 8; for example, stereo 16-bit with 1024 samples
			// gives 2 × 16 × 1024 / 8 = 4096 bytes.
			int size = sample->channelCount * sample->bitsPerChannel * sample->numberOfSamples / 8;
			checkQuickTimeAPIError("AddSample", NQT.AddSample(media, (byte*)sample->sampleBuffer, size, sample->numberOfSamples));
		}
	}
}
