/*
 * Connects a capture source to its devices and lists the connected audio devices. On resource
 * creation it rebuilds the upload texture, render target and audio packet under lockObject, then
 * begins exclusive rendering. Each captured video frame is then drawn from the upload texture into
 * the render target, converting YUY2 in a shader when needed. Each audio packet is copied, given
 * the shared static volume and sent to the engine. The resource and sample callbacks all take
 * lockObject.
 */
using System;
using System.Collections.Generic;

namespace AudioPlayback
{
	/// <summary>
	/// CaptureGraph の残り: デバイスとの接続、解析後のリソース作成と、キャプチャした映像・音声の受け取り。
	/// </summary>
	public unsafe sealed partial class CaptureGraph
	{
		// デバイスとの接続 (ShutDownInterfaceToDevices の逆)
		public override sealed void SetUpInterfaceToDevices()
		{
			this.captureSource.SetUpInterfaceToDevices();

			// 音声デバイスの選択肢
			this.deviceList.Clear();
			// A null list simply leaves deviceList empty.
			SortedList<String, String> audio_devices = this.captureSource.GetConnectedAudioDevicesNameList();
			if( audio_devices != null )
			{
				foreach( KeyValuePair<String, String> device in audio_devices )
				{
					this.deviceList.Add( device.Key, device.Value );
				}
			}

			// The state becomes PreviewConnecting only after the source has connected and the
			// device list is filled.
			this.privateState = CaptureSourceStatus.PreviewConnecting;
		}

		// 解析結果に合わせてリソースを作り直す: 映像はアップロードテクスチャと描画先、音声はパケット
		public override sealed void OnCreateInstanceResource( DrawSchedule schd, AudioSetting setting )
		{
			lock( this.lockObject )
			{
				// Outputs are detached and old resources cleared, and any exclusive rendering is
				// ended, before new resources are made.
				this.SetOutputTexture( null );
				this.SetOutputAudioPacket( null );
				this.ClearInstanceResource();
				this.StopRendering();

				if( this.HasVideo )
				{
					// YUY2 テクスチャが使えなければ 2 画素を 1 テクセル (A8R8G8B8) で送り、シェーダで変換する
					this.useSoftwareColorConversion = ( ( this.GetColorFmt() == ColorFmt.YUY2 ) && ( !DrawingCaps.canUseYUY2Texture() ) );
					// In the fallback, a YUY2 pixel pair (4 bytes) fits one A8R8G8B8 texel, so the
					// width halves: 1920×1080 uploads as 960×1080.
					this.uploadTexture = this.useSoftwareColorConversion
						? new DynamicTexture( this.Width / 2, this.Height, ColorFmt.A8R8G8B8 )
						: new DynamicTexture( this.Width, this.Height, this.GetColorFmt() );
					this.vertex = Drawing.CreateRectVertex( 1, this.Width, this.Height );
					this.renderTarget = new TargetTexture( this.Width, this.Height, this.Width, this.Height );
					this.SetOutputTexture( this.uploadTexture );
				}

				if( this.HasAudio )
				{
					AudioSetting device_setting = setting;
					// device_setting starts as the requested setting and is overwritten in place
					// with what the device reports.
					this.GetAudioSetting( &device_setting );
					this.audioSetting = device_setting;
					this.audioPacket = new AudioPacket( device_setting.samplesPerSec, device_setting.numChannels );
					this.SetOutputAudioPacket( this.audioPacket );
					Engine.soundStart( this );
				}

				this.InstanceResourceState = ResourceState.Created;

				// Paired with StopRendering, which ends exclusive rendering and raises
				// onStopRendering before the next rebuild.
				this.BeginRenderingExclusive();
				if( this.onStartRendering != null )
					this.onStartRendering( this, this.HasVideo, this.renderTarget, this.HasAudio );
			}
		}

		private void StopRendering()
		{
			// Only ends rendering that was begun, so calling it before any start does nothing.
			if( this.isRenderingExclusive )
			{
				this.EndRenderingExclusive();
				if( this.onStopRendering != null )
					this.onStopRendering( this );
			}
		}

		// 映像 1 フレームを受け取った: アップロードテクスチャを描画先へ描く
		public override sealed void OnRenderedSampleVideoData()
		{
			lock( this.lockObject )
			{
				// Frames that arrive before resources exist, or while they are being rebuilt, are
				// dropped.
				if( this.renderTarget == null || this.uploadTexture == null )
					return;

				DrawArg arg = new DrawArg();
				arg.RenderingTarget = this.renderTarget;
				arg.Texture0 = this.uploadTexture;
				arg.Vertex = this.vertex;
				arg.TextureFilter = TextureFiltering.Point;
				if( this.useSoftwareColorConversion )
				{
					arg.Texture1 = this.GetMaskTexture();
					arg.PixelShader = this.GetYUY2ToRGBPixelShader();
					// Picks the conversion constants by frame height: 480 lines use BT.601, and
					// 720 or more use BT.709.
					arg.PixelShaderConstant = ( this.Height < 720 ) ? Engine.resource.psYUY2toRGBConstantsBT601 : Engine.resource.psYUY2toRGBConstantsBT709;
				}
				Drawing.Draw( arg );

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
				// Every sample of the copy is held at the current static volume.
				sound.animateVolume( i => CaptureGraph.volume );
				Engine.soundOut( this, sound );

				// Listeners get the device's own packet, not the copy sent to playback.
				if( this.onRendered != null )
					this.onRendered( false, null, true, packet );
			}
		}
	}
}
