using System;
using System.Collections.Generic;

namespace AudioPlayback
{
	/// <summary>
	/// CaptureGraph の残り: デバイスとの接続と、キャプチャした映像・音声の受け取り。
	/// </summary>
	public unsafe sealed partial class CaptureGraph
	{
		// デバイスとの接続 (ShutDownInterfaceToDevices の逆)
		public override sealed void SetUpInterfaceToDevices()
		{
			this.captureSource.SetUpInterfaceToDevices();

			// 音声デバイスの選択肢
			this.deviceList.Clear();
			SortedList<String, String> audio_devices = this.captureSource.GetConnectedAudioDevicesNameList();
			if( audio_devices != null )
			{
				foreach( KeyValuePair<String, String> device in audio_devices )
				{
					this.deviceList.Add( device.Key, device.Value );
				}
			}

			this.privateState = CaptureSourceStatus.PreviewConnecting;
		}

		// 映像 1 フレームを受け取った
		public override sealed void OnRenderedSampleVideoData()
		{
			lock( this.lockObject )
			{
				if( this.onRendered != null )
					this.onRendered( true, this.renderTarget, false, null );
			}
		}

		// 音声パケットを受け取った: 音量をかけて再生へ送る
		public override sealed void OnRenderedSampleAudioData()
		{
			lock( this.lockObject )
			{
				AudioPacket packet = this.audioPacket;
				if( packet == null )
					return;

				// デバイス側はパケットを使い回すので、複製を再生へ送る
				AudioPacket sound = (AudioPacket)packet.deepCopy();
				sound.volume = CaptureGraph.volume;
				sound.animateVolume( i => CaptureGraph.volume );
				Engine.soundOut( this, sound );

				if( this.onRendered != null )
					this.onRendered( false, null, true, packet );
			}
		}
	}
}
