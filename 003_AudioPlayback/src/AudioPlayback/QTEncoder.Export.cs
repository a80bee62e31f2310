namespace AudioPlayback
{
	using System;

	/// <summary>
	/// QTEncoder の残り: QuickTime の初期化と、ムービーの作成・サンプルの追加・終了。
	/// </summary>
	public unsafe sealed partial class QTEncoder
	{
		// メディアの種類
		const uint VideoMediaType = 0x76696465u;	// 'vide'
		const uint SoundMediaType = 0x736F756Eu;	// 'soun'
		// 映像メディアの 1 フレームの長さ (タイムスケールは fps × これ)
		const int VideoFrameDuration = 1000;

		// QuickTime の初期化。ライセンスが要る技術を使うときはセッション ライセンスを取る
		// (取れなければ licenseRef は null のまま)。
		void initializeEncoder()
		{
			checkQuickTimeAPIError("InitializeQTML", NQTML.InitializeQTML(0));
			checkQuickTimeAPIError("EnterMovies", NErrors.EnterMovies());

			if (this.activateLicensedTechnology == true) {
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
			isFinished = true;
		}

		public void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq)
		{
			gUserCancelled = false;
			gConvertProgress = 0.0;
			gConvertStartTimeRecord = NanoClock.Now;

			MovieHandle** movie;
			short res_ref_num;
			checkQuickTimeAPIError("CreateMovie", NQT.CreateMovie(output_path, &res_ref_num, &movie));
			gMovie = movie;
			gResRefNum = res_ref_num;
			isFinished = false;

			// 映像 (フレーム情報は映像が無くても置き、isValid で区別する)
			VideoFrameInfo* frame = (VideoFrameInfo*)NQTML.NewPtrSysClear((uint)sizeof(VideoFrameInfo));
			gVideoFrame = frame;
			if (src_width > 0 && src_height > 0) {
				gVideoTrack = NQT.AddTrack(gMovie, src_width, src_height);
				gVideoMedia = NQT.AddMedia(gVideoTrack, VideoMediaType, (int)Math.Round(src_fps * VideoFrameDuration));

				frame->width = src_width;
				frame->height = src_height;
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
			isFinished = true;

			checkQuickTimeAPIError("CloseMovie", NQT.CloseMovie(gMovie));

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

			gConvertProgress = 1.0;
		}

		// 1 フレームをメディアに追加
		void addVideoSamplesToMedia(MediaHandle** media, VideoFrameInfo* frame)
		{
			checkQuickTimeAPIError("AddSample", NQT.AddSample(media, frame->baseAddress, frame->bufferSize, frame->frameDuration));
		}

		// 音声サンプルをメディアに追加
		void addAudioSamplesToMedia(MediaHandle** media, AudioSampleInfo* sample)
		{
			int size = sample->channelCount * sample->bitsPerChannel * sample->numberOfSamples / 8;
			checkQuickTimeAPIError("AddSample", NQT.AddSample(media, (byte*)sample->sampleBuffer, size, sample->numberOfSamples));
		}
	}
}
