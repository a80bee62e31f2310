/*
 * Forwards capture work to a DirectShow-backed capture object: it lists connected video and audio
 * devices, selects them, sends device commands, records from a device to a file, and writes a file
 * back to a device. The capture object is created lazily by the device-list and interface queries,
 * which also subscribe its events. Its callbacks are relayed unchanged to the base class's raise
 * methods. Most other calls assume the object already exists; shutdown unsubscribes the handlers,
 * disposes the object and returns the state to EMPTY.
 */
namespace BlindEffects
{
	using System;
	using System.Collections.Generic;
	using MediaEncoders;

	/// <summary>
	/// Drawing, audio rendering and instance-resource hooks are no-ops that always report ready,
	/// because frames and audio arrive through the relayed capture events rather than the draw
	/// schedule.
	/// </summary>
	public sealed class SourceCaptor : CaptureSourceElement {
		private DShowCapture cap = null;
		SourceCaptorResource pluginResource;
		/// <summary>
		/// If filling Info throws, the finally block disposes the base before the exception
		/// propagates.
		/// </summary>
		public SourceCaptor() {
			bool is_success = false;
			try {
				Info.Name = "SourceCaptor"; Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "source captor";
				Info.CharCode = "DravoNia.SourceCaptor";
				Info.MajorVersion = 1u;
				Info.MinorVersion = 0u;
				Info.BuildVersion = 0u;
				is_success = true;
			}
			finally {
				if (!is_success) {
					base.Dispose(true);
				}
			}
		}

		private void OnFinalize() {
			ShutDownInterfaceToDevices();
		}

		public sealed override PluginResource CreatePluginResource() {
			return new SourceCaptorResource();
		}
		public sealed override void SetPluginResource(PluginResource res) {
			pluginResource = (SourceCaptorResource)res;
		}
		public sealed override void OnDraw(TargetTexture output, DrawSchedule info) {}
		public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting) {}
		public sealed override void OnClearInstanceResource() {}
		public sealed override bool isReadyToDraw(DrawSchedule schd) {
			return true;
		}
		public sealed override bool isResourceReady(DrawSchedule schd) {
			return true;
		}
		public sealed override AudioPacket onRenderAudio(DrawSchedule info) {
			return null;
		}
		/// <summary>
		/// Refreshes the cached media info from the capture object when one exists; otherwise the
		/// last cached value is returned.
		/// </summary>
		public sealed override ValueType getMediaInfo() {
			if (cap != null) mediaInfo = cap.GetGrabInfo();
			return mediaInfo;
		}
		/// <summary>
		/// Replaces any existing capture object without disposing it, so callers check for null
		/// first, as the lazy getters do. Setting READY here lets the host treat the device
		/// interface as the instance resource.
		/// </summary>
		public sealed override void SetUpInterfaceToDevices() {
			cap = new DShowCapture();
			cap.OnAnalyzed += new CaptureSourceOnAnalyzed(OnAnalyzedGrabInfo);
			cap.OnRenderedVideoData += new CaptureSourceOnRenderedVideoData(OnRenderedSampleVideoData);
			cap.OnRenderedAudioData += new CaptureSourceOnRenderedAudioData(OnRenderedSampleAudioData);
			cap.OnResolutionChangedEvt += new CaptureSourceOnResolutionChanged(OnResolutionChanged);
			cap.OnRenderingErrorEvt += new CaptureSourceOnRenderingError(OnRenderingError);
			InstanceResourceState = ResourceState.READY;
		}
		/// <summary>
		/// Each -= builds a fresh delegate, which still removes the handler because delegates
		/// compare equal by target and method. The field is nulled even when already null, so
		/// repeated shutdowns are harmless.
		/// </summary>
		public sealed override void ShutDownInterfaceToDevices() {
			if (cap != null) {
				cap.OnAnalyzed -= new CaptureSourceOnAnalyzed(OnAnalyzedGrabInfo);
				cap.OnRenderedVideoData -= new CaptureSourceOnRenderedVideoData(OnRenderedSampleVideoData);
				cap.OnRenderedAudioData -= new CaptureSourceOnRenderedAudioData(OnRenderedSampleAudioData);
				cap.OnResolutionChangedEvt -= new CaptureSourceOnResolutionChanged(OnResolutionChanged);
				cap.OnRenderingErrorEvt -= new CaptureSourceOnRenderingError(OnRenderingError);
				cap.Dispose();
			}
			cap = null;
			InstanceResourceState = ResourceState.EMPTY;
		}
		public sealed override SortedList<string, string> GetConnectedVideoDevicesNameList() {
			if (cap == null) SetUpInterfaceToDevices();
			return cap.ConnectedVideoDevicesNameList;
		}
		public sealed override SortedList<string, string> GetConnectedAudioDevicesNameList() {
			if (cap == null) SetUpInterfaceToDevices();
			return cap.ConnectedAudioDevicesNameList;
		}
		/// <summary>
		/// Unlike the list getters, this does not create the capture object and returns false when
		/// none exists.
		/// </summary>
		public sealed override bool ChooseDevice(string video_device, string audio_device) {
			return cap != null ? cap.ChooseDevice(video_device, audio_device) : false;
		}
		/// <summary>
		/// The assertion only checks in debug builds; in release a missing capture object surfaces
		/// as a NullReferenceException. The same holds for the other asserted forwarders below.
		/// </summary>
		public sealed override void TransferDeviceCommand(CaptureDeviceMode cmd) {
			Debug.DebugAssert(cap != null);
			cap.TransferDeviceCommand(cmd);
		}
		public sealed override bool HasInterfaceToDevices() {
			if (cap == null) SetUpInterfaceToDevices();
			return cap.HasInterfaceToDevices();
		}
		public sealed override bool HasDeviceController() {
			Debug.DebugAssert(cap != null);
			return cap.HasDeviceController();
		}
		public sealed override void WriteDeviceToFile(string file_path, string audio_device, int bitrate_index) {
			Debug.DebugAssert(cap != null);
			cap.WriteDeviceToFile(file_path,audio_device,bitrate_index);
		}
		public sealed override void WriteDeviceToFile(string file_path) {
			Debug.DebugAssert(cap != null);
			cap.WriteDeviceToFile(file_path);
		}
		public sealed override void WriteFileToDevice(string file_path) {
			Debug.DebugAssert(cap != null);
			cap.WriteFileToDevice(file_path);
		}
		public sealed override void CancelWriting() {
			Debug.DebugAssert(cap != null);
			cap.CancelWriting();
		}
		public sealed override CaptureDeviceMode GetCaptureDeviceMode() {
			Debug.DebugAssert(cap != null);
			return cap.GetCaptureDeviceMode();
		}

		public sealed override void OnAnalyzedGrabInfo(bool isVideo, bool isAudio) {
			base.raise_OnAnalyzed(isVideo, isAudio);
		}
		public sealed override ColorFmt GetColorFmt() {
			Debug.DebugAssert(cap != null);
			return cap.GetColorFmt();
		}
		/// <summary>
		/// Has no null check or assertion, so SetUpInterfaceToDevices must have run first; the same
		/// precondition applies to the audio setting and packet forwarders.
		/// </summary>
		public sealed override void SetOutputTexture(Texture texture) {
			cap.SetOutputTexture(texture);
		}
		public sealed override void OnRenderedSampleVideoData() {
			base.raise_OnRenderedVideoData();
		}
		public sealed unsafe override void GetAudioSetting(AudioSetting* setting) {
			cap.GetAudioSetting(setting);
		}
		public sealed override void SetOutputAudioPacket(AudioPacket packet) {
			cap.SetOutputAudioPacket(packet);
		}

		public sealed override void OnRenderedSampleAudioData() {
			base.raise_OnRenderedAudioData();
		}

		/// <summary>
		/// Returns null until SetPluginResource has supplied the resource; the mask texture getter
		/// works the same way.
		/// </summary>
		public sealed override PixelShader GetYUY2ToRGBPixelShader() {
			return pluginResource != null ? pluginResource.YUY2ToRGBPixelShader : null;
		}
		public sealed override StaticTexture GetMaskTexture() {
			return pluginResource != null ? pluginResource.MaskTexture : null;
		}
		/// <summary>
		/// Falls back to BGRA output when no capture object exists.
		/// </summary>
		public sealed override CaptureOutputFormat GetOutputFormat() {
			if (cap != null) {
				return cap.GetOutputFormat();
			}
			return CaptureOutputFormat.BGRA;
		}
		public sealed override CapturePreviewVideoRenderFormat GetPreviewVideoRenderFormat() {
			if (cap != null) {
				return cap.GetPreviewVideoRenderFormat();
			}
			return CapturePreviewVideoRenderFormat.COLOR_ENHANCEDVIDEORATIO;
		}
		public sealed override void OnResolutionChanged(int width, int height) {
			base.raise_OnResolutionChangedEvt(width, height);
		}
		public sealed override void OnRenderingError(Exception exception) {
			base.raise_OnRenderingErrorEvt(exception);
		}
		/// <summary>
		/// Only an explicit dispose shuts down the device interface; the finalizer path calls the
		/// base dispose alone.
		/// </summary>
		protected sealed override void Dispose(bool is_explicitly) {
			if (is_explicitly) {
				try {
					OnFinalize();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				base.Dispose(false);
			}
		}
	}
}
