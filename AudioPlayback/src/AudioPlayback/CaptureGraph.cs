/*
 * Wraps a capture source element and presents it as a source element of its own. Most properties
 * and device calls pass straight through to the wrapped source, while this class adds a connection
 * state, a device-selection parameter and per-instance resources. The constructor subscribes to
 * five source events. The analysis and resolution-change callbacks rebuild resources under
 * lockObject, and ReleaseResources unsubscribes, disposes the source and clears the resources.
 * privateState moves from a connecting state to Previewing or FileExporting when the source
 * reports analysis, and back to Disconnected on shutdown. Volume is a static field, so every
 * instance shares one value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Controls;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AudioPlayback
{
	public unsafe sealed partial class CaptureGraph : CaptureSourceElement
	{
		//----------------------------------------------------
		// 定数:
		//----------------------------------------------------
		public static readonly string CaptureGraphTextTitle = MessageTable.get( "textSourceTitle" );

		/// <summary>
		/// Code under which the device combo box is registered in ParamList.
		/// </summary>
		public static readonly string DeviceSelectTextTitle = MessageTable.get( "textSoundRecording" );
		public static readonly string DeviceSelectCharCode = "DEVICES";

		/// <summary>
		/// Volume runs from 0 to 1. SetVolume clamps to these bounds, and the constructor falls
		/// back to InitialVolume.
		/// </summary>
		public static readonly float MinVolume = 0.0f;
		public static readonly float InitialVolume = 0.5f;
		public static readonly float MaxVolume = 1.0f;

		// ボリューム
		private static float volume = CaptureGraph.InitialVolume;

		//----------------------------------------------------
		// メンバ変数:
		//----------------------------------------------------
		private CaptureSourceElement captureSource;

		//----------------------------------------------------
		// パラメータ:
		//----------------------------------------------------
		private SortedList<String, String> deviceList;
		/// <summary>
		/// Combo box built over deviceList. OnChooseDevice passes its current value as the audio
		/// device.
		/// </summary>
		private ParamComboBox deviceSelectParam;
		private AudioSetting audioSetting;
		private double reservedValue1;
		private double reservedValue2;

		//----------------------------------------------------
		// リソース:
		//----------------------------------------------------
		private Vertex vertex;
		/// <summary>
		/// Per-instance resources freed by ClearInstanceResource. Each is set to null after
		/// disposal, so clearing twice does nothing the second time.
		/// </summary>
		private Texture uploadTexture;
		private IRenderTarget renderTarget;
		private AudioPacket audioPacket;

		// フルサイズアップロードテクスチャを作成可能かどうか？
		private bool canCreateFullSizeTexture;

		// ソフトウェア色空間取得
		private bool useSoftwareColorConversion;

		// 排他テスト
		private bool isRenderingExclusive;
		/// <summary>
		/// Guards resource rebuilds and teardown. Monitor locks are reentrant, so ReleaseResources
		/// can call ClearInstanceResource while already holding this lock.
		/// </summary>
		private object lockObject;

		//----------------------------------------------------
		// イベント:
		//----------------------------------------------------
		public event CaptureGraphStartRenderingHandler onStartRendering;
		/// <summary>
		/// onStopRendering is raised by ShutDownInterfaceToDevices, and onRenderingError by
		/// OnRenderingError, with this graph as sender.
		/// </summary>
		public event CaptureGraphStopRenderingHandler onStopRendering;
		public event CaptureGraphRenderedHandler onRendered;
		public event CaptureGraphErrorHandler onRenderingError;

		// レンダリング待ちか
		// 排他テストON
		private void BeginRenderingExclusive()
		{
			// The flag makes StartTimer run once per begin. A second Begin would otherwise add a
			// timer reference that the single matching End never releases.
			if( !this.isRenderingExclusive )
			{
				RefCountedTimer.StartTimer();
				this.isRenderingExclusive = true;
			}
		}

		// レンダリング終わったか
		// 排他テストOFF
		private void EndRenderingExclusive()
		{
			// StopTimer runs only if a Begin was recorded, which keeps start and stop calls
			// balanced.
			if( this.isRenderingExclusive )
			{
				RefCountedTimer.StopTimer();
				this.isRenderingExclusive = false;
			}
		}

		// 排他開始
		private void EnterLock()
		{
			// Must be paired with ExitLock on the same thread. Monitor.Exit throws
			// SynchronizationLockException when the caller does not hold the lock.
			Monitor.Enter( this.lockObject );
		}

		// 排他終了
		private void ExitLock()
		{
			Monitor.Exit( this.lockObject );
		}

		// コンストラクタ
		public CaptureGraph( CaptureSourceElement source )
		{
			this.isRenderingExclusive = false;

			// If any step throws, succeeded stays false and the finally block disposes the partly
			// built object. lockObject is assigned last, so after an early failure
			// ReleaseResources skips its work and only base.Dispose runs.
			bool succeeded = false;

			try
			{
				{
					this.Info.Name = CaptureGraph.CaptureGraphTextTitle;
					this.Info.Auth = "DravoNia";
					this.Info.DetailInfo = "capture graph";
					this.Info.CharCode = "DravoNia.CaptureGraph";
					this.Info.MajorVersion = 1;
					this.Info.MinorVersion = 0;
					this.Info.BuildVersion = 0;
				}

				{
					this.captureSource = source;

					// ReleaseResources later removes these handlers using new delegates. C#
					// delegate removal matches by target and method, so those new instances still
					// detach the originals.
					this.captureSource.OnAnalyzed += new CaptureSourceOnAnalyzed( this.OnAnalyzedGrabInfo );
					this.captureSource.OnRenderedVideoData += new CaptureSourceOnRenderedVideoData( this.OnRenderedSampleVideoData );
					this.captureSource.OnRenderedAudioData += new CaptureSourceOnRenderedAudioData( this.OnRenderedSampleAudioData );
					this.captureSource.OnResolutionChangedEvt += new CaptureSourceOnResolutionChanged( this.OnResolutionChanged );
					this.captureSource.OnRenderingErrorEvt += new CaptureSourceOnRenderingError( this.OnRenderingError );
				}

				// デバイス選択パラメータ
				{

					this.deviceList = new SortedList<System.String,System.String>();
					// Empty default value. The list starts empty, so HasAudioDevice is false until
					// entries are added.
					this.deviceSelectParam = new ParamComboBox( CaptureGraph.DeviceSelectTextTitle, CaptureGraph.DeviceSelectCharCode, "", this.deviceList );
					this.ParamList.Add( ( deviceSelectParam ) );
				}

				// クリア
				this.privateState = CaptureSourceStatus.Disconnected;
				this.canCreateFullSizeTexture = false;

				// ボリューム初期化
				if( CaptureGraph.volume == CaptureGraph.MinVolume )
				{
					// Because volume is static, a value of exactly 0 (for example after
					// SetVolume(0)) is put back to 0.5 whenever another graph is constructed.
					CaptureGraph.volume = CaptureGraph.InitialVolume;
				}

				// 排他用
				this.lockObject = new object();

				succeeded = true;
			}
			finally
			{
				if( !succeeded )
				{
					Dispose( true );
				}
			}
		}

		// デストラクタ
		// publicにする話もあったけど、やめときました。
		private void ReleaseResources()
		{
			// 排他開始
			if( this.lockObject != null )
			{
				// ClearInstanceResource takes this same lock again, which is allowed because the
				// lock is reentrant.
				lock( lockObject )
				{
					if( this.captureSource != null )
					{
						this.captureSource.OnAnalyzed -= new CaptureSourceOnAnalyzed( this.OnAnalyzedGrabInfo );
						this.captureSource.OnRenderedVideoData -= new CaptureSourceOnRenderedVideoData( this.OnRenderedSampleVideoData );
						this.captureSource.OnRenderedAudioData -= new CaptureSourceOnRenderedAudioData( this.OnRenderedSampleAudioData );
						this.captureSource.OnResolutionChangedEvt -= new CaptureSourceOnResolutionChanged( this.OnResolutionChanged );
						this.captureSource.OnRenderingErrorEvt -= new CaptureSourceOnRenderingError( this.OnRenderingError );

						{
							CaptureSourceElement y;
							if( null != ( y = this.captureSource ) )
							{
								// The graph owns the wrapped source and disposes it here. Later
								// calls that forward to captureSource without a null check then
								// fail.
								y.Dispose();
								this.captureSource = null;
							}
						}
					}

					this.ClearInstanceResource();
				}
				// Set to null after the lock is released, so a second ReleaseResources call does
				// nothing.
				this.lockObject = null;
			}
		}

		// 作成する
		public static CaptureGraph createCaptureGraph()
		{
			// Construction is delegated to Engine.
			return Engine.CreateCaptureGraph();
		}

		public CaptureSourceElement Source
		{
			get { return captureSource; }
		}

		/// <summary>
		/// Disposes the upload texture, vertex, render target and audio packet under the lock. It
		/// then stops sound for this graph and marks InstanceResourceState as None. lockObject must
		/// still be set when this is called.
		/// </summary>
		public override sealed void ClearInstanceResource()
		{
			lock( this.lockObject )
			{
				{
					Texture y;
					if( null != ( y = this.uploadTexture ) )
					{
						y.Dispose();
						this.uploadTexture = null;
					}
				}

				{
					Vertex y;
					if( null != ( y = this.vertex ) )
					{
						y.Dispose();
						this.vertex = null;
					}
				}

				{
					IRenderTarget y;
					if( null != ( y = this.renderTarget ) )
					{
						// The render target is disposed only if it implements IDisposable, but the
						// reference is cleared in either case.
						IDisposable d = y as IDisposable;
						if( d != null )
							d.Dispose();
						this.renderTarget = null;
					}
				}

				{
					AudioPacket y;
					if( null != ( y = this.audioPacket ) )
					{
						y.Dispose();
						this.audioPacket = null;
					}
				}
			}

			// Called outside the lock, after all four resources have been released.
			Engine.soundStop( this );

			this.InstanceResourceState = ResourceState.None;
		}

		public override sealed void OnDraw( TargetTexture output, DrawSchedule info )
		{
		}

		public override sealed void Draw( CycleTarget output, DrawSchedule info )
		{
		}

		public override sealed AudioPacket onRenderAudio( DrawSchedule info )
		{
			return null;
		}
		
		public override sealed AudioPacket renderAudio( DrawSchedule info )
		{
			return null;
		}

		/// <summary>
		/// Width and the properties that follow read captureSource with no null check. They are
		/// valid only while a source is attached, that is, before ReleaseResources.
		/// </summary>
		public override int Width
		{
			get { return this.captureSource.Width; }
		}

		public override int Height
		{
			get { return this.captureSource.Height; }
		}

		public override Int64 OneFrameTime
		{
			get { return this.captureSource.OneFrameTime; }
		}

		public override double FrameRate
		{
			get{ return this.captureSource.FrameRate; }
		}
		
		public override bool HasVideo
		{
			// MarshalAs I1 marshals the bool as a single byte when it crosses into unmanaged code.
			[return: MarshalAs( UnmanagedType.I1 )]
			get { return captureSource.HasVideo; }
		}

		public override bool HasAudio
		{
			[return: MarshalAs( UnmanagedType.I1 )]
			get { return this.captureSource.HasAudio; }
		}
		
		public override bool IsInterlaced
		{
			[return: MarshalAs( UnmanagedType.I1 )]
			get { return this.captureSource.IsInterlaced; }
		}

		public override int AspectRatioX
		{
			get { return captureSource.AspectRatioX; }
		}

		public override int AspectRatioY
		{
			get { return captureSource.AspectRatioY; }
		}
		
		public override sealed ValueType getMediaInfo()
		{
			return this.captureSource.getMediaInfo();
		}
		
		public override sealed void ShutDownInterfaceToDevices()
		{
			// The order is: shut down the source, empty the device list, set the state to
			// Disconnected, then free resources. If rendering was marked exclusive, the timer is
			// stopped as in EndRenderingExclusive, and listeners also get onStopRendering.
			this.captureSource.ShutDownInterfaceToDevices();
			this.deviceList.Clear();
			this.privateState = CaptureSourceStatus.Disconnected;
			this.canCreateFullSizeTexture = false;

			// リソースをクリアする
			this.ClearInstanceResource();

			// レンダリング実行中か
			if( this.isRenderingExclusive )
			{
				RefCountedTimer.StopTimer();

				this.isRenderingExclusive = false;
				if( this.onStopRendering != null )
					this.onStopRendering( this );
			}
		}

		public override sealed SortedList<String,String> GetConnectedVideoDevicesNameList()
		{
			// Returns null when no source is attached.
			if( this.captureSource != null )
			{
				return this.captureSource.GetConnectedVideoDevicesNameList();
			}
			return null;
		}

		public override sealed SortedList<String,String> GetConnectedAudioDevicesNameList()
		{
			if( this.captureSource != null )
			{
				return this.captureSource.GetConnectedAudioDevicesNameList();
			}
			return null;
		}
		
		[return: MarshalAs( UnmanagedType.I1 )]
		public bool HasAudioDevice()
		{
			// True only when deviceList holds at least one entry. ShutDownInterfaceToDevices
			// empties the list.
			return ( ( this.deviceList != null ) && ( 0 < this.deviceList.Count ) );
		}

		[return: MarshalAs( UnmanagedType.I1 )]
		public override sealed bool ChooseDevice( String video_device, String audio_device )
		{
			// The full-size texture flag is reset before forwarding. The method returns false when
			// there is no source.
			this.canCreateFullSizeTexture = false;
			if( this.captureSource != null )
			{
				return this.captureSource.ChooseDevice( video_device, audio_device );
			}
			return false;
		}

		public override sealed void TransferDeviceCommand( CaptureDeviceMode cmd )
		{
			this.captureSource.TransferDeviceCommand( cmd );
		}

		[return: MarshalAs( UnmanagedType.I1 )]
		public override sealed bool HasInterfaceToDevices()
		{
			return this.captureSource.HasInterfaceToDevices();
		}
		
		[return: MarshalAs( UnmanagedType.I1 )]
		public override sealed bool HasDeviceController()
		{
			// Asks the source only while Previewing or FileExporting. In the connecting and
			// Disconnected states the answer is false.
			switch( this.privateState )
			{
				 case CaptureSourceStatus.Previewing: 
				 case CaptureSourceStatus.FileExporting: 
					return this.captureSource.HasDeviceController();
				
					 default: 
					break;
			}
			return false;
		}
		
		// デバイスの選択が変更させる
		[return: MarshalAs( UnmanagedType.I1 )]
		public bool OnChooseDevice( String video_device )
		{
			// The video device comes from the caller, and the audio device from the combo box's
			// current non-animated value.
			return ChooseDevice( video_device, this.deviceSelectParam.ValueNotAnimated );
		}

		public override sealed void WriteDeviceToFile( String file_path, String audio_device, int bitrate_index )
		{
			this.captureSource.WriteDeviceToFile( file_path, audio_device, bitrate_index );
			// The state is set after the source call. OnAnalyzedGrabInfo later turns
			// FileExportConnecting into FileExporting. Unlike the one-argument overload, this one
			// leaves canCreateFullSizeTexture unchanged.
			this.privateState = CaptureSourceStatus.FileExportConnecting;
		}

		public override sealed void WriteDeviceToFile( String file_path )
		{
			this.canCreateFullSizeTexture = false;
			this.captureSource.WriteDeviceToFile( file_path );
			this.privateState = CaptureSourceStatus.FileExportConnecting;
		}

		public override sealed void WriteFileToDevice( String file_path )
		{
			this.captureSource.WriteFileToDevice( file_path );
		}

		public override sealed void CancelWriting()
		{
			this.canCreateFullSizeTexture = false;
			this.captureSource.CancelWriting();
			// Returns to PreviewConnecting, which the next analysis callback turns into
			// Previewing.
			this.privateState = CaptureSourceStatus.PreviewConnecting;
		}
		
		public override sealed CaptureDeviceMode GetCaptureDeviceMode()
		{
			return this.captureSource.GetCaptureDeviceMode();
		}

		/// <summary>
		/// Runs when the source finishes analysing its stream. Under the lock it refreshes
		/// mediaInfo, rebuilds instance resources with audioSetting, picks the colour-conversion
		/// path and advances a connecting state. It then raises OnAnalyzed while the lock is still
		/// held.
		/// </summary>
		public override sealed void OnAnalyzedGrabInfo( [MarshalAs( UnmanagedType.U1 )] bool isVideo, [MarshalAs( UnmanagedType.U1 )] bool isAudio )
		{
			lock( this.lockObject )
			{
				this.mediaInfo = this.captureSource.getMediaInfo();
				Debug.DebugAssert( this.mediaInfo != null );

				this.OnCreateInstanceResource( null, this.audioSetting );
				// Example: a YUY2 source on a device without YUY2 texture support gives true
				// (software conversion). Any other format, or YUY2 with support, gives false.
				this.useSoftwareColorConversion = ( ( this.GetColorFmt() == ColorFmt.YUY2 ) && ( !DrawingCaps.canUseYUY2Texture() ) );

				// Only the two connecting states advance; any other state is left as it is.
				switch( this.privateState )
				{
					// 初回キャプチャ開始
					case CaptureSourceStatus.PreviewConnecting: 
					{
						this.privateState = CaptureSourceStatus.Previewing;
						break;
					}
				
					// ファイルエクスポート
					case CaptureSourceStatus.FileExportConnecting: 
					{
						this.privateState = CaptureSourceStatus.FileExporting;
						break;
					}
				
					default: 
						break;
				}

				this.raise_OnAnalyzed( isVideo, isAudio );
			}
		}

		public override sealed ColorFmt GetColorFmt()
		{
			return this.captureSource.GetColorFmt();
		}

		public override sealed void SetOutputTexture( Texture texture )
		{
			this.captureSource.SetOutputTexture( texture );
		}
		public override sealed void GetAudioSetting( AudioSetting* setting )
		{
			this.captureSource.GetAudioSetting( setting );
		}

		public override sealed void SetOutputAudioPacket( AudioPacket packet )
		{
			this.captureSource.SetOutputAudioPacket( packet );
		}
		
		public override sealed PixelShader GetYUY2ToRGBPixelShader()
		{
			// These getters return null or the unknown format when no source is attached, instead
			// of throwing.
			return ( ( this.captureSource != null ) ? this.captureSource.GetYUY2ToRGBPixelShader() : null );
		}
		
		public override sealed StaticTexture GetMaskTexture()
		{
			return ( ( this.captureSource != null ) ? this.captureSource.GetMaskTexture() : null );
		}
		
		public override sealed CaptureOutputFormat GetOutputFormat()
		{
			return ( ( this.captureSource != null ) ? this.captureSource.GetOutputFormat() : CaptureOutputFormat.unknown );
		}

		public override sealed CapturePreviewVideoRenderFormat GetPreviewVideoRenderFormat()
		{
			return ( ( this.captureSource != null ) ? this.captureSource.GetPreviewVideoRenderFormat() : CapturePreviewVideoRenderFormat.unknown );
		}

		/// <summary>
		/// Refreshes mediaInfo and rebuilds resources for the new size. It holds the same lock as
		/// teardown, so a rebuild and a release cannot interleave.
		/// </summary>
		public override sealed void OnResolutionChanged( Int32 width, Int32 height )
		{
			lock( this.lockObject )
			{
				this.mediaInfo = this.captureSource.getMediaInfo();

				// Width and Height are read from the source after mediaInfo has been refreshed.
				Debug.Print( "CaptureGraph::OnResolutionChanged = " + this.Width.ToString() + ", " + this.Height.ToString() );

				this.OnCreateInstanceResource( null, this.audioSetting );
			}
		}

		public override sealed void OnRenderingError( Exception exception )
		{
			// Forwards source errors with this graph as sender. Nothing happens if there is no
			// subscriber.
			if( this.onRenderingError != null )
				this.onRenderingError( this, exception );
		}

		#region トランスポートコマンド
		/// <summary>
		/// Each transport method sends one CaptureDeviceMode through TransferDeviceCommand. The two
		/// rewind variants map to the Reverse modes.
		/// </summary>
		public void Play()
		{
			TransferDeviceCommand( CaptureDeviceMode.Play );
		}
		public void Stop()
		{
			TransferDeviceCommand( CaptureDeviceMode.Stop );
		}
		public void Pause()
		{
			TransferDeviceCommand( CaptureDeviceMode.Pause );
		}
		public void FastForward()
		{
			TransferDeviceCommand( CaptureDeviceMode.FastForward );
		}
		public void FastRewind()
		{
			TransferDeviceCommand( CaptureDeviceMode.FastRewind );
		}
		public void PlayFastestForward()
		{
			TransferDeviceCommand( CaptureDeviceMode.PlayFastestForward );
		}
		public void PlaySlowestForward()
		{
			TransferDeviceCommand( CaptureDeviceMode.PlaySlowestForward );
		}
		public void PlayFastestRewind()
		{
			TransferDeviceCommand( CaptureDeviceMode.PlayFastestReverse );
		}
		public void PlaySlowestRewind()
		{
			TransferDeviceCommand( CaptureDeviceMode.PlaySlowestReverse );
		}
		#endregion

		/// <summary>
		/// Becomes true once OnAnalyzedGrabInfo or OnResolutionChanged has stored media info.
		/// </summary>
		public bool IsAnalyzed
		{
			[return: MarshalAs( UnmanagedType.I1 )]
			get { return ( this.mediaInfo != null ); }
		}

		/// <summary>
		/// The value is shared by all graphs, not kept per instance.
		/// </summary>
		public float GetVolume()
		{
			return CaptureGraph.volume;
		}
		
		public void SetVolume( float value )
		{
			// Values are clamped to the range: SetVolume(1.5) stores 1.0, SetVolume(-0.2) stores
			// 0.0, and SetVolume(0.3) stores 0.3.
			if( (double)value < (double)CaptureGraph.MinVolume )
			{
				CaptureGraph.volume = CaptureGraph.MinVolume;
			}
			else if( (double)CaptureGraph.MaxVolume < (double)value )
			{
				CaptureGraph.volume = CaptureGraph.MaxVolume;
			}
			else
			{
				CaptureGraph.volume = value;
			}
		}

		/// <summary>
		/// When disposing, base.Dispose(true) runs in finally, so it still runs even if
		/// ReleaseResources throws.
		/// </summary>
		protected override sealed void Dispose( [MarshalAs( UnmanagedType.I1 )] bool disposing )
		{
			if( disposing )
			{
				try
				{
					this.ReleaseResources();
				}
				finally
				{
					base.Dispose( true );
				}
			}
			else
			{
				base.Dispose( false );
			}
		}
	}
}
