namespace AudioPlayback
{
	using System;

	/// <summary>
	/// WMVEncoder の残り: プロファイルとライターの作成、サンプルの書き込み、終了。
	/// </summary>
	public sealed unsafe partial class WMVEncoder
	{
		private int videoStreamNumber = 0;
		private int audioStreamNumber = 0;

		private static void checkWMError(string func_name, int hr)
		{
			if (hr != 0) {
				throw new CriticalError("Windows Media API occurs an error.\nFunction = " + func_name + "\nError Code = 0x" + hr.ToString("X8"));
			}
		}

		public void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq)
		{
			isFinished = false;
			gVideoWidth = src_width;
			gVideoHeight = src_height;
			gVideoFrameRate = src_fps;
			if (gVideoAspectRatioWidth == 0 || gVideoAspectRatioHeight == 0) {
				gVideoAspectRatioWidth = src_width;
				gVideoAspectRatioHeight = src_height;
			}

			ProfileHandle* profile;
			checkWMError("CreateProfile", NWMFormat.CreateProfile(&profile));
			gProfile = profile;

			if (src_width > 0 && src_height > 0) {
				StreamConfigHandle* config;
				checkWMError("AddVideoStream", NWMFormat.AddVideoStream(gProfile, gVideoCodec, src_width, src_height, src_fps, &config));
				gStreamConfig = config;
				int number;
				NWMFormat.GetStreamNumber(config, &number);
				videoStreamNumber = number;
			}
			if (src_num_channel > 0 && src_freq > 0) {
				int format_index = (gAudioFormat != null && gAudioFormat.Length > 0) ? gAudioFormat[0] : 0;
				StreamConfigHandle* config;
				checkWMError("AddAudioStream", NWMFormat.AddAudioStream(gProfile, gAudioCodec, format_index, src_num_channel, src_freq, &config));
				int number;
				NWMFormat.GetStreamNumber(config, &number);
				audioStreamNumber = number;
				NWMFormat.Release(config);
			}

			WriterHandle* writer;
			checkWMError("CreateWriter", NWMFormat.CreateWriter(&writer));
			gWriter = writer;
			checkWMError("SetProfile", NWMFormat.SetProfile(gWriter, gProfile));
			checkWMError("SetOutputFilename", NWMFormat.SetOutputFilename(gWriter, output_path));
			checkWMError("BeginWriting", NWMFormat.BeginWriting(gWriter));
		}

		// YV12 の 1 フレーム (時刻はナノ秒、ライターへは 100 ナノ秒単位)
		public void writeVideo(SystemMemorySurface surface, long sample_time)
		{
			if (gWriter == null || videoStreamNumber == 0)
				return;
			int size = gVideoWidth * gVideoHeight * 3 / 2;
			byte* buffer = (byte*)Module1.MemAlloc((uint)size);
			try {
				surface.copySurface(buffer, size);
				checkWMError("WriteSample", NWMFormat.WriteSample(gWriter, videoStreamNumber, sample_time / 100, buffer, size));
			} finally {
				Module1.MemFree(buffer);
			}
		}

		// 16 bit PCM
		public int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
		{
			if (write_data_count > packet.sampleCount * packet.numChannels - packet.soundedDataCount) {
				write_data_count = packet.sampleCount * packet.numChannels - packet.soundedDataCount;
			}
			if (gWriter == null || audioStreamNumber == 0 || write_data_count <= 0)
				return write_data_count;

			int size = write_data_count * 2;
			byte* buffer = (byte*)Module1.MemAlloc((uint)size);
			try {
				packet.soundData(buffer, size, write_data_count, 16);
				checkWMError("WriteSample", NWMFormat.WriteSample(gWriter, audioStreamNumber, time_stamp / 100, buffer, size));
			} finally {
				Module1.MemFree(buffer);
			}
			return write_data_count;
		}

		public void end()
		{
			if (isFinished)
				return;
			isFinished = true;
			if (gWriter != null)
				checkWMError("EndWriting", NWMFormat.EndWriting(gWriter));
			releaseWriterResources();
		}

		private void releaseWriterResources()
		{
			if (gWriter != null) {
				NWMFormat.Release(gWriter);
				gWriter = null;
			}
			if (gStreamConfig != null) {
				NWMFormat.Release(gStreamConfig);
				gStreamConfig = null;
			}
			if (gProfile != null) {
				NWMFormat.Release(gProfile);
				gProfile = null;
			}
			videoStreamNumber = 0;
			audioStreamNumber = 0;
		}
	}
}
