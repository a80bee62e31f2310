/*
 * Lists the SDK's codecs when constructed, and setProfile keeps the chosen names as positions in
 * those lists. begin then builds a profile with a video stream, an audio stream or both, creates a
 * writer and starts writing. writeVideo and writeAudio send samples to the stream numbers begin
 * recorded, and do nothing while a number is 0. end finishes writing, releases the writer's
 * handles and starts indexing the file by its path. The next release frees the index end point,
 * unless it is already freed.
 */
namespace AudioPlayback
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// WMVEncoder の残り: コーデックの一覧と選択、プロファイルとライターの作成、サンプルの書き込み、
	/// 終了とインデックスの作成 (終わったかどうかは createIndexPolling / isCreateIndexSucceeded で見る)。
	/// </summary>
	public sealed unsafe partial class WMVEncoder
	{
		/// <summary>
		/// 0 means no such stream. begin sets these numbers and releaseWriterResources clears them.
		/// </summary>
		private int videoStreamNumber = 0;
		private int audioStreamNumber = 0;
		/// <summary>
		/// Kept from begin because createIndex opens the file by this path after the writer is
		/// released.
		/// </summary>
		private string outputFileName = null;

		/// <summary>SDK のコーデックを一覧にする。書き出せる映像コーデックは VIDEO_CODEC_TABLE にあるもの。</summary>
		public WMVEncoder()
		{
			// These lists keep the SDK's order, and setProfile turns a name into its position in
			// them, which is the number the SDK receives.
			availableVideoCodecList = getCodecList(true);
			availableAudioCodecList = getCodecList(false);
			exportableVideoCodecList = new List<string>();
			// The exportable list follows the order of VIDEO_CODEC_TABLE, not the SDK's order.
			foreach (string name in WMFormat.VIDEO_CODEC_TABLE) {
				if (availableVideoCodecList.Contains(name))
					exportableVideoCodecList.Add(name);
			}
		}

		private static List<string> getCodecList(bool video)
		{
			int count;
			checkWMError("GetCodecCount", NWMFormat.GetCodecCount(video, &count));
			List<string> names = new List<string>();
			for (int i = 0; i < count; i++) {
				string name;
				checkWMError("GetCodecName", NWMFormat.GetCodecName(video, i, out name));
				names.Add(name);
			}
			return names;
		}

		public List<string> getExportableVideoCodecList()
		{
			return exportableVideoCodecList;
		}

		/// <summary>SDK の音声コーデックのうち AUDIO_CODEC_TABLE にあるもの。</summary>
		public List<string> getExportableAudioCodecList()
		{
			List<string> names = new List<string>();
			foreach (string name in WMFormat.AUDIO_CODEC_TABLE) {
				if (availableAudioCodecList.Contains(name))
					names.Add(name);
			}
			return names;
		}

		/// <summary>
		/// コーデック (一覧の名前)、音声の形式 (AUDIO_FORMAT_TABLE の番号) と縦横比を決める。
		/// 一覧に無いコーデックは begin で SDK に断られる。
		/// </summary>
		public void setProfile(string video_codec, string audio_codec, int audio_format, int aspect_ratio_width, int aspect_ratio_height)
		{
			// A name not in the list gives -1, which the uint cast turns into 0xFFFFFFFF.
			gVideoCodec = (uint)availableVideoCodecList.IndexOf(video_codec);
			gAudioCodec = (uint)availableAudioCodecList.IndexOf(audio_codec);
			gAudioFormat = parseAudioFormat(audio_format);
			gVideoAspectRatioWidth = aspect_ratio_width;
			gVideoAspectRatioHeight = aspect_ratio_height;
		}

		// AUDIO_FORMAT_TABLE の 1 行 (例 "128 kbps, 44 kHz, stereo CBR") を { kbps, kHz, チャンネル数 } に
		private static int[] parseAudioFormat(int audio_format)
		{
			string[] parts = WMFormat.AUDIO_FORMAT_TABLE[audio_format].Split(',');
			// For example, "128 kbps, 44 kHz, stereo CBR" splits into "128 kbps", " 44 kHz" and "
			// stereo CBR", giving { 128, 44, 2 }.
			return new int[] {
				int.Parse(parts[0].Trim().Split(' ')[0]),
				int.Parse(parts[1].Trim().Split(' ')[0]),
				parts[2].Trim().StartsWith("stereo") ? 2 : 1
			};
		}

		private static void checkWMError(string func_name, int hr)
		{
			// Any nonzero result throws, positive ones included. The code is shown as eight hex
			// digits, so -2147467259 prints as 0x80004005.
			if (hr != 0) {
				throw new CriticalError("Windows Media API occurs an error.\nFunction = " + func_name + "\nError Code = 0x" + hr.ToString("X8"));
			}
		}

		public void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq)
		{
			isFinished = false;
			outputFileName = output_path;
			gVideoWidth = src_width;
			gVideoHeight = src_height;
			gVideoFrameRate = src_fps;
			// A 0 on either side means the source's own size is used, so 0:0 with a 1920x1080
			// source becomes 1920:1080. The fields keep that value, and later begin calls reuse
			// it.
			if (gVideoAspectRatioWidth == 0 || gVideoAspectRatioHeight == 0) {
				gVideoAspectRatioWidth = src_width;
				gVideoAspectRatioHeight = src_height;
			}

			ProfileHandle* profile;
			checkWMError("CreateProfile", NWMFormat.CreateProfile(&profile));
			gProfile = profile;

			// The video config stays in gStreamConfig until release. The audio config is released
			// as soon as its stream number is read.
			if (src_width > 0 && src_height > 0) {
				StreamConfigHandle* config;
				checkWMError("AddVideoStream", NWMFormat.AddVideoStream(gProfile, gVideoCodec, src_width, src_height, src_fps, &config));
				gStreamConfig = config;
				int number;
				NWMFormat.GetStreamNumber(config, &number);
				videoStreamNumber = number;
			}
			if (src_num_channel > 0 && src_freq > 0) {
				// Without setProfile, the first row of AUDIO_FORMAT_TABLE is used.
				int[] format = gAudioFormat != null ? gAudioFormat : parseAudioFormat(0);
				StreamConfigHandle* config;
				checkWMError("AddAudioStream", NWMFormat.AddAudioStream(gProfile, gAudioCodec, format[0], format[1], format[2], src_num_channel, src_freq, &config));
				int number;
				NWMFormat.GetStreamNumber(config, &number);
				audioStreamNumber = number;
				NWMFormat.Release(config);
			}

			WriterHandle* writer;
			checkWMError("CreateWriter", NWMFormat.CreateWriter(&writer));
			gWriter = writer;
			checkWMError("SetProfile", NWMFormat.SetProfile(gWriter, gProfile));
			// The aspect ratio goes through the header, and only when a video stream exists.
			if (videoStreamNumber != 0) {
				HeaderHandle* header;
				checkWMError("GetHeaderInfo", NWMFormat.GetHeaderInfo(gWriter, &header));
				gHeader = header;
				checkWMError("SetAspectRatio", NWMFormat.SetAspectRatio(gHeader, videoStreamNumber, gVideoAspectRatioWidth, gVideoAspectRatioHeight));
			}
			checkWMError("SetOutputFilename", NWMFormat.SetOutputFilename(gWriter, output_path));
			checkWMError("BeginWriting", NWMFormat.BeginWriting(gWriter));
		}

		// YV12 の 1 フレーム (時刻はナノ秒、ライターへは 100 ナノ秒単位)
		public void writeVideo(SystemMemorySurface surface, long sample_time)
		{
			if (gWriter == null || videoStreamNumber == 0)
				return;
			// YV12 has a full luma plane and two quarter-size chroma planes, 12 bits a pixel, so
			// 640x480 needs 460800 bytes.
			int size = gVideoWidth * gVideoHeight * 3 / 2;
			byte* buffer = (byte*)Module1.MemAlloc((uint)size);
			try {
				surface.copySurface(buffer, size);
				// For example, 33366666 ns becomes 333666 units of 100 ns.
				checkWMError("WriteSample", NWMFormat.WriteSample(gWriter, videoStreamNumber, sample_time / 100, buffer, size));
			} finally {
				Module1.MemFree(buffer);
			}
		}

		// 16 bit PCM
		public int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
		{
			// The count is capped at the values not yet sounded. For 1024 stereo samples with 1500
			// already sounded, that cap is 548.
			if (write_data_count > packet.sampleCount * packet.numChannels - packet.soundedDataCount) {
				write_data_count = packet.sampleCount * packet.numChannels - packet.soundedDataCount;
			}
			// The capped count is returned whether or not anything was written.
			if (gWriter == null || audioStreamNumber == 0 || write_data_count <= 0)
				return write_data_count;

			// Each 16-bit value takes 2 bytes.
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
			// The flag lets end run only once after each begin.
			if (isFinished)
				return;
			isFinished = true;
			if (gWriter != null)
				checkWMError("EndWriting", NWMFormat.EndWriting(gWriter));
			releaseWriterResources();
			createIndex();
		}

		// インデックスの作成を始める。終わると Module1.OnIndexCallback が終点の 2 つのフラグを立てる。
		private void createIndex()
		{
			// Zeroed native memory whose flags the index callback sets. releaseWriterResources
			// frees it later.
			indexEndPoint = (IndexHandle*)Module1.MemAlloc((uint)sizeof(IndexHandle));
			*indexEndPoint = default(IndexHandle);
			isEndPointAlreadyRelease = false;
			checkWMError("StartIndexing", NWMFormat.StartIndexing(outputFileName, indexEndPoint, &Module1.IncrementIndexCounter, &Module1.OnIndexCallback, null));
		}

		private void releaseWriterResources()
		{
			if (gWriter != null) {
				NWMFormat.Release(gWriter);
				gWriter = null;
			}
			if (gHeader != null) {
				NWMFormat.Release(gHeader);
				gHeader = null;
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
			// The flag keeps the end point from being freed twice. Its lock is deleted before its
			// memory is freed.
			if (indexEndPoint != null && !isEndPointAlreadyRelease) {
				NativeLock.Delete(&indexEndPoint->indexLock);
				Module1.MemFree(indexEndPoint);
				indexEndPoint = null;
				isEndPointAlreadyRelease = true;
			}
		}
	}
}
