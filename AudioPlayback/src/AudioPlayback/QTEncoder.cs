/*
 * Drives a QuickTime encoder. The constructor decides whether a session license is in play and
 * then initializes. writeVideo and writeAudio fill the shared frame and sample descriptors and add
 * them to the video and audio media. terminateEncoder, finalEncodeTask, Dispose and resetQTML all
 * run the same shutdown sequence. Static helpers hold the exportable file types and device
 * presets, and turn a preset selection into a file-dialog filter or a file info. Progress and
 * cancellation live in static fields, so every instance in the process shares them.
 */
namespace AudioPlayback
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	
	public unsafe sealed partial class QTEncoder : IEncoder, IDisposable
	{
		protected unsafe MovieHandle** gMovie;
		protected short gResRefNum;
		protected short gResId;
		protected unsafe byte* gOutputFileName;

		/// <summary>
		/// The frame descriptor is reused for every writeVideo call. Its baseAddress and bufferSize
		/// bound what a surface copy may write.
		/// </summary>
		protected unsafe VideoFrameInfo* gVideoFrame;
		protected unsafe MediaHandle** gVideoMedia;
		protected unsafe TrackHandle** gVideoTrack;

		/// <summary>
		/// The sample descriptor is reused by each writeAudio call. Its sampleBuffer is allocated
		/// per call and freed again before the call returns.
		/// </summary>
		protected unsafe AudioSampleInfo* gAudioSample;
		protected unsafe MediaHandle** gAudioMedia;
		protected unsafe TrackHandle** gAudioTrack;

		protected bool isFinished;
		protected bool activateLicensedTechnology;
		/// <summary>
		/// Non-null only while a session license is held. The release paths null it, so a second
		/// teardown call skips the release.
		/// </summary>
		protected unsafe LicenseHandle* licenseRef;

		#region For Get Convert Progress status.
		/// <summary>
		/// These are static, so a progress value or a cancel request set through any instance is
		/// seen by all instances.
		/// </summary>
		public static long gConvertStartTimeRecord;
		public static double gConvertProgress;
		public static bool gUserCancelled;
		#endregion

		/// <summary>
		/// Maps a 0–100 quality to one of five codes: 0 or less gives 0, 1–49 gives 256, 50–80
		/// gives 512, 81–99 gives 768, and 100 or more gives 1023. For example, 75 gives 512 and 90
		/// gives 768.
		/// </summary>
		protected uint convertQualityToCodeQ(int quality)
		{
			uint result;
			if(quality <= 0) {
				result = 0u;
			}else if(quality < 50) {
				result = 256u;
			} else if(quality <= 80) {
				result = 512u;
			}else {
				result = quality >= 100 ? 1023u : 768u;
			}
			return result;
		}

		/// <summary>
		/// A license limitation turns licensed technology off. When it is off, every teardown path
		/// skips the license release.
		/// </summary>
		public QTEncoder([MarshalAs(UnmanagedType.U1)]bool has_licenseLimitation)
		{
			if(has_licenseLimitation == true){
				activateLicensedTechnology = false;
			} else {
				activateLicensedTechnology = true;
			}
			this.initializeEncoder();
		}

		void finalEncodeTask()
		{
			if(this.activateLicensedTechnology == true){
				if(this.licenseRef != null) {
					NQTLic.QTReleaseSessionLicense(this.licenseRef);
					this.licenseRef = null;
				}
			}

			// First the license is released, then QTML is terminated, QuickTime is shut down,
			// components are closed and movies are exited. terminateEncoder, Dispose and resetQTML
			// repeat this exact order.
			NQTML.TerminateQTML();
			NQT.QTShutdown();
			NMediaHandlers.CloseComponent(null);
			NErrors.ExitMovies();
		}
		public void terminateEncoder()
		{
			if(this.activateLicensedTechnology == true) {
				if(this.licenseRef != null) {
					NQTLic.QTReleaseSessionLicense(this.licenseRef);
					this.licenseRef = null;
				}
			}

			NQTML.TerminateQTML();
			NQT.QTShutdown();
			NMediaHandlers.CloseComponent(null);
			NErrors.ExitMovies();
		}

		//vps14+
		public void writeVideo(SystemMemorySurface surface, long sample_time)
		{
			// An invalid frame descriptor makes the call do nothing, so the surface is neither
			// copied nor added to the media.
			VideoFrameInfo* frame = gVideoFrame;
			if (frame->isValid != 0){
				surface.copySurface(frame->baseAddress, frame->bufferSize);
			
				addVideoSamplesToMedia(gVideoMedia, gVideoFrame);
			}
		}
		public int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
		{
			// Clamps the request to the data the packet has not yet sounded. With 1024 samples, 2
			// channels and 1500 already sounded, 548 remain, so a request of 1000 becomes 548.
			if(write_data_count > packet.sampleCount * packet.numChannels - packet.soundedDataCount) {
				write_data_count = packet.sampleCount * packet.numChannels - packet.soundedDataCount;
			}
			if (gAudioSample->isValid != 0 && 0 < write_data_count){
				// Counts are interleaved values, so dividing by the channel count gives samples
				// per channel. In the example, 548 / 2 = 274.
				gAudioSample->numberOfSamples = write_data_count / packet.numChannels;

				Debug.DebugAssert(packet.numChannels == gAudioSample->channelCount && packet.samplesPerSec == gAudioSample->samplesPerSecond);
				AudioSampleInfo* sample = gAudioSample;
				// Byte size is channels × bits × samples / 8. For 2 channels of 16 bits and 274
				// samples, that is 1096 bytes.
				int sampleBufferSize = sample->channelCount * sample->bitsPerChannel * sample->numberOfSamples / 8;

				sbyte* sampleBuffer = (sbyte*)NQTML.NewPtrSysClear((uint)sampleBufferSize);
				gAudioSample->sampleBuffer = sampleBuffer;

				sample = gAudioSample;
				packet.soundData((int*)sample->sampleBuffer, sampleBufferSize, (int)sample->channelCount * (int)sample->numberOfSamples, (int)sample->bitsPerChannel);

				this.addAudioSamplesToMedia(gAudioMedia, gAudioSample);

				// The buffer is disposed and the pointer nulled right after the media add, so no
				// later call sees a freed buffer. The clamped count is returned whether or not
				// samples were written.
				sbyte* buffer = gAudioSample->sampleBuffer;
				if (buffer != null){
					NQT.HPDisposePtr(buffer);
					gAudioSample->sampleBuffer = null;
				}
			}
			return write_data_count;
		}

		public ColorFmt getInputVideoColorFormat()
		{
			return ColorFmt.X8R8G8B8;
		}
		//vps14-
		public void endImportAndExport()
		{
		}
		/// <summary>
		/// Joins the filters of every entry that matches the device type, and also the format
		/// unless the format is noSelect, with "|". For nonDevice with noSelect this gives
		/// "QuickTime Movie(*.mov)|*.mov|DV Stream(*.dv)|*.dv". It returns null when nothing
		/// matches.
		/// </summary>
		public static string getExportableFileFilter(QTOutPresetInfo preset_info)
		{
			string filter = null;
			foreach(ExportableFileInfo f in QTEncoder.getExportableFileList()){
				if(preset_info.deviceType == f.deviceType) {
					if(preset_info.format == QTFILEOUT_FORMAT.noSelect || preset_info.format == f.format){
						if(filter != null) {
							filter += "|";
						}
						filter += f.filter;
					}
				}
			}
			return filter;
		}
		public static List<ExportableFileInfo> getExportableFileList()
		{
			List<ExportableFileInfo> file_infos = new List<ExportableFileInfo>();

			// A new list is built on each call, so callers may change entries without affecting
			// later calls.
			file_infos.Add(new ExportableFileInfo("QuickTime Movie(*.mov)|*.mov", ".mov", 1299148630u, QTFILEOUT_DEVICETYPE.nonDevice, QTFILEOUT_FORMAT.mov, "mov.rtm", false));
			file_infos.Add(new ExportableFileInfo("DV Stream(*.dv)|*.dv", ".dv", 1685480225u, QTFILEOUT_DEVICETYPE.nonDevice, QTFILEOUT_FORMAT.dv, "DVStream.rtm", false));
			file_infos.Add(new ExportableFileInfo("3GPP(*.3gp)|*.3gp", ".3gp", 862417008u, QTFILEOUT_DEVICETYPE.mobile3G, QTFILEOUT_FORMAT.m3gp, "M3G3GP.rtm", true));
			file_infos.Add(new ExportableFileInfo("3GPP2(*.3g2)|*.3g2", ".3g2", 862417008u, QTFILEOUT_DEVICETYPE.mobile3G, QTFILEOUT_FORMAT.m3g2, "M3G3G2.rtm", true));
			file_infos.Add(new ExportableFileInfo("iPod(*.m4v)|*.m4v", ".m4v", 1295275552u, QTFILEOUT_DEVICETYPE.iPod, QTFILEOUT_FORMAT.m4v, "iPod.rtm", false));
			file_infos.Add(new ExportableFileInfo("AppleTV(*.m4v)|*.m4v", ".m4v", 1295275592u, QTFILEOUT_DEVICETYPE.AppleTV, QTFILEOUT_FORMAT.m4v, "AppleTV.rtm", false));
			file_infos.Add(new ExportableFileInfo("iPhone(*.m4v)|*.m4v", ".m4v", 1295275600u, QTFILEOUT_DEVICETYPE.iPhone, QTFILEOUT_FORMAT.m4v, "iPhone.rtm", false));
			file_infos.Add(new ExportableFileInfo("iPhone Cellular(*.3gp)|*.3gp", ".3gp", 1768974405u, QTFILEOUT_DEVICETYPE.iPhone, QTFILEOUT_FORMAT.m3gp, "iPhoneC.rtm", false));
			file_infos.Add(new ExportableFileInfo("MPEG-4(*.mp4)|*.mp4", ".mp4", 1836082996u, QTFILEOUT_DEVICETYPE.mpeg4, QTFILEOUT_FORMAT.mp4, "MPEG4.rtm", false));
			file_infos.Add(new ExportableFileInfo("PSP(*.mp4)|*.mp4", ".mp4", 1836082996u, QTFILEOUT_DEVICETYPE.psp, QTFILEOUT_FORMAT.mp4, "PSP.rtm", true));
			file_infos.Add(new ExportableFileInfo("PS3(*.mp4)|*.mp4", ".mp4", 1836082996u, QTFILEOUT_DEVICETYPE.ps3, QTFILEOUT_FORMAT.mp4, "PS3.rtm", true));
			file_infos.Add(new ExportableFileInfo("Picture(*.pct)|*.pct", ".pct", 1346978644u, QTFILEOUT_DEVICETYPE.picture, QTFILEOUT_FORMAT.pct, "PCT.rtm", false));
			return file_infos;
		}
		/// <summary>
		/// Takes the first entry that matches the device and format. If a preset type is chosen and
		/// getPresetList has a file for that device and type, that file replaces the entry's
		/// default preset name.
		/// </summary>
		public static ExportableFileInfo getFileInfoForExportComponent(QTOutPresetInfo preset_info)
		{
			ExportableFileInfo file_info = null;
			foreach(ExportableFileInfo f in QTEncoder.getExportableFileList()){
				if(preset_info.deviceType == f.deviceType) {
					if(preset_info.format == QTFILEOUT_FORMAT.noSelect || preset_info.format == f.format) {
						file_info = f;
						break;
					}
				}
			}
			if(file_info != null && preset_info.presetType != QTFILEOUT_PRESETTYPE.noSelect){
				string presetFileName = getPresetFileName(preset_info.deviceType, preset_info.presetType);
				if(presetFileName != null) {
					file_info.presetFileName = presetFileName;
				}
			}

			return file_info;
		}
		public static List<QTOutPresetInfo> getPresetList()
		{
			List<QTOutPresetInfo> preset_infos = new List<QTOutPresetInfo>();

			preset_infos.Add(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.psp, QTFILEOUT_PRESETTYPE.Compact, "PSP_Cpt.rtm"));
			preset_infos.Add(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.psp, QTFILEOUT_PRESETTYPE.Standard, "PSP_Std.rtm"));
			preset_infos.Add(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.psp, QTFILEOUT_PRESETTYPE.HighQuality, "PSP_HiQ.rtm"));
			preset_infos.Add(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.ps3, QTFILEOUT_PRESETTYPE.Compact, "PS3_Cpt.rtm"));
			preset_infos.Add(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.ps3, QTFILEOUT_PRESETTYPE.Standard, "PS3_Std.rtm"));
			preset_infos.Add(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.ps3, QTFILEOUT_PRESETTYPE.HighQuality, "PS3_HiQ.rtm"));

			return preset_infos;
		}

		/// <summary>
		/// Search preset type.
		/// </summary>
		/// <param name="device_type"></param>
		/// <param name="preset_type"></param>
		/// <returns>Preset file name or null(cannot found preset).</returns>
		public static string getPresetFileName(QTFILEOUT_DEVICETYPE device_type, QTFILEOUT_PRESETTYPE preset_type)
		{
			// Linear search that returns the first device and preset pair that matches, or null.
			foreach(QTOutPresetInfo f in QTEncoder.getPresetList()) {
				if(device_type == f.deviceType  &&  preset_type == f.presetType) {
					return f.presetFileName;
				}
			}
			return null;
		}
		/// <summary>
		/// Zero returns normally, -47 throws QTFileBusyException, and any other nonzero code throws
		/// CriticalError naming the function and the code.
		/// </summary>
		public static void checkQuickTimeAPIError(string func_name, short my_err)
		{
			if(my_err == -47) {
				throw new QTFileBusyException("fBsyErr");
			}
			else if(my_err != 0) {
				throw new CriticalError("QuickTimeAPI occurs an error.\nFunction = " + func_name + "\nError Code = " + my_err);
			}
		}

		public static void resetQTML()
		{
			NQTML.TerminateQTML();
			NQT.QTShutdown();
			NMediaHandlers.CloseComponent(null);
			NErrors.ExitMovies();
		}

		public double getConvertProgress()
		{
			return gConvertProgress;
		}
		public void cancelConvert()
		{
			gUserCancelled = true;
		}

		/// <summary>
		/// Runs the teardown only when disposing is true.
		/// </summary>
		protected unsafe void Dispose(bool disposing)
		{
			if(disposing){
				if(this.activateLicensedTechnology == true) {
					if(this.licenseRef != null) {
						NQTLic.QTReleaseSessionLicense(this.licenseRef);
						this.licenseRef = null;
					}
				}

				NQTML.TerminateQTML();
				NQT.QTShutdown();
				NMediaHandlers.CloseComponent(null);
				NErrors.ExitMovies();
			}
		}
		public void Dispose ()
		{
			Dispose(true);
		 	GC.SuppressFinalize (this);
		}
	}
}
