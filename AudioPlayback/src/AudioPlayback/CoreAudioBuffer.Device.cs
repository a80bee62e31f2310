/*
 * Opens a Core Audio client and render client, records the device buffer size, creates a ring
 * buffer and packs everything the output thread needs into one parameter object. coreAudioPlay
 * starts the device and the output thread. sync, called from the management thread, drains
 * packetList, resamples each packet to the device rate and writes it to the ring buffer. The
 * output thread repeatedly fills the device's free space from that ring buffer.
 * coreAudioFinishWriteStream signals the thread to exit, joins it, then stops the device and
 * releases the clients and ring buffer.
 */
using System;
using System.Threading;

namespace AudioPlayback
{
	/// <summary>
	/// CoreAudioBuffer の残り: オーディオ クライアントの準備と後始末、出力スレッド、
	/// パケットをリングバッファへ送る sync。
	/// リングバッファと出力は内部表現の 32 bit PCM のまま (setting.bitPerSample == 32)。
	/// </summary>
	public unsafe partial class CoreAudioBuffer
	{
		// デバイス側バッファの長さ (ミリ秒)
		const uint DeviceBufferMilliseconds = 100;
		// リングバッファの既定ブロック数 (1 ブロック = 1 秒)
		const int PacketBufferBlocks = 3;

		// 出力ストリームの準備
		protected unsafe void coreAudioReadyWriteStream()
		{
			CoreAudioClient* client;
			// Every failure returns before isAvailable is set, so coreAudioPlay then does nothing.
			if (NCoreAudio.Open(&client) != 0)
				return;
			pClientOut = client;
			if (NCoreAudio.Initialize(client, setting, DeviceBufferMilliseconds) != 0)
			{
				NCoreAudio.Release(client);
				pClientOut = null;
				return;
			}

			uint frames;
			NCoreAudio.GetBufferSize(client, &frames);
			// bufferLengthOut is in frames and bounds how much the output thread can write per
			// pass.
			bufferLengthOut = frames;

			AudioRenderClient* render;
			if (NCoreAudio.OpenRenderClient(client, &render) != 0)
			{
				NCoreAudio.Release(client);
				pClientOut = null;
				return;
			}
			pRenderClient = render;
			// The thread sleeps half the device buffer, 50 ms, between fills.
			sleepPeriod = DeviceBufferMilliseconds / 2;

			// Three one-second blocks at the output rate and channel count.
			coreAudioPacketBuffer = new LayersAudioBuffer(setting.samplesPerSec, setting.numChannels, PacketBufferBlocks);

			// The output thread sees the clients, ring buffer, setting and lock only through this
			// object; exitThread is its stop signal.
			CoreAudioRenderingThreadParam param = new CoreAudioRenderingThreadParam();
			param.pClientOut = pClientOut;
			param.pRenderClient = pRenderClient;
			param.pDataOut = null;
			param.sleepPeriod = sleepPeriod;
			param.bufferLengthOut = bufferLengthOut;
			param.coreAudioPacketBuffer = coreAudioPacketBuffer;
			param.setting = setting;
			param.exitThread = false;
			param.lockObject = lockObject;
			coreAudioRenderingThreadParam = param;

			isAvailable = true;
		}

		// 出力ストリームの後始末
		protected unsafe void coreAudioFinishWriteStream()
		{
			// The exit flag is set before joining. The join is skipped when called on the output
			// thread itself, which would otherwise wait on itself.
			if (coreAudioRenderingThreadParam != null)
				coreAudioRenderingThreadParam.exitThread = true;
			Thread thread = coreAudioRenderingThread;
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
			coreAudioRenderingThread = null;

			// The device is stopped before the render client and then the client are released.
			if (pClientOut != null)
				NCoreAudio.Stop(pClientOut);
			if (pRenderClient != null)
			{
				NCoreAudio.Release(pRenderClient);
				pRenderClient = null;
			}
			if (pClientOut != null)
			{
				NCoreAudio.Release(pClientOut);
				pClientOut = null;
			}
			if (coreAudioPacketBuffer != null)
			{
				coreAudioPacketBuffer.Dispose();
				coreAudioPacketBuffer = null;
			}
			isAvailable = false;
		}

		// 再生開始: デバイスを動かし、出力スレッドを立てる
		public void coreAudioPlay()
		{
			// Does nothing when setup failed or a thread is already running.
			if (!isAvailable || coreAudioRenderingThread != null)
				return;
			NCoreAudio.Start(pClientOut);

			Thread thread = new Thread(coreAudioRenderingThreadFunc);
			thread.Priority = ThreadPriority.Highest;
			thread.IsBackground = true;
			coreAudioRenderingThread = thread;
			thread.Start(coreAudioRenderingThreadParam);
		}

		// 溜まったパケットをリングバッファへ送る (管理スレッドから、enter() の中で)
		public void sync()
		{
			while (packetList.Count != 0)
			{
				AudioPacket packet = packetList.First.Value;
				packetList.RemoveFirst();
				// Resampling happens only when the rates differ and the packet's rate is known
				// (positive).
				if (packet.samplesPerSec != setting.samplesPerSec && packet.samplesPerSec > 0)
				{
					// Copied to locals so their addresses can be passed, then stored back so the
					// next packet continues from them.
					double remain = convSamplingRateRemainValue;
					double offset = convSamplingRateSrcOffset;
					// A copy of this packet is swapped in as the stored previous packet, and the
					// copy stored before it becomes this packet's prePacket, for interpolation
					// across the boundary.
					packet.prePacket = Interlocked.Exchange(ref convSamplingRatePrePacket, (AudioPacket)packet.deepCopy());
					AudioPacket converted = packet.convertSamplingRate(setting.samplesPerSec, &remain, &offset);
					convSamplingRateRemainValue = remain;
					convSamplingRateSrcOffset = offset;
					packet.Dispose();
					packet = converted;
				}
				coreAudioWriteStream(packet);
				// The packet, or its converted replacement, is disposed once coreAudioWriteStream
				// returns.
				packet.Dispose();
			}
		}

		// デバイスの空きをリングバッファの中身で埋める (足りない分は無音)
		protected unsafe static int coreAudioRenderingThreadFuncCore(CoreAudioRenderingThreadParam param)
		{
			uint padding;
			int result = NCoreAudio.GetQueuedFrames(param.pClientOut, &padding);
			// A nonzero result from any device call is returned to the caller as it is.
			if (result != 0)
				return result;
			// Free frames are the buffer length minus the frames still queued: 4800 with 3000
			// queued leaves 1800.
			uint frames = param.bufferLengthOut - padding;
			if (frames == 0)
				return 0;

			byte* data;
			result = NCoreAudio.GetBuffer(param.pRenderClient, frames, &data);
			if (result != 0)
				return result;
			param.pDataOut = data;
			// The count is in 32-bit samples, frames times channels: 1800 stereo frames is 3600
			// ints.
			param.coreAudioPacketBuffer.readBuffer((int*)data, (int)frames * param.setting.numChannels);
			return NCoreAudio.ReleaseBuffer(param.pRenderClient, frames);
		}
	}
}
