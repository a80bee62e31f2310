/*
 * Decodes QuickTime-family movie and audio files for playback, producing video frames drawn to the
 * host's target texture and audio packets. Resource creation queues a DecodeRequest to the thread
 * pool and marks the instance PREPARING; the completion callback works from that request. Once the
 * state is READY, onPreDraw tells the player what to fetch, isReadyToDraw syncs pause state and
 * gates on grab data, and OnDraw and onRenderAudio pull frames and packets. Clearing either
 * disposes the READY resources or flags the in-flight request to stop, and in both cases resets
 * the state to EMPTY.
 */
namespace BlindEffects
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	public sealed partial class QTDecoder : LocalFileSourceElement {
		//! instance resource

		private Vertex instVertex;
		private DynamicTexture instTex;
		QTPlayer player;

		//! plugin resource

		QTDecoderResource pluginResource;

		private DecodeRequest mWorker;

		/// <summary>
		/// Tears down in a way that depends on state: when READY, the player, vertex and texture
		/// fields are disposed and nulled; otherwise only StopRequested is set on the pending
		/// request and nothing is disposed here. The seek latch is always cleared so a later
		/// instance starts without a stale reset.
		/// </summary>
		private void finishWorker() {
			if (InstanceResourceState == ResourceState.READY) {
				if (player != null) { player.Dispose(); player = null; }
				if (instVertex != null) { instVertex.Dispose(); instVertex = null; }
				if (instTex != null) { instTex.Dispose(); instTex = null; }
			}
			else {
				if (mWorker != null) {
					mWorker.StopRequested = true;
				}
			}
			isWasSeeked = false;
			InstanceResourceState = ResourceState.EMPTY;
		}

		/// <summary>
		/// If filling Info throws, the finally block disposes the base before the exception leaves
		/// the constructor.
		/// </summary>
		public QTDecoder() {
			bool is_success = false;
			try {
				Info.Name = "QTDecoder"; Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "decode video by QuickTime SDK";
				Info.CharCode = "DravoNia.QTDecoder";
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

		/// <summary>
		/// Runs on both dispose paths and clears instance resources through the same route as an
		/// explicit clear.
		/// </summary>
		private void OnFinalize() {
			DateTime now = DateTime.Now;
			Console.WriteLine("Finalize : QuickTime Decoder " + now.ToString());
			OnClearInstanceResource();
		}

		private void OnDestroy() {
			OnFinalize();
		}

		public sealed override List<string> CreateExtList() {
			List<string> exts = new List<string>();
			exts.Add("mov");
			exts.Add("3g2");
			exts.Add("3gp");
			exts.Add("dv");
			exts.Add("flc");
			exts.Add("m4v");
			exts.Add("pct");
			exts.Add("m4a");
			exts.Add("aac");
			exts.Add("aif");
			exts.Add("aiff");
			return exts;
		}
		public sealed override PluginResource CreatePluginResource() {
			return new QTDecoderResource();
		}
		public sealed override void SetPluginResource(PluginResource res) {
			pluginResource = (QTDecoderResource)res;
		}
		public sealed override void onPreDraw(DrawSchedule next_schedule) {
			if (InstanceResourceState == ResourceState.READY) {
				// The player is told it is playing only when the schedule state is RELEASE.
				bool on_playing = next_schedule.state == PlayState.RELEASE;
				player.fetch(next_schedule.isSeeked, on_playing, next_schedule.isStrictMode, next_schedule.timeRemapState, next_schedule.renderTime);
			}
		}

		public sealed override void OnDraw(TargetTexture output, DrawSchedule info) {
			Debug.Assert(InstanceResourceState == ResourceState.READY);
			player.getImage(instTex);
			DrawArg a = new DrawArg();
			a.Vertex = instVertex; a.RenderingTarget = output;
			a.Texture0 = instTex;
			// A size mismatch switches to point filtering, e.g. a 1920x1080 frame drawn into a
			// 1280x720 output.
			if (a.Texture0.Width != output.Width
			|| a.Texture0.Height != output.Height) {
				a.TextureFilter = TextureFiltering.POINT;
			}
			Drawing.Draw(a);
		}

		/// <summary>
		/// Only the request is built here; it carries the media info, start time and whether audio
		/// can be skipped, which is true when the schedule does not require audio.
		/// </summary>
		public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting) {
			WaitCallback th = new WaitCallback(onThreadFinished);
			mWorker = new DecodeRequest();
			mWorker.MediaInfo = mediaInfo;
			mWorker.HasVisual = true;
			mWorker.PlayStartTime = getPlayStartTime(schd);
			mWorker.HasAudio = true;
			bool skip_audio = !schd.requireAudio;
			mWorker.SkipAudio = skip_audio;
			ThreadPool.QueueUserWorkItem(th, mWorker);
			InstanceResourceState = ResourceState.PREPARING;
		}
		public sealed override void OnClearInstanceResource() {
			Debug.Print("QTDecoder clear! " + fileUri);
			finishWorker();
			mWorker = null;
		}
		/// <summary>
		/// The pause state is pushed to the player before readiness is decided, so a paused
		/// schedule stops the player even when the method returns false.
		/// </summary>
		public sealed override bool isReadyToDraw(DrawSchedule schd) {
			if (InstanceResourceState == ResourceState.READY) {
				if (schd.state == PlayState.PAUSE) {
					player.Pause(true);
				}
				else {
					player.Pause(false);
				}
			}
			bool ready = base.isReadyToDraw(schd);
			if (ready) {
				// In strict mode a visual source also needs isUpdate to be set; an audio-only
				// source needs grab data only. Neither flag set is asserted against in debug
				// builds, and the method then returns the base result.
				if (schd.isStrictMode) {
					if (hasVisual) {
						if (player.canGetGrabData && player.isUpdate) {
							return true;
						}
						else {
							return false;
						}
					}
					else if (hasAudio) {
						return player.canGetGrabData;
					}
					else {
						Debug.Assert(false);
					}
				}
				else {
					return player.canGetGrabData;
				}
			}
			return ready;
		}
		/// <summary>
		/// Remembers a seek until a non-null packet is delivered, so the first packet after a seek
		/// carries needReset even if the seek happened while the buffer was empty.
		/// </summary>
		private bool isWasSeeked = false;
		public sealed override AudioPacket onRenderAudio(DrawSchedule info) {
			if (InstanceResourceState != ResourceState.READY) {
				Debug.Print("### ERROR ! in RenderAudio");
				return null;
			}
			if (player.hasAudio()) {
				{
					isWasSeeked = info.isSeeked || isWasSeeked;
					if (player.getAudioBufferedCount() > 0) {
						AudioPacket p = player.getAudioPacket();
						{
							if (p != null) {
								if (isWasSeeked) {
									p.needReset = true;
									isWasSeeked = false;
								}
							}
						}
						return p;
					}
					else {
						// In strict mode, once audio has played to its full duration and video is
						// ahead, silence fills the gap. For example, video at 5000, audio at 4000
						// and duration 4000 give a 1000-long silent packet.
						if (info.isStrictMode) {
							QTPlayer instance = player;
							long overTime = instance.VideoRenderedTime - instance.AudioRenderedTime;
							if (instance.AudioDuration <= instance.AudioRenderedTime && overTime > 0) {
								AudioPacket pckt = instance.outputSilentPacket(overTime);
								return pckt;
							}
						}
					}
				}
			}
			return null;
		}
		public override bool isMovieSource {
			get {
				return true;
			}
		}
		public override bool hasAnotherViewMode {
			get {
				return false;
			}
		}
		private ValueType mediaInfo;

		public sealed override ValueType getMediaInfo() {
			return mediaInfo;
		}
		public sealed override void resetMediaInfo() {
			mediaInfo = null;
		}

		/// <summary>
		/// Carries the decode request to the pool thread. The result fields (Player, Vertex,
		/// Texture, Error) are there for the completion callback to fill, and StopRequested lets a
		/// clear cancel a request that is still pending.
		/// </summary>
		private class DecodeRequest {

			public QTPlayer Player;
			public Vertex Vertex;
			public DynamicTexture Texture;
			public System.Exception Error;
			public bool HasError;
			public ValueType MediaInfo;
			public long PlayStartTime;
			public bool HasVisual;
			public bool HasAudio;
			public bool StopRequested;
			public bool SkipAudio;

			public DecodeRequest() {
			}
		}
		/// <summary>
		/// On both paths the base dispose runs in a finally block, so it happens even if the
		/// plugin's own cleanup throws.
		/// </summary>
		protected sealed override void Dispose(bool is_explicitly) {
			if (is_explicitly) {
				try { OnDestroy(); }
				finally { base.Dispose(true); }
			}
			else {
				try { OnFinalize(); }
				finally { base.Dispose(false); }
			}
		}
	}
}
