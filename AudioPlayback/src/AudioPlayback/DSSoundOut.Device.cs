/*
 * Creates the output module's buffer lists and sound device. Initialization uses Core Audio when
 * it is available and otherwise creates a DirectSound device. It sets a default 44.1 kHz stereo
 * 16-bit format only when none is set, and forces 32 bits for Core Audio. Termination ends the
 * management thread first, then disposes every buffer and releases the device, so terminate
 * followed by initialize rebuilds after a device change.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AudioPlayback
{
	/// <summary>
	/// DSSoundOut の残り: サウンドデバイスの準備と後始末。
	/// Core Audio があればそれを使い、無ければ DirectSound を使う。
	/// </summary>
	public partial class DSSoundOut
	{
		public unsafe DSSoundOut(WindowHandle* hwnd) : base(hwnd)
		{
			dsHwnd = hwnd;
			bufferList = new LinkedList<DSBuffer>();
			coreAudioBufferList = new LinkedList<CoreAudioBuffer>();

			initializeDSSoundOut();
		}

		// サウンドデバイスの作成
		protected unsafe void initializeDSSoundOut()
		{
			soundDeviceSettingChanged = false;
			checkTimeStampSoundDeviceSettingChanged = NanoClock.Now;

			// Availability is checked on every initialization, so a rebuild may switch backends.
			coreAudioIsAvailable = NCoreAudio.IsAvailable();
			if (!coreAudioIsAvailable)
			{
				DirectSoundDevice* device;
				if (NDirectSound.Create(&device, dsHwnd) != 0)
					throw new CriticalError("DirectSound : Create Error");
				soundDevice = device;
			}

			// 既定の出力形式。Core Audio へは内部表現の 32 bit のまま送る
			if (nowSetting.samplesPerSec == 0)
			{
				nowSetting.samplesPerSec = 44100;
				nowSetting.numChannels = 2;
				nowSetting.bitPerSample = 16;
			}
			if (coreAudioIsAvailable)
				nowSetting.bitPerSample = 32;
		}

		// サウンドデバイスの解放
		protected unsafe void terminateDSSoundOut()
		{
			// The join is skipped on the management thread itself; the loop sees the flag on its
			// next pass.
			threadExitFlag = true;
			Thread thread = manageThread;
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
			manageThread = null;

			// Each list is disposed and emptied under its own lock.
			lock (bufferList)
			{
				foreach (DSBuffer buffer in bufferList)
					((IDisposable)buffer).Dispose();
				bufferList.Clear();
			}
			lock (coreAudioBufferList)
			{
				foreach (CoreAudioBuffer buffer in coreAudioBufferList)
					((IDisposable)buffer).Dispose();
				coreAudioBufferList.Clear();
			}

			if (soundDevice != null)
			{
				NDirectSound.Release(soundDevice);
				soundDevice = null;
			}
		}
	}
}
