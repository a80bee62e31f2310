/*
 * Routes audio from each source graph, matched by object reference, to its own output buffer: a
 * DSBuffer, or a CoreAudioBuffer when Core Audio is available. start creates the buffer at the
 * head of its list and launches one shared management thread if none exists. The thread, roughly
 * every millisecond, syncs every buffer while holding that list's lock. soundOut queues a packet
 * on the matching buffer and stop disposes it. When a DirectSound buffer reports a device change,
 * the thread deletes that buffer and ends. The next soundOut then sees the flag and rebuilds the
 * device through terminate and initialize.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using System.Diagnostics;


namespace AudioPlayback
{
	/// <summary>
	/// DirectSoundのサウンド出力モジュール
	/// </summary>
	public partial class DSSoundOut : SoundOutModule, IDisposable
	{	
		/// <summary>
		/// The list is locked on itself by both the management thread and the public calls.
		/// </summary>
		protected LinkedList<DSBuffer> bufferList;
		protected unsafe DirectSoundDevice * soundDevice;

		// サウンド管理スレッド用
		protected Thread manageThread;
		/// <summary>
		/// Checked once per loop pass; setting it ends the management thread.
		/// </summary>
		protected Boolean threadExitFlag;

		protected AudioSetting nowSetting;

		// サウンドデバイスの作成に必要な変数
		protected unsafe WindowHandle * dsHwnd;

		// Core Audio
		protected Boolean coreAudioIsAvailable;
		protected LinkedList<CoreAudioBuffer>	coreAudioBufferList;

		// Scheduling
		protected bool soundDeviceSettingChanged;
		protected long checkTimeStampSoundDeviceSettingChanged;

		protected static void manageThreadFunc(Object arg)
		{DSSoundOut soundOut = (DSSoundOut)arg;
			try
			{
				// Each pass handles only the backend chosen at initialization, then sleeps about 1
				// ms.
				while (!soundOut.threadExitFlag)
				{
					if (soundOut.coreAudioIsAvailable) 	manageThreadFuncCoreForCoreAudioBuffer(soundOut);
					else 								manageThreadFuncCoreForDSBuffer(soundOut);

					Thread.Sleep(1);
				}
			}
			catch (Exception e)
			{
				// Any exception ends the thread and is reported as a SoundOutFailure.
				new SoundOutFailure(e).Dispatch();
			}
		}

		protected static void manageThreadFuncCoreForDSBuffer(DSSoundOut sound_out)
		{
			lock (sound_out.bufferList)
			{
				var node = sound_out.bufferList.First;

				while (node != null) 
				{ DSBuffer dsBuffer = node.Value; LinkedListNode<DSBuffer> next_node = node.Next;
					dsBuffer.sync();

					bool changed = dsBuffer.soundDeviceSettingChanged;
					// The module's flag takes each buffer's value in turn, so after a full pass it
					// holds the last buffer's.
					sound_out.soundDeviceSettingChanged = changed;

					if (changed)
					{
						// deleteBufferForDSBuffer locks bufferList again on the same thread, which
						// C# lock allows. The loop then breaks because the list has changed.
						deleteBufferForDSBuffer(dsBuffer.sourceGraph, sound_out);
						sound_out.threadExitFlag = true;
						break;
					}

					node = next_node;
				}
			}
		}

		protected static void manageThreadFuncCoreForCoreAudioBuffer(DSSoundOut sound_out)
		{
			lock (sound_out.coreAudioBufferList)
			{
				var node = sound_out.coreAudioBufferList.First;

				while (node != null)
				{ CoreAudioBuffer dsBuffer = node.Value; LinkedListNode<CoreAudioBuffer> next_node = node.Next;
					try
					{
						// enter and exit bracket sync, and exit runs in finally even if sync
						// throws.
						dsBuffer.enter(); dsBuffer.sync();
					}
					finally
					{
						dsBuffer.exit();
					}

					node = next_node;
				}
			}
		}

		protected static void deleteBufferForDSBuffer(Object source_graph, DSSoundOut sound_out)
		{
			lock (sound_out.bufferList)
			{
				var node = sound_out.bufferList.First;

				// バッファリストから削除するバッファを見つけて削除
				while (node != null)
				{
					DSBuffer dsBuffer = node.Value; var next_node = node.Next;

					// Sources match by reference, and only the first match is removed.
					if (source_graph == dsBuffer.sourceGraph)
					{
						((IDisposable)dsBuffer).Dispose();
						sound_out.bufferList.Remove(node);
						break;
					}
		
					node = next_node;
				}
			}
		}

		protected static void deleteBufferForCoreAudioBuffer(Object source_graph, DSSoundOut sound_out)
		{
			lock (sound_out.coreAudioBufferList)
			{
				var node = sound_out.coreAudioBufferList.First;

				// バッファリストから削除するバッファを見つけて削除
				while (node != null)
				{
					CoreAudioBuffer audioBuffer = node.Value; var next_node = node.Next;

					if (source_graph == audioBuffer.sourceGraph)
					{
						((IDisposable)audioBuffer).Dispose();
						sound_out.coreAudioBufferList.Remove(node);
						break;
					}
					node = next_node;
				}
			}
		}

		protected void startCoreForCoreAudioBuffer(Object source_graph)
		{ Thread thread;
			lock (coreAudioBufferList)
			{
				CoreAudioBuffer coreAudioBuffer = new CoreAudioBuffer(nowSetting, source_graph);
				// The buffer takes the current nowSetting and starts playing before it is added to
				// the front of the list.
				coreAudioBuffer.coreAudioPlay();
				// バッファ管理用リスト
				coreAudioBufferList.AddFirst(coreAudioBuffer);
			}

			// One management thread serves every buffer; it is started only when none exists.
			if (manageThread == null )
			{
				threadExitFlag = false; thread = new Thread(manageThreadFunc); manageThread = thread;
				thread.Priority = ThreadPriority.Highest; manageThread.IsBackground = true; thread.Start(this);
			}
		}

		protected void startCoreForDSBuffer(Object source_graph)
		{ Thread thread;
			// The DirectSound buffer is created with the current format and starts playing before
			// it is added to the front of the list.
			lock (bufferList)
			{unsafe { DSBuffer dsBuffer = new DSBuffer(soundDevice, nowSetting, source_graph); dsBuffer.play();
				// バッファ管理用リスト
				bufferList.AddFirst(dsBuffer);
			}}

			if (manageThread == null )
			{
				threadExitFlag = false; thread = new Thread(manageThreadFunc); manageThread = thread;
				thread.Priority = ThreadPriority.Highest; manageThread.IsBackground = true; thread.Start(this);
			}
		}

		/** サウンド出力 */
		protected void soundOutCoreForDSBuffer(Object source_graph, AudioPacket packet)
		{
			DSBuffer dSBuffer = null;
			DSBuffer dSBufferNow;
			bool retry = false;

			// The lock covers the whole if statement, both the search and the enqueue.
			lock (bufferList)
			if (!soundDeviceSettingChanged)
			{
				// Linear search by reference; if no buffer matches, the packet is not queued.
				foreach (var item in bufferList)
				{
					// !! リンク・リストだから速度や時間の経つ順だとかは考えるな
					dSBufferNow = item;

					if (dSBufferNow.sourceGraph == source_graph)
					{
						dSBuffer = dSBufferNow;
						break;
					}
				}

				if (dSBuffer != null)
				{
					dSBuffer.addPacket(packet);
				}
			}
			else retry = true;

			// The rebuild runs after the lock is released. terminateDSSoundOut takes both list
			// locks and joins the management thread.
			if (retry)
			{
				terminateDSSoundOut();
				initializeDSSoundOut();
			}
		}

		protected void soundOutCoreForCoreAudioBuffer(Object source_graph, AudioPacket packet)
		{
			CoreAudioBuffer audioBuffer = null;
			CoreAudioBuffer audioBufferNow;
			bool retry = false;

			lock (coreAudioBufferList)
			if (!soundDeviceSettingChanged)
			{
				foreach (var item in coreAudioBufferList)
				{
					// !! リンク・リストだから速度や時間の経つ順だとかは考えるな
					audioBufferNow = item;

					if (audioBufferNow.sourceGraph == source_graph)
					{
						audioBuffer = audioBufferNow;
						break;
					}
				}

				if (audioBuffer != null)
				{
					audioBuffer.addPacket(packet);
				}
				else
				{
					Debug.Print("no CoreAudio sound buffer");
				}
			}
			else retry = true;

			if (retry)
			{
				terminateDSSoundOut();
				initializeDSSoundOut();
			}
		}

		protected void stopCoreForDSBuffer(Object source_graph)
		{
			// While a device change is pending, stop does nothing; the rebuild disposes all
			// buffers anyway.
			if (!soundDeviceSettingChanged)
			{
				lock (bufferList)
				{
					var node = bufferList.First;

					while (node != null)
					{
						DSBuffer dSBufferNow = node.Value;
						var next_node = node.Next;

						if (dSBufferNow.sourceGraph == source_graph)
						{
							((IDisposable)dSBufferNow).Dispose();
							bufferList.Remove(node);
							break;
						}
						node = next_node;
					}
				}
			}			
		}

		protected void stopCoreForCoreAudioBuffer(Object source_graph)
		{
			if (!soundDeviceSettingChanged)
			{
				lock (coreAudioBufferList)
				{
					var node = coreAudioBufferList.First;

					while (node != null)
					{
						CoreAudioBuffer audioBufferNow = node.Value;
						var next_node = node.Next;

						if (audioBufferNow.sourceGraph == source_graph)
						{
							((IDisposable)audioBufferNow).Dispose();
			        			coreAudioBufferList.Remove(node);
							break;
						}
						node = next_node;
					}
				}
			}
		}

        	// 終了時はリソースを解放する。
		private void 	終了時はリソースを解放する()
		{
			terminateDSSoundOut();
		}
		/// <summary>
		/// The non-disposing Dispose path comes here and calls Dispose(true), so both paths end in
		/// terminateDSSoundOut.
		/// </summary>
		private void 	解放( )
		{	Dispose(true);
			GC.SuppressFinalize(this); 
		}

		/// <summary>
		/// Only replaces nowSetting; existing buffers keep their format, and buffers started
		/// afterwards use the new one.
		/// </summary>
		public override unsafe void setAudioSetting(AudioSetting setting)
		{
			Debug.Assert(coreAudioIsAvailable || (soundDevice != null));

			nowSetting = setting;
		}

		public override AudioSetting getAudioSetting()
		{
			return nowSetting;
		}

		/// <summary>
		/// Dispatches to the backend chosen at initialization.
		/// </summary>
		public override void soundOut(Object source_graph, AudioPacket packet)
		{
			if (coreAudioIsAvailable)	soundOutCoreForCoreAudioBuffer(source_graph, packet);
			else						soundOutCoreForDSBuffer(source_graph, packet);
		}

		// リソースを解放する処理①
		protected virtual void Dispose(Boolean disposing)
		{

			if (disposing)
			{
				終了時はリソースを解放する();
			}
			else
			{
				解放( );
			}
		}

		public override void start(Object source_graph)
		{
			if (coreAudioIsAvailable) startCoreForCoreAudioBuffer(source_graph);
			else                      startCoreForDSBuffer(source_graph);
		}

		public override void stop(Object source_graph)
		{
			if (coreAudioIsAvailable) stopCoreForCoreAudioBuffer(source_graph);
			else                      stopCoreForDSBuffer(source_graph);
		}

		// リソースを解放する処理②
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
