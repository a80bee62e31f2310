/*
 * Graph mixes media and drives its playback. A simple graph wraps one source and adds per-clip
 * parameters: transitions, colour, time remap, aspect, deinterlace and rotation. A timeline graph
 * composites many GraphLayers. Start, Pause, FrameStep and the Seek methods only record requests
 * under stateLock or seekLock; PrepareFrame applies them, advances Time from the wall clock (or
 * one fixed step at a time in strict mode) and builds drawSchedule. The resource, readiness,
 * pre-draw, draw and audio steps then read that schedule and recurse into effects and layer
 * sources through graphToLayer-mapped copies. Stop tears down resources and drops the render
 * thread's state, so the next Start creates a new thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace AudioPlayback
{
public sealed partial class Graph : MixElement
{
	/// <summary>
	/// Deinterlace choice carried by each DeinterlaceSettingItem; the static constructor lists
	/// Default, On and Off in that order.
	/// </summary>
	private enum DeinterlaceMode : int
	{
		Off = 2,
		On = 1,
		Default = 0,
	}
	private partial class DeinterlaceSettingItem : Graph.SettingItemBase
	{
		private string dispNameValue;
		private string charCodeValue;
		public Graph.DeinterlaceMode deinterlaceMode;
		public virtual string dispName
		{
			get
			{
				return dispNameValue;
			}
			set
			{
				dispNameValue = value;
			}
		}
	}
	private partial class FrameRateSettingItem : Graph.SettingItemBase
	{
		private string dispNameValue;
		private string charCodeValue;
		public double frameRate;
		public virtual string dispName
		{
			get
			{
				return dispNameValue;
			}
			set
			{
				dispNameValue = value;
			}
		}
	}
	/// <summary>
	/// Sort direction value stored in LayerPriorityComparer.sortMode.
	/// </summary>
	private enum LayerSortOrder : int
	{
		Reverse = 1,
		Forward = 0,
	}
	private partial class RotationSettingItem : Graph.SettingItemBase
	{
		/// <summary>
		/// Angle carried by each rotation entry. IsQuarterTurn treats Deg90 and Deg270 as the
		/// angles that swap the graph's width and height.
		/// </summary>
		public enum RotationAngle : int
		{
			Deg270 = 3,
			Deg180 = 2,
			Deg90 = 1,
			Deg0 = 0,
		}
		private string dispNameValue;
		private string charCodeValue;
		public Graph.RotationSettingItem.RotationAngle rotation;
		public virtual string dispName
		{
			get
			{
				return dispNameValue;
			}
			set
			{
				dispNameValue = value;
			}
		}
	}
	/// <summary>
	/// Stop handshake between a graph and one render thread. Start and StartStrictMode create a new
	/// instance for each thread they launch and pass it to RenderThreadProc. Stop sets
	/// IsStopRequested on it and then drops its own reference, so a later Start gets a fresh object
	/// instead of reusing the raised flag.
	/// </summary>
	private class RenderThreadState
	{
		private Graph ownerGraph;
		private bool stopRequested;
		public Graph OwnerGraph
		{
			get
			{
				return ownerGraph;
			}
			set
			{
				ownerGraph = value;
			}
		}
		public bool IsStopRequested
		{
			get
			{
				return stopRequested;
			}
			set
			{
				stopRequested = value;
			}
		}
	}
	/// <summary>
	/// Combo-box entry that pairs a display name and char code with an X:Y ratio. The default entry
	/// uses 0:0; aspectSettingChanged never divides by it because it skips index 0.
	/// </summary>
	public class AspectRatioSettingItem : Graph.SettingItemBase
	{
		private string dispNameValue;
		private string charCodeValue;
		public int AspectRatioX;
		public int AspectRatioY;
		public AspectRatioSettingItem(string name, string char_code, int aspect_x, int aspect_y)
		{
			dispName = name;
			charCode = char_code;
			AspectRatioX = aspect_x;
			AspectRatioY = aspect_y;
		}
		public virtual string dispName
		{
			get
			{
				return dispNameValue;
			}
			set
			{
				dispNameValue = value;
			}
		}
		public virtual string charCode
		{
			get
			{
				return charCodeValue;
			}
			set
			{
				charCodeValue = value;
			}
		}
		/// <summary>
		/// The combo box shows the display name.
		/// </summary>
		public override string ToString()
		{
			return dispName;
		}
	}
	/// <summary>
	/// Orders layers ascending by Priority. rhs must be another LayerPriorityComparer, or the cast
	/// throws InvalidCastException.
	/// </summary>
	private class LayerPriorityComparer : IComparable
	{
		public GraphLayer layer;
		public Graph.LayerSortOrder sortMode;
		public CycleTarget cycleTarget;
		public virtual int CompareTo(object rhs)
		{
			double priority = layer.Priority;
			return priority.CompareTo(((Graph.LayerPriorityComparer)rhs).layer.Priority);
		}
	}
	/// <summary>
	/// One side of a layer as computed by GetAutoTransitionEdges. Duration2 is the transition
	/// length in the same time units as OneFrameTime. HasAdjacentLayer is true when another layer
	/// follows this one in GetLayersAt order at that edge.
	/// </summary>
	private struct TransitionEdge
	{
		public long Duration2;
		public bool HasAdjacentLayer;
	}
	/// <summary>
	/// Localised titles and volume limits, filled once by the static constructor. MinVolume and
	/// MaxVolume (0.0 and 2.0) bound volumeControl.
	/// </summary>
	public static string SimpleGraphTextTitle;
	public static string TimelineGraphTextTitle;
	public static string ParamSpeedName;
	public static double MaxVolume;
	public static double DefaultVolume;
	public static double MinVolume;
	public static double PlaySpeedNormal;
	/// <summary>
	/// Option tables built once by the static constructor and shared by every Graph. The combo
	/// boxes created in InitializeParameters, and the handlers that react to them, index into these
	/// lists by the selected item's index.
	/// </summary>
	private static List<Graph.DeinterlaceSettingItem> deinterlaceSettings;
	private static List<Graph.FrameRateSettingItem> frameRateSettings;
	private static List<Graph.AspectRatioSettingItem> aspectRatioSettings;
	private static List<Graph.RotationSettingItem> rotationSettings;
	/// <summary>
	/// Layers of this graph; a simple graph's source sits at index 0.
	/// </summary>
	private List<GraphLayer> graphLayers;
	/// <summary>
	/// Wall-clock anchor for playback. While PLAY_FORWARD, Time is playStartTime plus
	/// (NanoClock.Now - playStartClock) times play speed. ResetPlayClock sets both values together.
	/// </summary>
	private long playStartClock;
	private long playStartTime;
	private long playElapsedTime;
	private double playSpeedValue;
	private bool isPrepared;
	private bool isRendering;
	private CycleTarget cycleTarget;
	private Vertex outputVertex;
	private Vertex layerVertex;
	private Vertex transitionVertex;
	private Vertex blendVertex;
	private int outputWidth;
	private int outputHeight;
	private Graph.RotationSettingItem.RotationAngle rotationAngle;
	private Vertex rotatedVertex;
	private IRenderTarget renderTarget;
	private Vertex logoVertex;
	private VertexShader vertexShader;
	/// <summary>
	/// Pending seek, written under seekLock by the Seek methods and FrameStep. PrepareFrame
	/// consumes it once. Repeated requests before that overwrite each other, so the last one wins.
	/// </summary>
	private bool isSeekRequested;
	private long requestedSeekTime;
	private SeekMode requestedSeekMode;
	/// <summary>
	/// Pending play/pause switch, written under stateLock by Start and Pause. PrepareFrame applies
	/// it and clears the flag.
	/// </summary>
	private bool isStateChangeRequested;
	private bool isPauseRequested;
	/// <summary>
	/// Start-of-play marker. The State setter raises it on entering PLAY_FORWARD, and PrepareFrame
	/// raises it after a seeked frame. PrepareFrame clears it by re-anchoring the play clock at
	/// Time, and copies it into DrawSchedule.isStartTrigger.
	/// </summary>
	private bool isStartTriggered;
	/// <summary>
	/// PrepareFrame takes stateLock while already holding seekLock. GraphLayers created here
	/// receive seekLock as their lock object.
	/// </summary>
	private object stateLock;
	private object seekLock;
	/// <summary>
	/// Strict mode steps Time by strictModeOneFrameTime from strictStartTime to strictEndTime
	/// instead of following the clock. Snapshot mode instead visits each time in snapShotTimes.
	/// </summary>
	private bool isStrictMode;
	private bool showLogo;
	private long strictStartTime;
	private long strictEndTime;
	private bool isSnapShotMode;
	private List<long> snapShotTimes;
	private Thread renderThread;
	private long lastRenderClock;
	/// <summary>
	/// Schedule built by the latest successful PrepareFrame and read by the wrapper methods below.
	/// PrepareFrame also reads its isSeeked flag from the previous frame.
	/// </summary>
	private DrawSchedule drawSchedule;
	/// <summary>
	/// Set when playback wraps around; catchLoopBack reads it and clears it.
	/// </summary>
	private bool loopedBack;
	private Graph.RenderThreadState renderThreadState;
	private bool isRenderPending;
	private bool isPreDrawn;
	private bool isRenderDelayed;
	private static int renderRetryLimit = 5;
	private int renderRetryCount;
	private long renderRetryClock;
	private int renderedHandlerCount;
	private GraphRenderedHandler renderedHandler;
	private long audioSyncTime;
	private long videoSyncTime;
	private long audioSyncOffset;
	private long videoSyncOffset;
	private int syncCounter;
	private long lastCheckedTime;
	private bool isSyncAdjusted;
	/// <summary>
	/// Fallback auto-transition length, in OneFrameTime units, for an edge with no overlap and no
	/// butting neighbour. It is further capped at half the layer's length when both edges are free.
	/// </summary>
	public static readonly long DefaultTransitionDuration = 667000000L;
	private int resultWidth;
	private int resultHeight;
	private long strictFrameIndex;
	private bool ignoreAspectRatio;
	private bool isAudioStopping;
	private long audioStopClock;
	private bool isAudioResetSent;
	private bool isSilenceResetSent;
	private bool isAudioFlushed;
	/// <summary>
	/// Manual transition shape. Progress ramps from inPointProgress at InPoint up to 1 at
	/// fadeInEndTime, and from 1 at fadeOutStartTime down to outPointProgress at OutPoint.
	/// </summary>
	private long fadeInEndTime;
	private long fadeOutStartTime;
	private double inPointProgress;
	private double outPointProgress;
	private AudioSetting lastAudioSetting;
	private double volumeLeft;
	private double volumeRight;
	private double volumeLevel;
    private double volumePeak;
	private bool isFirstFrame;
	private int frameCounter;
	private int pixelWidthValue;
	private int pixelHeightValue;
	private bool usePointFilter;
	private bool autoTransition;
	/// <summary>
	/// Typed handles built with the char codes that InitializeParameters and AddColorParameters
	/// register. Their Param is read wherever a parameter value is needed.
	/// </summary>
	private readonly Element.TransitionParamRef inTransitionRef;
	private readonly Element.TransitionParamRef outTransitionRef;
	private readonly Element.PresetParamRef presetAnimationRef;
	private readonly Element.DoubleParamRef volumeRef;
	private readonly Element.DoubleParamRef opacityRef;
	private readonly Element.DoubleParamRef contrastRef;
	private readonly Element.DoubleParamRef brightnessRef;
	private readonly Element.DoubleParamRef timeRemapRef;
	/// <summary>
	/// Shared shader used by ApplyLevelCorrection. It stays null if loading the effect file fails
	/// in the static constructor.
	/// </summary>
	private static readonly DrawingEffect levelCorrectionEffect;
	/// <summary>
	/// In and out points saved when time remap is switched on. ToSourceSchedule maps remap values
	/// into this range, and switching remap off restores them.
	/// </summary>
	private long inPointBeforeRemap;
	private long outPointBeforeRemap;
	private SourceElement proxySource;
	private bool isMediaInfoLoading;
	private bool isInitMediaCanceled;
	/// <summary>
	/// User volume, 1.0 by default. volumeControl clamps it to MinVolume..MaxVolume, but the
	/// uiVolume setter stores any value as given.
	/// </summary>
	private double userVolume = 1.0;
	private long currentTime;
	private long strictOneFrameTime;
	private AudioSetting currentAudioSetting;
	public PlayState privateState;
	private bool simpleGraph;
	private GraphStartRenderingHandler startRenderingHandler;
	private GraphStopRenderingHandler stopRenderingHandler;
	private GraphNotSupportedFileHandler notSupportedFileHandler;
	private GraphErrorHandler renderingErrorHandler;
	private GraphReachedPlayEndTimeHandler reachedPlayEndTimeHandler;
	private Action strictModeFinishedHandler;
	public bool isInitMedia;
	private bool playable;
	private bool loopPlay;
	private Action<Graph> manualTransitionUpdateHandler;
	/// <summary>
	/// Char codes of the per-clip parameters. They match the strings given to the parameter refs in
	/// the constructor and registered in InitializeParameters.
	/// </summary>
	public static string InTransitionParameterCode
	{
		get
		{
			return "InTransition";
		}
	}
	public static string OutTransitionParameterCode
	{
		get
		{
			return "OutTransition";
		}
	}
	public static string PresetAnimationParameterCode
	{
		get
		{
			return "PresetAnimation";
		}
	}
	public static string OpacityParameterCode
	{
		get
		{
			return "Opacity";
		}
	}
	public static string VolumeParameterCode
	{
		get
		{
			return "Volume";
		}
	}
	public static string ContrastParameterCode
	{
		get
		{
			return "Contrast";
		}
	}
	public static string BrightnessParameterCode
	{
		get
		{
			return "Brightness";
		}
	}
	public static string TimeRemapParameterCode
	{
		get
		{
			return "TimeRemap";
		}
	}
	/// <summary>
	/// True for 90 and 270 degrees, the angles at which displayed width and height swap.
	/// </summary>
	private static bool IsQuarterTurn(Graph.RotationSettingItem.RotationAngle angle)
	{
		return Graph.RotationSettingItem.RotationAngle.Deg90 == angle || Graph.RotationSettingItem.RotationAngle.Deg270 == angle;
	}
	/// <summary>
	/// Fills a DrawArg with the texture, vertex, filter and world matrix, then draws once; every
	/// other DrawArg field keeps its default value.
	/// </summary>
	private void DrawTexture(Matrix44 matrix, Texture texture, Vertex vertex, TextureFiltering filter, IRenderTarget target)
	{
		DrawArg drawArg = default(DrawArg);
		drawArg.RenderingTarget = target;
		drawArg.Texture0 = texture;
		drawArg.Vertex = vertex;
		drawArg.TextureFilter = filter;
		drawArg.LocalWorldMatrix = matrix;
		Drawing.Draw(drawArg);
	}
	/// <summary>
	/// Single draw whose colour is added to what target already holds (DestColorOp.Add).
	/// </summary>
	private void DrawAdditive(TargetTexture target, Texture texture, Vertex vertex)
	{
		DrawArg drawArg = default(DrawArg);
		drawArg.RenderingTarget = target;
		drawArg.Texture0 = texture;
		drawArg.Vertex = vertex;
		drawArg.destColorOp = DrawArg.DestColorOp.Add;
		Drawing.Draw(drawArg);
	}
	/// <summary>
	/// Blends with premultiplied alpha. The alpha-mode effect's Opacity technique is bound only
	/// when opacity is not exactly 1, so a fully opaque draw sets no shader parameter.
	/// </summary>
	private void DrawWithOpacity(TargetTexture target, Texture texture, Vertex vertex, float opacity)
	{
		DrawArg drawArg = default(DrawArg);
		drawArg.RenderingTarget = target;
		drawArg.Texture0 = texture;
		drawArg.Vertex = vertex;
		drawArg.destColorOp = DrawArg.DestColorOp.PreMulAlpha;
		if (opacity != 1f)
		{
			DrawingEffect alphaModeEffect = Engine.resource.alphaModeEffect;
			drawArg.Effect = alphaModeEffect;
			alphaModeEffect.setTechnique("Opacity");
			drawArg.Effect.setFloat("opacity", opacity);
		}
		Drawing.Draw(drawArg);
	}
	/// <summary>
	/// Puts the source speed back to 1.0, so Duration and DrawSchedule.renderTime are no longer
	/// scaled. The method always returns false.
	/// </summary>
	private bool ResetSourceSpeed()
	{
		this.srcSpeed = 1.0;
		return false;
	}
	private double playSpeed
	{
		get
		{
			return this.playSpeedValue;
		}
		set
		{
			this.playSpeedValue = value;
		}
	}
	/// <summary>
	/// Anchors clock-driven playback at time, so the next frame does not jump. Example: with Time
	/// 5e9 anchored when the clock reads 100e9, a clock reading of 101e9 later gives Time 6e9 at
	/// normal speed. lastRenderClock and playElapsedTime restart at zero.
	/// </summary>
	private void ResetPlayClock(long time)
	{
		this.playStartTime = time;
		this.playStartClock = NanoClock.Now;
		this.lastRenderClock = 0L;
		this.playElapsedTime = 0L;
	}
	private long seekedTime
	{
		get
		{
			return this.requestedSeekTime;
		}
		set
		{
			this.requestedSeekTime = value;
		}
	}
	/// <summary>
	/// True only when the layer's source is itself a Graph whose canPlay is false. Null layers,
	/// null sources and non-Graph sources count as playable.
	/// </summary>
	private static bool IsLayerNotPlayable(GraphLayer layer)
	{
		if (layer != null && layer.source != null)
		{
			Graph graph = layer.source as Graph;
			if (graph != null)
			{
				return !graph.playable;
			}
			return false;
		}
		return false;
	}
	/// <summary>
	/// Applies pending requests, decides the time to render and rebuilds drawSchedule. It returns
	/// false only when strict or snapshot mode has just run out of frames, and leaves drawSchedule
	/// unchanged in that case. forceSeek makes the requested time, or else the current time, be
	/// seeked again.
	/// </summary>
	private bool PrepareFrame(bool forceSeek)
	{
		lock (this.seekLock)
		{
			lock (this.stateLock)
			{
				// A pause takes effect only from PLAY_FORWARD, and a resume only from PAUSE. A
				// resume seeks to the current frame unless a seek is already pending, so sources
				// restart at the paused position.
				if (this.isStateChangeRequested)
				{
					if (this.isPauseRequested)
					{
						if (this.State == PlayState.PLAY_FORWARD)
						{
							this.State = PlayState.PAUSE;
							Engine.soundReset(this);
						}
					}
					else if (this.State == PlayState.PAUSE)
					{
						this.State = PlayState.PLAY_FORWARD;
						if (!this.isSeekRequested)
						{
							this.SeekWithFrame(this.Frame);
						}
					}
					this.isStateChangeRequested = false;
				}
			}
			if (this.ResetSourceSpeed() && !forceSeek && !this.isSeekRequested)
			{
				this.SeekWithFrame(this.Frame);
			}
			// With forceSeek, a pending target first becomes Time. Outside strict mode the same
			// time is then requested again, which keeps isSeekRequested set so the seek block
			// below resets sound and the play clock.
			if (forceSeek)
			{
				if (this.isSeekRequested)
				{
					this.Time = this.requestedSeekTime;
				}
				if (!this.isStrictMode)
				{
					this.SeekWithTime(this.Time);
				}
			}
			else if (!this.isSeekRequested)
			{
				// A start trigger re-anchors the clock at the current Time. If the previous frame
				// was seeked, the trigger is raised again, so Time is held for this frame and
				// re-anchored on the next one.
				if (this.isStartTriggered)
				{
					this.isStartTriggered = false;
					this.ResetPlayClock(this.Time);
				}
				if (this.drawSchedule.isSeeked)
				{
					this.isStartTriggered = true;
				}
				if (this.isStrictMode)
				{
					// Snapshot mode renders each listed time once and removes it from the caller's
					// list. When the list is empty, both modes switch off and no schedule is
					// built.
					if (this.isSnapShotMode)
					{
						if (this.snapShotTimes.Count > 0)
						{
							this.Time = this.snapShotTimes[0];
							this.snapShotTimes.RemoveAt(0);
						}
						else
						{
							this.isStrictMode = false;
							this.isSnapShotMode = false;
							return false;
						}
					}
					else
					{
						// Strict mode advances one fixed step per call, scaled by play speed.
						// Example: strictModeOneFrameTime 40000000, index 3 and speed 2.0 give
						// Time = 240000000 + strictStartTime.
						if (this.State == PlayState.PLAY_FORWARD)
						{
							this.strictFrameIndex += 1L;
							this.Time = this.strictModeOneFrameTime * this.strictFrameIndex + this.strictStartTime;
							if (this.playSpeedValue != Graph.PlaySpeedNormal)
							{
								this.Time = (long)(this.strictModeOneFrameTime * this.strictFrameIndex * this.playSpeedValue) + this.strictStartTime;
							}
						}
						// Past strictEndTime, strict mode raises onStrictModeFinished, rewinds
						// Time to strictStartTime and switches itself off.
						if (this.Time > this.strictEndTime)
						{
							this.raise_onStrictModeFinished();
							this.Time = this.strictStartTime;
							this.isStrictMode = false;
							return false;
						}
					}
				}
				else if (this.State == PlayState.PLAY_FORWARD)
				{
					// Normal playback takes the frame from elapsed wall-clock time times play
					// speed, so slow rendering skips frames rather than slowing playback. Setting
					// Frame snaps Time to a multiple of OneFrameTime.
					if (!this.isStartTriggered)
					{
						if (this.playSpeedValue == Graph.PlaySpeedNormal)
						{
							this.Frame = this.Time2Frame(NanoClock.Now - this.playStartClock + this.playStartTime);
						}
						else
						{
							this.Frame = this.Time2Frame((long)((NanoClock.Now - this.playStartClock) * this.playSpeedValue) + this.playStartTime);
						}
					}
					long loopFrame = 0L;
					long endFrame = 0L;
					bool reachedEnd = false;
					// OutPoint ends playback only if playback was anchored at or before it, so
					// playback anchored beyond OutPoint runs on to EndTime. Looping seeks back to
					// InPoint or StartTime; otherwise the graph seeks to the end frame and pauses.
					// onReachedPlayEndTime fires in both cases.
					if (this.Time >= this.OutPoint && this.OutPoint >= this.playStartTime)
					{
						reachedEnd = true;
						loopFrame = this.Time2Frame(this.InPoint);
						endFrame = this.Time2Frame(this.OutPoint);
					}
					else if (this.Time > this.EndTime)
					{
						reachedEnd = true;
						loopFrame = this.Time2Frame(this.StartTime);
						endFrame = this.Time2Frame(this.EndTime);
					}
					if (reachedEnd)
					{
						if (this.loopPlay)
						{
							this.SeekWithFrame(loopFrame);
							this.loopedBack = true;
						}
						else
						{
							lock (this.stateLock)
							{
								this.SeekWithFrame(endFrame);
								this.State = PlayState.PAUSE;
							}
						}
						this.raise_onReachedPlayEndTime(this);
					}
				}
			}
			// Every layer gets onTimeStep on each call, whatever the play state.
			foreach (GraphLayer layer in this.graphLayers)
			{
				layer.onTimeStep();
			}
			// On a timeline, one layer active at Time that reports forceSeek is enough to request
			// a full seek at Time.
			if (!this.isSimpleGraph && !this.isSeekRequested)
			{
				List<GraphLayer> list = this.GetLayersAt(this.Time, false);
				for (int i = 0; i < list.Count; i++)
				{
					if (list[i].forceSeek)
					{
						this.SeekWithTime(this.Time);
						Debug.Print("seek : layer startpoint changed");
						break;
					}
				}
			}
			// Applying a seek resets sound and takes Frame from the requested time via Time2Frame.
			// It also re-anchors the play clock and starts the audio/video sync offsets and the
			// audio-stop flags over.
			if (this.isSeekRequested)
			{
				Engine.soundReset(this);
				this.Frame = this.Time2Frame(this.requestedSeekTime);
				this.ResetPlayClock(this.Time);
				this.audioSyncTime = 0L;
				this.videoSyncTime = 0L;
				this.audioSyncOffset = 0L;
				this.videoSyncOffset = 0L;
				this.isAudioStopping = false;
				this.isAudioResetSent = false;
				this.isAudioFlushed = false;
			}
			// A fresh schedule is built on every call. A state other than PLAY_FORWARD or PAUSE
			// only trips the assertion and leaves the schedule's default state.
			this.drawSchedule = new DrawSchedule();
			PlayState state = this.State;
			if (state != PlayState.PLAY_FORWARD)
			{
				if (state != PlayState.PAUSE)
				{
					Debug.Assert(false);
				}
				else
				{
					this.drawSchedule.state = PlayState.PAUSE;
				}
			}
			else
			{
				this.drawSchedule.state = PlayState.PLAY_FORWARD;
			}
			this.drawSchedule.isSeeked = this.isSeekRequested;
			if (this.isSeekRequested)
			{
				this.drawSchedule.seekMode = this.requestedSeekMode;
			}
			this.drawSchedule.isStartTrigger = this.isStartTriggered;
			// renderTime is Time scaled by srcSpeed when that speed is not 1.0. Example: srcSpeed
			// 0.5 and Time 4e9 give renderTime 2e9.
			if (this.srcSpeed == 1.0)
			{
				this.drawSchedule.renderTime = this.Time;
			}
			else
			{
				this.drawSchedule.renderTime = (long)(this.srcSpeed * (double)this.Time);
			}
			this.drawSchedule.isRootElement = true;
			this.drawSchedule.isParentPlayTime = true;
			this.drawSchedule.isStrictMode = this.isStrictMode;
			this.drawSchedule.requireVisual = this.hasVisual;
			this.drawSchedule.requireAudio = this.hasAudio;
			// The request is consumed only here, after the schedule has recorded isSeeked and
			// seekMode.
			this.isSeekRequested = false;
			return true;
		}
	}
	/// <summary>
	/// This wrapper and the three after it run the element-level resource, readiness and pre-draw
	/// steps against whatever schedule PrepareFrame built last.
	/// </summary>
	private void ControlResources()
	{
		AudioSetting setting = this.audioSetting;
		this.ControlInstanceResource(this.drawSchedule, setting);
	}
	private bool IsReadyToDrawFrame()
	{
		return this.isReadyToDraw(this.drawSchedule);
	}
	private bool IsFrameResourceReady()
	{
		return this.isResourceReady(this.drawSchedule);
	}
	private void PreDrawFrame()
	{
		this.onPreDraw(this.drawSchedule);
	}
	/// <summary>
	/// Renders the graph into cycleTarget, optionally stamps the logo, then copies the result into
	/// renderTarget. It asserts that rendering is active.
	/// </summary>
	private void DrawFrame()
	{
		Debug.Assert(this.isRendering);
		this.Draw(this.cycleTarget, this.drawSchedule);
		// The logo is drawn with straight-to-premultiplied alpha between two cycles of
		// cycleTarget, scaled with output height. Example: Height 676 gives scale 2.4 and offset
		// (24, 19.2). Heights of 338 or less use the small logo texture.
		if (this.showLogo)
		{
			this.cycleTarget.Cycle();
			DrawArg drawArg = default(DrawArg);
			drawArg.Vertex = this.logoVertex;
			drawArg.RenderingTarget = this.cycleTarget.GetTargetTexture();
			drawArg.destColorOp = DrawArg.DestColorOp.PreMulAlpha;
			drawArg.TextureFilter = TextureFiltering.Linear;
			DrawingEffect alphaModeEffect = Engine.resource.alphaModeEffect;
			drawArg.Effect = alphaModeEffect;
			alphaModeEffect.setTechnique("StraightToPremul");
			float num2 = (float)((float)this.Height / 338.0 * 1.2f);
			float num3 = num2 * 10f;
			float num4 = num2 * 8f;
			if (this.Height > 338)
			{
				drawArg.Texture0 = Engine.resource.logoTexture;
			}
			else
			{
				drawArg.Texture0 = Engine.resource.logoSmallTexture;
			}
			Matrix44 lWM = new Matrix44();
			lWM.SetTransform2D(new Vector2(0f, 0f), new Vector2(num2, num2), 0f, new Vector2(num3, num4));
			drawArg.LocalWorldMatrix = lWM;
			Drawing.Draw(drawArg);
			this.cycleTarget.Cycle();
		}
		DrawArg drawArg2 = default(DrawArg);
		// Strict-mode output of a different size is fitted inside resultWidth x resultHeight,
		// keeping aspect, and centred. Example: 1920x1080 into 640x480 first tries 480/1080 ≈
		// 0.444, which is too wide (853 > 640), so scale becomes 640/1920 ≈ 0.333. The offsets are
		// (320-960, 240-540) = (-640, -300).
		if (this.isStrictMode && !this.ignoreAspectRatio)
		{
			if (this.Width != this.resultWidth || this.Height != this.resultHeight)
			{
				drawArg2.TextureFilter = TextureFiltering.Linear;
				float scale = (float)((double)this.resultHeight / this.Height);
				int targetWidth = this.resultWidth;
				if ((double)this.Width * scale > targetWidth)
				{
					scale = (float)((double)targetWidth / this.Width);
				}
				float offsetX = (float)(this.resultWidth * 0.5 - this.Width * 0.5);
				float offsetY = (float)(this.resultHeight * 0.5 - this.Height * 0.5);
				Matrix44 matrix = new Matrix44();
				matrix.SetTransform2D(new Vector2((float)(this.Width * 0.5), (float)(this.Height * 0.5)), new Vector2(scale, scale), 0f, new Vector2(offsetX, offsetY));
				drawArg2.LocalWorldMatrix = matrix;
			}
		}
		// Linear filtering is set unless usePointFilter is true. A resized strict-mode copy has it
		// set either way.
		if (!this.usePointFilter)
		{
			drawArg2.TextureFilter = TextureFiltering.Linear;
		}
		drawArg2.Vertex = this.outputVertex;
		drawArg2.Texture0 = this.cycleTarget.GetRefTexture();
		// Outside strict mode the render target is not cleared before the copy.
		if (!this.isStrictMode)
		{
			drawArg2.notClearRenderTarget = true;
		}
		drawArg2.RenderingTarget = this.renderTarget;
		Drawing.Draw(drawArg2);
	}
	/// <summary>
	/// Audio is rendered only in PLAY_FORWARD or PAUSE; in any other state the result is null.
	/// </summary>
	private AudioPacket RenderAudioFrame()
	{
		AudioPacket packet = null;
		if (this.State == PlayState.PLAY_FORWARD || this.State == PlayState.PAUSE)
		{
			Debug.Assert(this.isRendering);
			packet = this.renderAudio(this.drawSchedule);
		}
		return packet;
	}
	private void MarkLoopBack()
	{
		this.loopedBack = true;
	}
	/// <summary>
	/// Tells a timeline layer how far renderTime is past its start. Example: renderTime 5e9 with
	/// StartPoint 2e9 gives timeToInPoint 3e9. Simple graphs and null layers leave the schedule
	/// untouched.
	/// </summary>
	private void SetTimeToInPoint(DrawSchedule schd, GraphLayer layer)
	{
		if (layer != null && !this.isSimpleGraph)
		{
			long timeToInPoint = schd.renderTime - layer.StartPoint;
			schd.timeToInPoint = timeToInPoint;
		}
	}
	/// <summary>
	/// The synchronized accessors serialise changes to the combined delegate. Public subscribers
	/// come in through onRendered, which also counts them.
	/// </summary>
	private event GraphRenderedHandler internalOnRendered
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.renderedHandler = (GraphRenderedHandler)Delegate.Combine(this.renderedHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.renderedHandler = (GraphRenderedHandler)Delegate.Remove(this.renderedHandler, value);
		}
	}
	/// <summary>
	/// The delegate is copied to a local first, so an unsubscribe between the null check and the
	/// call cannot lead to a call on null.
	/// </summary>
	protected void raise_internalOnRendered(bool value0, IRenderTarget value1, bool value2, AudioPacket value3)
	{
		GraphRenderedHandler handler = this.renderedHandler;
		if (handler != null)
		{
			handler(value0, value1, value2, value3);
		}
	}
	/// <summary>
	/// Reports whether time lies closer to limit than to the previously checked time, then
	/// remembers time. Example: with last 0 and limit 100, time 60 gives 60 &gt; 40 and returns
	/// true; time 40 gives 40 &gt; 60 and returns false.
	/// </summary>
	private bool CheckTimeJump(long time, long limit)
	{
		bool result = false;
		if (time - this.lastCheckedTime > limit - time)
		{
			result = true;
		}
		this.lastCheckedTime = time;
		return result;
	}
	/// <summary>
	/// The layer's source must be a Graph, or the cast throws. Auto mode derives progress from
	/// neighbouring layers. Manual mode converts timeline time to the source's own time, InPoint +
	/// (time - StartPoint), and reads that graph's fade curve.
	/// </summary>
	private ITransition.Parameter GetLayerTransitionParameter(long time, GraphLayer layer)
	{
		Debug.Assert(layer != null);
		Graph graph = (Graph)layer.source;
		if (graph.autoTransition)
		{
			return this.GetAutoTransitionParameter(time, layer);
		}
		long num = layer.source.InPoint + (time - layer.StartPoint);
		return graph.GetManualTransitionParameter(num);
	}
	/// <summary>
	/// Progress runs 0→1 over the in edge, stays at 1, then runs 1→0 over the out edge, measured
	/// from the layer start. Gradients are per time unit and are scaled by 1e9 at the end. Example:
	/// duration 3000, in edge 500 and out edge 1000. Offset 250 gives 0.5 rising; offset 2500 gives
	/// 1-(1000-3000+2500)/1000 = 0.5 falling.
	/// </summary>
	private ITransition.Parameter GetAutoTransitionParameter(long time, GraphLayer layer)
	{
		Graph.TransitionEdge inEdge = default(Graph.TransitionEdge);
		Graph.TransitionEdge outEdge = default(Graph.TransitionEdge);
		this.GetAutoTransitionEdges(layer, ref inEdge, ref outEdge);
		long num5 = layer.StartPoint;
		// num6 simplifies to the layer's ActualDuration, the local time at which it ends. num7 is
		// time relative to the layer start.
		long num6 = layer.source.ActualDuration - num5 + layer.StartPoint;
		long num7 = time - num5;
		ITransition.Parameter result = default(ITransition.Parameter);
		long inDuration = inEdge.Duration2;
		if (inDuration > 0L && outEdge.Duration2 > 0L)
		{
			long outDuration = outEdge.Duration2;
			if (num7 <= inDuration)
			{
				float length = inDuration;
				result.progress = (float)((double)(float)num7 / (double)length);
				result.progressGradient = (float)(1.0 / length);
				// Bit 1 of flags marks an edge where another layer follows this one in GetLayersAt
				// order.
				if (inEdge.HasAdjacentLayer)
				{
					result.flags |= 1;
				}
			}
			else if (num7 <= num6 - outDuration)
			{
				result.progress = 1f;
				result.progressGradient = 0f;
			}
			else
			{
				float length = outDuration;
				result.progress = (float)(1.0 - (double)(float)(outDuration - num6 + num7) / (double)length);
				result.progressGradient = (float)(-1.0 / length);
				if (outEdge.HasAdjacentLayer)
				{
					result.flags |= 1;
				}
			}
		}
		else if (inDuration > 0L)
		{
			if (num7 <= inDuration)
			{
				float length = inDuration;
				result.progress = (float)((double)(float)num7 / (double)length);
				result.progressGradient = (float)(1.0 / length);
				if (inEdge.HasAdjacentLayer)
				{
					result.flags |= 1;
				}
			}
			else
			{
				result.progress = 1f;
				result.progressGradient = 0f;
			}
		}
		else
		{
			// With only an out edge the flag bit is never set. With neither edge, progress stays
			// at 1.
			long outDuration = outEdge.Duration2;
			if (outDuration > 0L && num6 - outDuration < num7)
			{
				float length = outDuration;
				result.progress = (float)(1.0 - (double)(float)(outDuration - num6 + num7) / (double)length);
				result.progressGradient = (float)(-1.0 / length);
			}
			else
			{
				result.progress = 1f;
				result.progressGradient = 0f;
			}
		}
		result.progressGradient = (float)(result.progressGradient * 1e+09);
		return result;
	}
	/// <summary>
	/// Piecewise-linear curve whose progress is clamped to 0..1. Example: InPoint 0, fadeInEndTime
	/// 1000, inPointProgress 0.2 and time 500 give gradient 0.8/1000 = 0.0008 and progress 0.4 +
	/// 0.2 = 0.6.
	/// </summary>
	private ITransition.Parameter GetManualTransitionParameter(long time)
	{
		ITransition.Parameter result = default(ITransition.Parameter);
		if (time <= this.InPoint)
		{
			result.progress = (float)this.inPointProgress;
			result.progressGradient = 0f;
		}
		else if (time < this.fadeInEndTime)
		{
			// fadeInEndTime is greater than InPoint here because time lies strictly between them,
			// so the divisor is never zero.
			float gradient = (float)((1.0 - this.inPointProgress) / (this.fadeInEndTime - this.InPoint));
			result.progressGradient = gradient;
			result.progress = (float)((double)(float)(time - this.InPoint) * gradient + (float)this.inPointProgress);
		}
		else if (time <= this.fadeOutStartTime)
		{
			result.progress = 1f;
			result.progressGradient = 0f;
		}
		else if (time <= this.OutPoint)
		{
			// OutPoint is greater than fadeOutStartTime in this branch, since time is above one
			// and at most the other, so the divisor is never zero.
			float gradient = (float)((this.outPointProgress - 1.0) / (this.OutPoint - this.fadeOutStartTime));
			result.progressGradient = gradient;
			result.progress = (float)((double)(float)(time - this.fadeOutStartTime) * gradient + 1.0);
		}
		else
		{
			result.progress = (float)this.outPointProgress;
			result.progressGradient = 0f;
		}
		result.progress = Math.Min(1f, Math.Max(0f, result.progress));
		result.progressGradient = (float)(result.progressGradient * 1e+09);
		return result;
	}
	/// <summary>
	/// Computes both edges of a layer. It first takes overlap with the neighbouring layers, then
	/// caps the edges to the layer's length, shares the length when the edges collide, and finally
	/// applies defaults where no neighbour touches the layer.
	/// </summary>
	private void GetAutoTransitionEdges(GraphLayer layer, ref Graph.TransitionEdge inEdge, ref Graph.TransitionEdge outEdge)
	{
		Debug.Assert(!this.isSimpleGraph);
		// Lists the visual layers one frame inside each end of this layer. The entry before this
		// layer is its neighbour. An entry after it, if any, replaces that neighbour and marks the
		// edge as having an adjacent layer.
		List<GraphLayer> startLayers = this.GetLayersAt(this.OneFrameTime + layer.StartPoint, true);
		int startBelow = startLayers.IndexOf(layer) - 1;
		GraphLayer inNeighbor = null;
		if (startBelow >= 0 && startBelow < startLayers.Count)
		{
			inNeighbor = startLayers[startBelow];
		}
		List<GraphLayer> endLayers = this.GetLayersAt(layer.source.ActualDuration - this.OneFrameTime + layer.StartPoint, true);
		int endBelow = endLayers.IndexOf(layer) - 1;
		GraphLayer outNeighbor = null;
		if (endBelow >= 0 && endBelow < endLayers.Count)
		{
			outNeighbor = endLayers[endBelow];
		}
		int startAbove = startLayers.IndexOf(layer) + 1;
		if (startAbove < startLayers.Count)
		{
			inEdge.HasAdjacentLayer = true;
			inNeighbor = startLayers[startAbove];
		}
		int endAbove = endLayers.IndexOf(layer) + 1;
		if (endAbove < endLayers.Count)
		{
			outEdge.HasAdjacentLayer = true;
			outNeighbor = endLayers[endAbove];
		}
		// Overlaps are ignored for text sources. They are also ignored when the in neighbour
		// chains forward to the out neighbour while only one edge has a following layer.
		if (this.IsChainedTo(inNeighbor, outNeighbor) && inEdge.HasAdjacentLayer != outEdge.HasAdjacentLayer || layer.source.isTextSource)
		{
			outEdge.Duration2 = 0L;
			inEdge.Duration2 = 0L;
		}
		else
		{
			this.GetOverlapDuration(layer, inNeighbor, out inEdge.Duration2);
			this.GetOverlapDuration(layer, outNeighbor, out outEdge.Duration2);
		}
		// Each edge is capped at the layer's length. If both neighbours exist and the edges
		// together exceed that length, the edge whose neighbour has the lower Priority keeps its
		// length and the other gets the rest; on a tie the out edge keeps its length. Example:
		// duration 1000, in 700, out 600, with a lower in-neighbour priority, sets out to 300.
		long duration = layer.source.ActualDuration;
		inEdge.Duration2 = Math.Min(inEdge.Duration2, duration);
		outEdge.Duration2 = Math.Min(outEdge.Duration2, duration);
		if (inNeighbor != null && outNeighbor != null)
		{
			long inDuration = inEdge.Duration2;
			long outDuration = outEdge.Duration2;
			if (layer.source.ActualDuration < outDuration + inDuration)
			{
				if (inNeighbor.Priority < outNeighbor.Priority)
				{
					outEdge.Duration2 = duration - inDuration;
				}
				else
				{
					inEdge.Duration2 = duration - outDuration;
				}
			}
		}
		bool hasPrevious = false;
		bool hasNext = false;
		GraphLayer previous;
		GraphLayer next;
		this.FindAdjacentLayers(layer, out previous, out next);
		if (previous != null)
		{
			hasPrevious = true;
		}
		if (next != null)
		{
			hasNext = true;
		}
		// Edges still at zero fall back to DefaultTransitionDuration only where no layer butts
		// against them. Example: ActualDuration 1000000000 with no overlap gives min(667000000,
		// 500000000) = 500000000 at each free edge. With one edge already set, the other gets at
		// most the time that remains.
		long inLength = inEdge.Duration2;
		if (0L == inLength && 0L == outEdge.Duration2)
		{
			long defaultLength = Math.Min(DefaultTransitionDuration, layer.source.ActualDuration / 2L);
			if (!hasPrevious)
			{
				inEdge.Duration2 = defaultLength;
			}
			if (!hasNext)
			{
				outEdge.Duration2 = defaultLength;
			}
		}
		else if (0L == inLength)
		{
			if (!hasPrevious)
			{
				inEdge.Duration2 = Math.Min(DefaultTransitionDuration, layer.source.ActualDuration - outEdge.Duration2);
			}
		}
		else if (0L == outEdge.Duration2 && !hasNext)
		{
			outEdge.Duration2 = Math.Min(DefaultTransitionDuration, layer.source.ActualDuration - inEdge.Duration2);
		}
	}
	/// <summary>
	/// Counts only partial overlap. Example: layer [0,100] against other [80,200] gives 20, and
	/// [100,250] against [80,200] gives 100. Containment either way, equal starts, touching ends or
	/// a null other give 0.
	/// </summary>
	private void GetOverlapDuration(GraphLayer layer, GraphLayer other, out long overlap)
	{
		if (other == null)
		{
			overlap = 0L;
		}
		else
		{
			long start = layer.StartPoint;
			long end = layer.source.ActualDuration + layer.StartPoint;
			long otherStart = other.StartPoint;
			long otherEnd = other.source.ActualDuration + other.StartPoint;
			if (start < otherStart && end > otherStart && end < otherEnd)
			{
				overlap = end - otherStart;
			}
			else if (start < otherEnd && end > otherEnd && start > otherStart)
			{
				overlap = otherEnd - start;
			}
			else
			{
				overlap = 0L;
			}
		}
	}
	/// <summary>
	/// Finds layers that butt against this one within one frame: previous ends within OneFrameTime
	/// of this layer's start, and next starts within OneFrameTime of its end. Only visual, non-text
	/// layers other than this one count. The scan stops once both are found; otherwise the last
	/// match wins. A null or non-visual layer gets two nulls.
	/// </summary>
	private void FindAdjacentLayers(GraphLayer layer, out GraphLayer previous, out GraphLayer next)
	{
		previous = null;
		next = null;
		if (layer != null && layer.source.hasVisual)
		{
			long start = layer.StartPoint;
			long end = layer.source.ActualDuration + layer.StartPoint;
			foreach (GraphLayer other in this.graphLayers)
			{
				long otherStart = other.StartPoint;
				long otherEnd = other.source.ActualDuration + other.StartPoint;
				if (other.source.hasVisual && !other.source.isTextSource && other != layer)
				{
					// The gap is taken as an absolute value, so an overlap of up to one frame also
					// counts as butting.
					long startGap = start - otherEnd;
					if (startGap < 0L)
					{
						startGap = otherEnd - start;
					}
					if (startGap <= this.OneFrameTime)
					{
						previous = other;
						if (next != null)
						{
							break;
						}
					}
					long endGap = end - otherStart;
					if (endGap < 0L)
					{
						endGap = otherStart - end;
					}
					if (endGap <= this.OneFrameTime)
					{
						next = other;
						if (previous != null)
						{
							break;
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Same search as FindAdjacentLayers, reduced to two flags.
	/// </summary>
	private void GetAdjacentLayerFlags(GraphLayer layer, out bool hasPrevious, out bool hasNext)
	{
		GraphLayer previous;
		GraphLayer next;
		hasPrevious = false;
		hasNext = false;
		this.FindAdjacentLayers(layer, out previous, out next);
		if (previous != null)
		{
			hasPrevious = true;
		}
		if (next != null)
		{
			hasNext = true;
		}
	}
	/// <summary>
	/// Asks each layer whether it plays at the given graph time by mapping a throwaway PLAY_FORWARD
	/// schedule through graphToLayer. visualOnly keeps only visual, non-text sources. The list is
	/// sorted with LayerSort and then reversed.
	/// </summary>
	private List<GraphLayer> GetLayersAt(long time, bool visualOnly)
	{
		List<GraphLayer> result = new List<GraphLayer>();
		DrawSchedule schedule = new DrawSchedule();
		schedule.state = PlayState.PLAY_FORWARD;
		schedule.renderTime = time;
		schedule.isParentPlayTime = true;
		foreach (GraphLayer layer in this.graphLayers)
		{
			if (visualOnly)
			{
				if (layer.source.isPlayTime(layer.graphToLayer(schedule)) && layer.source.hasVisual && !layer.source.isTextSource)
				{
					result.Add(layer);
				}
			}
			else if (layer.source.isPlayTime(layer.graphToLayer(schedule)))
			{
				result.Add(layer);
			}
		}
		result.Sort(new LayerSort());
		result.Reverse();
		return result;
	}
	/// <summary>
	/// Follows next-neighbour links starting from first. Returns true if target is reached, and
	/// false at the end of the chain, for nulls, for equal layers or for non-visual layers.
	/// </summary>
	private bool IsChainedTo(GraphLayer first, GraphLayer target)
	{
		if (first != null && target != null && first.source.hasVisual && target.source.hasVisual && first != target)
		{
			GraphLayer current = first;
			GraphLayer previous;
			GraphLayer next;
			do
			{
				this.FindAdjacentLayers(current, out previous, out next);
				if (next == target)
				{
					return true;
				}
				current = next;
			}
			while (next != null);
			return false;
		}
		return false;
	}
	/// <summary>
	/// Registers parameters on a newly created graph. A simple graph needs its source at input 0,
	/// otherwise this returns false. It gets transitions, preset animation, colour, opacity, hidden
	/// volume, time remap and the aspect, deinterlace and rotation combo boxes. A timeline graph
	/// only gets the colour parameters, already enabled.
	/// </summary>
	private static bool InitializeParameters(Graph graph)
	{
		if (graph == null)
		{
			return false;
		}
		if (graph.isSimpleGraph)
		{
			SourceElement source = graph.GetInput(0);
			if (source == null)
			{
				return false;
			}
			graph.ParamList.Add(new TransitionParameter(MessageTable.get("textTranstitionParamIn"), "InTransition", TransitionParameter.Type.In));
			graph.ParamList.Add(new TransitionParameter(MessageTable.get("textTranstitionParamOut"), "OutTransition", TransitionParameter.Type.Out));
			graph.ParamList.Add(new PresetAnimationParameter(MessageTable.get("textPresetAnimation2"), "PresetAnimation"));
			graph.AddColorParameters();
			ParamDouble opacity = new ParamDouble(MessageTable.get("textOpacity"), "Opacity", 1.0, 0.0, 1.0, MessageTable.get("textEffectCategoryTuning"));
			opacity.AnimationIsEnable = true;
			opacity.Enable = false;
			graph.ParamList.Add(opacity);
			ParamDouble volume = new ParamDouble(MessageTable.get("textVolume"), "Volume", 2.0, 0.0, 1.0);
			volume.AnimationIsEnable = true;
			volume.Animated = true;
			volume.Visible = false;
			volume.Enable = false;
			graph.ParamList.Add(volume);
			ParamDouble timeRemap = new ParamDouble();
			timeRemap.Name = MessageTable.get("textTimeRemap");
			timeRemap.CharCode = "TimeRemap";
			timeRemap.AnimationIsEnable = true;
			timeRemap.GroupName = MessageTable.get("textEffectCategoryTuning");
			graph.ParamList.Add(timeRemap);
			string group = MessageTable.get("textSourceSettingGroup");
			// Each combo box starts at the first key of its sorted item list. Aspect and rotation
			// changes both call aspectSettingChanged, since either one can change the output size.
			SortedList<string, string> aspectItems = ToComboBoxItems<Graph.AspectRatioSettingItem>(aspectRatioSettings);
			ParamComboBox aspect = new ParamComboBox(MessageTable.get("textAspectRatio"), "Aspect", aspectItems.Keys[0], aspectItems, group);
			aspect.IsExpanded = false;
			aspect.onDropDownClosed += new ComboBoxChangedEventHandler(graph.aspectSettingChanged);
			graph.ParamList.Add(aspect);
			SortedList<string, string> deinterlaceItems = ToComboBoxItems<Graph.DeinterlaceSettingItem>(deinterlaceSettings);
			ParamComboBox deinterlace = new ParamComboBox(MessageTable.get("textDeinterlace"), "Deinterlace", deinterlaceItems.Keys[0], deinterlaceItems, group);
			deinterlace.IsExpanded = false;
			graph.ParamList.Add(deinterlace);
			SortedList<string, string> rotationItems = ToComboBoxItems<Graph.RotationSettingItem>(rotationSettings);
			ParamComboBox rotation = new ParamComboBox(MessageTable.get("textSingleClipRotation"), "Rotation", rotationItems.Keys[0], rotationItems, group);
			rotation.IsExpanded = false;
			graph.ParamList.Add(rotation);
			rotation.onDropDownClosed += new ComboBoxChangedEventHandler(graph.aspectSettingChanged);
			// A still image read from a file takes its first rotation from the file's orientation
			// value: 3, 6 and 8 select the 180, 90 and 270 codes, and any other value keeps the
			// default. Errors while reading are printed and ignored.
			FileSourceElement fileSource = source as FileSourceElement;
			if (!source.isMovieSource && !source.isTextSource && fileSource != null)
			{
				try
				{
					BitmapMediaInfo info = BitmapMediaInfo.create(fileSource.fileUri);
					if (info.orientation.HasValue)
					{
						switch (info.orientation.Value)
						{
						case 3:
							rotation.ValueNotAnimated = "c0-180-cw";
							break;
						case 6:
							rotation.ValueNotAnimated = "b0-90-cw";
							break;
						case 8:
							rotation.ValueNotAnimated = "d0-270-cw";
							break;
						}
					}
				}
				catch (Exception e)
				{
					Debug.Print(e.ToString());
				}
			}
			return true;
		}
		graph.AddColorParameters();
		graph.brightnessRef.Param.Enable = true;
		graph.contrastRef.Param.Enable = true;
		return true;
	}
	/// <summary>
	/// Brightness and contrast are added disabled; InitializeParameters enables them afterwards for
	/// timeline graphs.
	/// </summary>
	private void AddColorParameters()
	{
		string group = MessageTable.get("textEffectCategoryTuning");
		ParamDouble brightness = new ParamDouble(MessageTable.get("textBrightnessEffectTitle"), "Brightness", 1.0, -1.0, 0.0, group);
		brightness.AnimationIsEnable = true;
		brightness.isPercentValue = true;
		brightness.Enable = false;
		this.ParamList.Add(brightness);
		ParamDouble contrast = new ParamDouble(MessageTable.get("textBrightnessEffectContrast"), "Contrast", 0.25, -0.25, 0.0, group);
		contrast.AnimationIsEnable = true;
		contrast.isPercentValue = true;
		contrast.Enable = false;
		this.ParamList.Add(contrast);
	}
	/// <summary>
	/// Draws source into target with level correction for the brightness and contrast at
	/// renderTime. Returns false without drawing when both are 0, so the caller can tell whether
	/// target holds a result. Example: brightness 0 and contrast 0.2 give inputs 0..1, outputs
	/// -0.2..1.2 and gamma 1.
	/// </summary>
	private bool ApplyLevelCorrection(Texture source, TargetTexture target, DrawSchedule schd)
	{
		if (this.brightnessRef.Param.GetValue(schd.renderTime) == 0.0 && this.contrastRef.Param.GetValue(schd.renderTime) == 0.0)
		{
			return false;
		}
		// A full-size quad is created on each call and disposed together with the holder when the
		// block ends.
		using (VertexHolder holder = new VertexHolder(Drawing.CreateRectVertex(1, this.Width, this.Height, true)))
		{
			DrawArg drawArg = default(DrawArg);
			drawArg.Vertex = holder.GetVertex();
			drawArg.RenderingTarget = target;
			drawArg.Texture0 = source;
			drawArg.Effect = levelCorrectionEffect;
			float brightness = (float)this.brightnessRef.Param.GetValue(schd.renderTime);
			float contrast = (float)this.contrastRef.Param.GetValue(schd.renderTime);
			float minInput = (float)(brightness * 0.05882352963089943);
			float maxInput = (float)(1.0 - brightness * 0.20588235557079315);
			float minOutput = -contrast;
			float maxOutput = contrast + 1f;
			float gamma = (float)(brightness * 0.75 + 1.0);
			levelCorrectionEffect.setFloat("MinInput", minInput);
			levelCorrectionEffect.setFloat("MaxInput", maxInput);
			levelCorrectionEffect.setFloat("MinOutput", minOutput);
			levelCorrectionEffect.setFloat("MaxOutput", maxOutput);
			levelCorrectionEffect.setFloat("Gamma", gamma);
			Drawing.Draw(drawArg);
		}
		return true;
	}
	/// <summary>
	/// Copies the schedule for the single source. With time remap on, the remap value at renderTime
	/// picks the source time. Example: inPointBeforeRemap 1000, outPointBeforeRemap 5000 and value
	/// 0.5 give (5000+1-1000)*0.5 = 2000 (truncated) + 1000 = 3000. The result is capped at
	/// ActualDuration - 1, and a remapped schedule requires no audio.
	/// </summary>
	private DrawSchedule ToSourceSchedule(DrawSchedule schd)
	{
		Debug.Assert(this.isSimpleGraph);
		DrawSchedule result = (DrawSchedule)schd.deepCopy();
		ParamDouble remap = this.timeRemapRef.Param;
		if (remap != null && remap.Animated)
		{
			double ratio = remap.GetValue(result.renderTime);
			long inPoint = this.inPointBeforeRemap;
			result.renderTime = (long)((this.outPointBeforeRemap + (1L - inPoint)) * ratio) + inPoint;
			result.renderTime = Math.Min(this.GetSourceLayer(result.isStrictMode).source.ActualDuration - 1L, result.renderTime);
			result.timeRemapState = TimeRemapState.TimeRemap;
			result.requireAudio = false;
		}
		// The source counts as in parent play time only while this graph is in play time.
		result.isParentPlayTime = this.isPlayTime(schd) & result.isParentPlayTime;
		return result;
	}
	/// <summary>
	/// While time remap is on with a proxy, and either not in strict mode or containsMp4v is true,
	/// each call builds a new layer that wraps the proxy. Otherwise input layer 0 is used.
	/// </summary>
	private GraphLayer GetSourceLayer(bool strictMode)
	{
		Debug.Assert(this.isSimpleGraph);
		if (this.IsTimeRemapEnabled && this.proxySource != null)
		{
			if (!strictMode || this.containsMp4v)
			{
				GraphLayer layer = new GraphLayer(this.seekLock);
				layer.source = this.proxySource;
				layer.isInSimpleGraph = true;
				return layer;
			}
		}
		return this.GetInputLayer(0);
	}
	/// <summary>
	/// Binds the parameter refs by char code; the parameters themselves come from
	/// InitializeParameters, which the create* factories call. Defaults are playable, loop play,
	/// auto transitions, normal speed and no rotation.
	/// </summary>
	public Graph()
	{
		this.inTransitionRef = new Element.TransitionParamRef(this, "InTransition");
		this.outTransitionRef = new Element.TransitionParamRef(this, "OutTransition");
		this.presetAnimationRef = new Element.PresetParamRef(this, "PresetAnimation");
		this.volumeRef = new Element.DoubleParamRef(this, "Volume");
		this.opacityRef = new Element.DoubleParamRef(this, "Opacity");
		this.contrastRef = new Element.DoubleParamRef(this, "Contrast");
		this.brightnessRef = new Element.DoubleParamRef(this, "Brightness");
		this.timeRemapRef = new Element.DoubleParamRef(this, "TimeRemap");
		this.graphLayers = new List<GraphLayer>();
		this.playable = true;
		this.isInitMedia = false;
		this.loopPlay = true;
		this.isFirstFrame = true;
		this.stateLock = new object();
		this.seekLock = new object();
		this.volumeLeft = 0.0;
		this.volumeRight = 0.0;
		this.volumeLevel = 0.0;
		this.userVolume = 1.0;
		this.isRenderDelayed = false;
		this.renderRetryCount = 0;
		this.renderRetryClock = 0L;
		this.Info.Name = SimpleGraphTextTitle;
		this.Info.Auth = "DravoNia";
		this.Info.DetailInfo = "graph";
		this.Info.CharCode = "DravoNia.Graph";
		this.Info.MajorVersion = 1u;
		this.Info.MinorVersion = 0u;
		this.Info.BuildVersion = 0u;
		this.audioSyncTime = 0L;
		this.videoSyncTime = 0L;
		this.audioSyncOffset = 0L;
		this.videoSyncOffset = 0L;
		this.syncCounter = 0;
		this.lastCheckedTime = 0L;
		this.isSyncAdjusted = false;
		this.autoTransition = true;
		Action<Graph> handler = this.manualTransitionUpdateHandler;
		if (handler != null)
		{
			handler(this);
		}
		this.playSpeedValue = PlaySpeedNormal;
		this.rotationAngle = Graph.RotationSettingItem.RotationAngle.Deg0;
	}
	/// <summary>
	/// Finaliser path: only drops the layer list.
	/// </summary>
	private void ReleaseUnmanaged()
	{
		Debug.Print("Finalize : Graph " + DateTime.Now.ToString());
		this.graphLayers = null;
	}
	/// <summary>
	/// Disposes each layer's source and then the layer, then the proxy, before dropping the list.
	/// </summary>
	private void ReleaseManaged()
	{
		List<GraphLayer> layers = this.graphLayers;
		if (layers != null)
		{
			foreach (GraphLayer layer in layers)
			{
				if (layer.source != null)
				{
					IDisposable source = layer.source;
					if (source != null)
					{
						source.Dispose();
					}
					layer.source = null;
				}
				if (layer != null)
				{
					((IDisposable)layer).Dispose();
				}
			}
		}
		if (this.proxySource != null)
		{
			((IDisposable)this.proxySource).Dispose();
			this.proxySource = null;
		}
		Debug.Print("Finalize : Graph " + DateTime.Now.ToString());
		this.graphLayers = null;
	}
	/// <summary>
	/// Builds the shared option tables in display order, with char codes a0-, b0-, and so on. Frame
	/// rates such as 23.976 are stored as exact quotients like 24000/1001. A failure to load the
	/// level-correction effect is swallowed and leaves the field null.
	/// </summary>
	static Graph()
	{
		SimpleGraphTextTitle = MessageTable.get("textSourceTitle");
		TimelineGraphTextTitle = MessageTable.get("textTimeline");
		ParamSpeedName = MessageTable.get("textSourceSpeed");
		MaxVolume = 2.0;
		DefaultVolume = 1.0;
		MinVolume = 0.0;
		PlaySpeedNormal = 1.0;
		aspectRatioSettings = new List<Graph.AspectRatioSettingItem>();
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem(MessageTable.get("textDefault"), "a0-default", 0, 0));
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem("4:3", "b0-4:3", 4, 3));
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem("16:9", "c0-16:9", 16, 9));
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem("16:10", "d0-16:10", 16, 10));
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem("3:2", "e0-3:2", 3, 2));
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem("5:4", "f0-5:4", 5, 4));
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem("1:1", "g0-1:1", 1, 1));
		aspectRatioSettings.Add(new Graph.AspectRatioSettingItem("2.35:1", "h0-47:20", 47, 20));
		deinterlaceSettings = new List<Graph.DeinterlaceSettingItem>();
		deinterlaceSettings.Add(new Graph.DeinterlaceSettingItem(MessageTable.get("textDefault"), "a0-default", Graph.DeinterlaceMode.Default));
		deinterlaceSettings.Add(new Graph.DeinterlaceSettingItem(MessageTable.get("textDeinterlaceON"), "b0-on", Graph.DeinterlaceMode.On));
		deinterlaceSettings.Add(new Graph.DeinterlaceSettingItem(MessageTable.get("textDeinterlaceOFF"), "c0-off", Graph.DeinterlaceMode.Off));
		rotationSettings = new List<Graph.RotationSettingItem>();
		rotationSettings.Add(new Graph.RotationSettingItem(MessageTable.get("textSingleClipRotation0"), "a0-default", Graph.RotationSettingItem.RotationAngle.Deg0));
		rotationSettings.Add(new Graph.RotationSettingItem(MessageTable.get("textSingleClipRotation90"), "b0-90-cw", Graph.RotationSettingItem.RotationAngle.Deg90));
		rotationSettings.Add(new Graph.RotationSettingItem(MessageTable.get("textSingleClipRotation180"), "c0-180-cw", Graph.RotationSettingItem.RotationAngle.Deg180));
		rotationSettings.Add(new Graph.RotationSettingItem(MessageTable.get("textSingleClipRotation270"), "d0-270-cw", Graph.RotationSettingItem.RotationAngle.Deg270));
		frameRateSettings = new List<Graph.FrameRateSettingItem>();
		frameRateSettings.Add(new Graph.FrameRateSettingItem("23.976", "a0-23.976", 24000.0 / 1001.0));
		frameRateSettings.Add(new Graph.FrameRateSettingItem("24", "b0-24", 24.0));
		frameRateSettings.Add(new Graph.FrameRateSettingItem("25", "c0-25", 25.0));
		frameRateSettings.Add(new Graph.FrameRateSettingItem("29.97", "d0-29.97", 30000.0 / 1001.0));
		frameRateSettings.Add(new Graph.FrameRateSettingItem("30", "e0-30", 30.0));
		frameRateSettings.Add(new Graph.FrameRateSettingItem("50", "f0-50", 50.0));
		frameRateSettings.Add(new Graph.FrameRateSettingItem("59.94", "g0-59.94", 60000.0 / 1001.0));
		frameRateSettings.Add(new Graph.FrameRateSettingItem("60", "h0-60", 60.0));
		try
		{
			levelCorrectionEffect = new DrawingEffect("FXFile\\LevelCorrection.fxo");
		}
		catch (Exception)
		{
		}
	}
	/// <summary>
	/// Creates a separate Graph. Parameters, effects, transform, layers and proxy are deep-copied,
	/// and each copied layer's source gets the copy as Parent and the copy's seekLock. Fade times
	/// go through the setters, so they are clamped to the copied in and out points. The Aspect and
	/// Rotation dropdown handlers are moved from this graph to the copy. Play state and rendering
	/// resources are not copied.
	/// </summary>
	public sealed override object deepCopy()
	{
		Graph copy = new Graph();
		copy.isSimpleGraph = this.isSimpleGraph;
		copy.Width = this.Width;
		copy.Height = this.Height;
		copy.pixelWidth = this.pixelWidth;
		copy.pixelHeight = this.pixelHeight;
		copy.OneFrameTime = this.OneFrameTime;
		copy.Duration = this.Duration;
		copy.isInitMedia = this.isInitMedia;
		copy.loopPlay = this.loopPlay;
		copy.Duration = this.Duration;
		copy.hasAudio = this.hasAudio;
		copy.hasVisual = this.hasVisual;
		copy.Time = this.Time;
		copy.ParamList = this.paramDeepCopy();
		copy.playable = this.playable;
		copy.audioSetting = this.audioSetting;
		copy.lastAudioSetting = this.lastAudioSetting;
		copy.StartTime = this.StartTime;
		copy.EndTime = this.EndTime;
		copy.transform = (TransformParam)this.transform.deepCopy();
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			copy.AddEffect((EffectElement)effect.deepCopy());
		}
		foreach (GraphLayer layer in this.graphLayers)
		{
			GraphLayer layerCopy = (GraphLayer)layer.deepCopy();
			if (layerCopy.source != null)
			{
				layerCopy.source.Parent = copy;
			}
			layerCopy.seekLockObject = copy.seekLock;
			copy.graphLayers.Add(layerCopy);
		}
		copy.privateInPoint = this.InPoint;
		copy.privateOutPoint = this.OutPoint;
		copy.userVolume = this.userVolume;
		copy.autoTransition = this.autoTransition;
		Action<Graph> handler = copy.manualTransitionUpdateHandler;
		if (handler != null)
		{
			handler(copy);
		}
		copy.setManualTransitionFadeInEndTime(this.fadeInEndTime, this.InPoint, this.OutPoint);
		copy.setManualTransitionFadeOutStartTime(this.fadeOutStartTime, this.InPoint, this.OutPoint);
		copy.inPointProgress = Math.Min(1.0, Math.Max(0.0, this.inPointProgress));
		copy.outPointProgress = Math.Min(1.0, Math.Max(0.0, this.outPointProgress));
		ParamComboBox aspect = (ParamComboBox)copy.findParam("Aspect");
		if (aspect != null)
		{
			aspect.onDropDownClosed -= new ComboBoxChangedEventHandler(this.aspectSettingChanged);
			aspect.onDropDownClosed += new ComboBoxChangedEventHandler(copy.aspectSettingChanged);
		}
		ParamComboBox rotation = copy.findParam("Rotation") as ParamComboBox;
		if (rotation != null)
		{
			rotation.onDropDownClosed -= new ComboBoxChangedEventHandler(this.aspectSettingChanged);
			rotation.onDropDownClosed += new ComboBoxChangedEventHandler(copy.aspectSettingChanged);
		}
		copy.inPointBeforeRemap = this.inPointBeforeRemap;
		copy.outPointBeforeRemap = this.outPointBeforeRemap;
		if (this.proxySource != null)
		{
			copy.proxySource = (SourceElement)this.proxySource.deepCopy();
		}
		return copy;
	}
	/// <summary>
	/// Adds a layer for input at in_time with the given priority, and ignores an input that already
	/// has a layer. The layer shares this graph's seekLock. A simple graph clears isInitMedia, a
	/// timeline fits the source to its size, and input's Parent becomes this graph; it must have
	/// none before.
	/// </summary>
	public void AddInput(SourceElement input, long in_time, double priority)
	{
		this.enter();
		try
		{
			if (input != null && null != this.GetInputLayer(input))
			{
				return;
			}
			GraphLayer layer = new GraphLayer(this.seekLock);
			layer.source = input;
			layer.Priority = priority;
			layer.setStartPointImidiate(in_time);
			layer.isInSimpleGraph = this.isSimpleGraph;
			this.graphLayers.Add(layer);
			if (this.isSimpleGraph)
			{
				this.isInitMedia = false;
			}
			else if (layer.source != null)
			{
				layer.source.updateLayerTransform(this.Width, this.Height);
			}
			if (input != null)
			{
				Debug.Assert(null == input.Parent);
				input.Parent = this;
			}
		}
		finally
		{
			this.exit();
		}
	}
	public sealed override void AddInput(SourceElement input)
	{
		this.AddInput(input, 0L, 0.0);
	}
	/// <summary>
	/// Detaches and disposes the layer at index. The source itself is only detached, not disposed.
	/// </summary>
	public sealed override void RemoveInput(int index)
	{
		this.enter();
		try
		{
			GraphLayer layer = this.GetInputLayer(index);
			Debug.Assert(layer != null);
			if (layer.source != null)
			{
				Debug.Assert(layer.source.Parent != null);
				layer.source.Parent = null;
			}
			this.graphLayers.Remove(layer);
			if (layer != null)
			{
				((IDisposable)layer).Dispose();
			}
		}
		finally
		{
			this.exit();
		}
	}
	/// <summary>
	/// Disposes the layer that holds input and clears input's Parent.
	/// </summary>
	public sealed override void RemoveInput(SourceElement input)
	{
		this.enter();
		try
		{
			GraphLayer layer = this.GetInputLayer(input);
			Debug.Assert(layer != null);
			this.graphLayers.Remove(layer);
			if (layer != null)
			{
				((IDisposable)layer).Dispose();
			}
			if (input != null)
			{
				input.Parent = null;
			}
		}
		finally
		{
			this.exit();
		}
	}
	/// <summary>
	/// Detaches every source, disposes every layer, then empties the list.
	/// </summary>
	public sealed override void RemoveAllInput()
	{
		foreach (GraphLayer layer in this.graphLayers)
		{
			if (layer.source != null)
			{
				Debug.Assert(layer.source.Parent != null);
				layer.source.Parent = null;
			}
			if (layer != null)
			{
				((IDisposable)layer).Dispose();
			}
		}
		this.graphLayers.Clear();
	}
	/// <summary>
	/// Returns 0 once disposal has dropped the layer list.
	/// </summary>
	public sealed override int GetInputCount()
	{
		List<GraphLayer> layers = this.graphLayers;
		if (layers == null)
		{
			return 0;
		}
		return layers.Count;
	}
	public sealed override SourceElement GetInput(int index)
	{
		Debug.Assert(this.graphLayers != null);
		Debug.Assert(index < this.graphLayers.Count);
		Debug.Assert(this.graphLayers[index] != null);
		return this.graphLayers[index].source;
	}
	/// <summary>
	/// Effects go first, then sources: a simple graph's one source with the remapped schedule, or
	/// each timeline layer that is in play time.
	/// </summary>
	public sealed override void onPreDraw(DrawSchedule schd)
	{
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			effect.onPreDraw(schd);
		}
		if (this.isSimpleGraph)
		{
			DrawSchedule sourceSchedule = this.ToSourceSchedule(schd);
			GraphLayer layer = this.GetSourceLayer(schd.isStrictMode);
			layer.source.onPreDraw(layer.graphToLayer(sourceSchedule));
		}
		else
		{
			DrawSchedule copy = (DrawSchedule)schd.deepCopy();
			foreach (GraphLayer layer in this.graphLayers)
			{
				if (layer.source.isPlayTime(layer.graphToLayer(copy)))
				{
					layer.source.onPreDraw(layer.graphToLayer(copy));
				}
			}
		}
	}
	/// <summary>
	/// Drawing runs through Draw with a CycleTarget instead; this override does nothing.
	/// </summary>
	public sealed override void OnDraw(TargetTexture target, DrawSchedule info)
	{
	}
	/// <summary>
	/// Nothing is drawn until instance resources exist. Simple and timeline graphs use separate
	/// drawing paths.
	/// </summary>
	public sealed override void Draw(CycleTarget target, DrawSchedule info)
	{
		if (this.InstanceResourceState != ResourceState.None)
		{
			if (this.isSimpleGraph)
			{
				this.DrawSimpleGraph(target, info);
			}
			else
			{
				this.DrawTimelineGraph(target, info);
			}
		}
	}
	/// <summary>
	/// False if the graph is unplayable, outside its play time, without created resources, or has
	/// an effect that is not ready. A simple graph is ready when its source is outside play time or
	/// ready. A timeline graph needs every layer in play time to be ready.
	/// </summary>
	public sealed override bool isReadyToDraw(DrawSchedule schd)
	{
		if (!this.playable)
		{
			return false;
		}
		if (!this.isPlayTime(schd))
		{
			return false;
		}
		if (ResourceState.Created != this.InstanceResourceState)
		{
			return false;
		}
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			if (!effect.isReadyToDraw(schd))
			{
				return false;
			}
		}
		if (this.isSimpleGraph)
		{
			DrawSchedule sourceSchedule = this.ToSourceSchedule(schd);
			GraphLayer layer = this.GetSourceLayer(schd.isStrictMode);
			return !layer.source.isPlayTime(layer.graphToLayer(sourceSchedule)) || layer.source.isReadyToDraw(layer.graphToLayer(sourceSchedule));
		}
		foreach (GraphLayer layer in this.graphLayers)
		{
			DrawSchedule copy = (DrawSchedule)schd.deepCopy();
			copy.isParentPlayTime = this.isPlayTime(schd) & copy.isParentPlayTime;
			if (layer.source.isPlayTime(layer.graphToLayer(copy)) && !layer.source.isReadyToDraw(layer.graphToLayer(copy)))
			{
				return false;
			}
		}
		return true;
	}
	/// <summary>
	/// Unlike isReadyToDraw, own resources are required only during play time, and every timeline
	/// layer is checked whether or not it is in play time.
	/// </summary>
	public sealed override bool isResourceReady(DrawSchedule schd)
	{
		if (!this.playable)
		{
			return false;
		}
		if (this.isPlayTime(schd) && ResourceState.Created != this.InstanceResourceState)
		{
			return false;
		}
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			if (!effect.isResourceReady(schd))
			{
				return false;
			}
		}
		if (this.isSimpleGraph)
		{
			DrawSchedule sourceSchedule = this.ToSourceSchedule(schd);
			GraphLayer layer = this.GetSourceLayer(schd.isStrictMode);
			return layer.source.isResourceReady(layer.graphToLayer(sourceSchedule));
		}
		foreach (GraphLayer layer in this.graphLayers)
		{
			DrawSchedule copy = (DrawSchedule)schd.deepCopy();
			copy.isParentPlayTime = this.isPlayTime(schd) & copy.isParentPlayTime;
			if (!layer.source.isResourceReady(layer.graphToLayer(copy)))
			{
				return false;
			}
		}
		return true;
	}
	public sealed override AudioPacket onRenderAudio(DrawSchedule info)
	{
		return null;
	}
	/// <summary>
	/// Mixes the audio for the graph. At the root, after leaving PLAY_FORWARD, the first packet
	/// starts a stop timer and later packets pass through. Once more than 200000000 NanoClock units
	/// have passed, one reset packet is returned instead. If nothing is rendered and no stop is
	/// under way, one reset packet is sent once. Returning to PLAY_FORWARD re-arms both.
	/// </summary>
	public sealed override AudioPacket renderAudio(DrawSchedule info)
	{
		AudioPacket packet = null;
		if (this.isSimpleGraph)
		{
			if (this.graphLayers.Count > 0)
			{
				packet = this.RenderSimpleGraphAudio(info);
			}
		}
		else
		{
			packet = this.RenderTimelineAudio(info);
		}
		if (info.isRootElement)
		{
			if (this.State != PlayState.PLAY_FORWARD)
			{
				if (this.isAudioStopping)
				{
					if (!this.isAudioResetSent && NanoClock.Now - this.audioStopClock > 200000000L)
					{
						packet = new AudioPacket();
						packet.needReset = true;
						this.isAudioResetSent = true;
					}
				}
				else if (packet != null)
				{
					this.isAudioStopping = true;
					this.audioStopClock = NanoClock.Now;
				}
				else if (!this.isSilenceResetSent)
				{
					packet = new AudioPacket();
					packet.needReset = true;
					this.isSilenceResetSent = true;
				}
			}
			else
			{
				this.isAudioStopping = false;
				this.isAudioResetSent = false;
				this.isSilenceResetSent = false;
			}
		}
		return packet;
	}
	/// <summary>
	/// Remembers the audio setting, creates this graph's resources on first use, then lets each
	/// source layer manage its own resources with its remapped or copied schedule, and finally the
	/// effects.
	/// </summary>
	public sealed override void ControlInstanceResource(DrawSchedule schd, AudioSetting setting)
	{
		this.lastAudioSetting = setting;
		if (ResourceState.None == this.InstanceResourceState)
		{
			Debug.Assert(this.hasVisual || this.hasAudio);
			this.OnCreateInstanceResource(schd, setting);
		}
		if (this.isSimpleGraph)
		{
			DrawSchedule sourceSchedule = this.ToSourceSchedule(schd);
			GraphLayer layer = this.GetSourceLayer(schd.isStrictMode);
			this.SetTimeToInPoint(sourceSchedule, layer);
			layer.ControlInstanceResource(sourceSchedule, setting);
		}
		else
		{
			foreach (GraphLayer layer in this.graphLayers)
			{
				DrawSchedule copy = (DrawSchedule)schd.deepCopy();
				copy.isParentPlayTime = this.isPlayTime(schd) & copy.isParentPlayTime;
				this.SetTimeToInPoint(copy, layer);
				layer.ControlInstanceResource(copy, setting);
			}
		}
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			effect.ControlInstanceResource(schd, setting);
		}
	}
	/// <summary>
	/// Clears effects, then layers, then the proxy, and finally this graph's own targets and
	/// vertices.
	/// </summary>
	public sealed override void ClearInstanceResource()
	{
		List<EffectElement> effects = this.PrivateEffectList;
		if (effects != null)
		{
			foreach (EffectElement effect in effects)
			{
				if (effect != null)
				{
					effect.ClearInstanceResource();
				}
			}
		}
		List<GraphLayer> layers = this.graphLayers;
		if (layers != null)
		{
			foreach (GraphLayer layer in layers)
			{
				if (layer != null)
				{
					layer.ClearInstanceResource();
				}
			}
		}
		if (this.proxySource != null)
		{
			this.proxySource.ClearInstanceResource();
		}
		this.OnClearInstanceResource();
	}
	/// <summary>
	/// Marks resources absent first, so Draw and isReadyToDraw stop using them. It then disposes
	/// every target and vertex and nulls each field, so a second call does nothing more.
	/// </summary>
	public sealed override void OnClearInstanceResource()
	{
		this.InstanceResourceState = ResourceState.None;
		if (this.cycleTarget != null)
		{
			((IDisposable)this.cycleTarget).Dispose();
			this.cycleTarget = null;
		}
		if (this.sourceTarget != null)
		{
			this.sourceTarget.Dispose();
			this.sourceTarget = null;
		}
		if (this.renderTarget != null)
		{
			IDisposable disposable = this.renderTarget as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
			this.renderTarget = null;
		}
		if (this.outputVertex != null)
		{
			((IDisposable)this.outputVertex).Dispose();
			this.outputVertex = null;
		}
		if (this.layerVertex != null)
		{
			((IDisposable)this.layerVertex).Dispose();
			this.layerVertex = null;
		}
		if (this.logoVertex != null)
		{
			((IDisposable)this.logoVertex).Dispose();
			this.logoVertex = null;
		}
		if (this.transitionVertex != null)
		{
			((IDisposable)this.transitionVertex).Dispose();
			this.transitionVertex = null;
		}
		if (this.blendVertex != null)
		{
			((IDisposable)this.blendVertex).Dispose();
			this.blendVertex = null;
		}
		if (this.rotatedVertex != null)
		{
			((IDisposable)this.rotatedVertex).Dispose();
			this.rotatedVertex = null;
		}
	}
	/// <summary>
	/// Linear search by reference; returns null if input has no layer.
	/// </summary>
	public GraphLayer GetInputLayer(SourceElement input_source)
	{
		foreach (GraphLayer layer in this.graphLayers)
		{
			if (layer.source == input_source)
			{
				return layer;
			}
		}
		return null;
	}
	public GraphLayer GetInputLayer(int index)
	{
		Debug.Assert(this.graphLayers != null);
		Debug.Assert(index < this.graphLayers.Count);
		Debug.Assert(this.graphLayers[index] != null);
		return this.graphLayers[index];
	}
	/// <summary>
	/// Changing speed requests a seek at the current time, so the clock re-anchors. Under
	/// stateLock, an existing pending switch is cancelled; playing already is a no-op, and PAUSE
	/// queues a resume for PrepareFrame. From STOP, the timer starts, state becomes PLAY_FORWARD
	/// and, if none exists, a background highest-priority render thread is launched.
	/// </summary>
	public void Start(bool logo, double play_speed)
	{
		if (this.playSpeedValue != play_speed)
		{
			this.playSpeedValue = play_speed;
			if (!this.isSeekRequested)
			{
				this.SeekWithTime(this.Time);
			}
		}
		lock (this.stateLock)
		{
			this.isStateChangeRequested = false;
			if (this.State == PlayState.PLAY_FORWARD)
			{
				return;
			}
			this.ResetSourceSpeed();
			Debug.Assert(this.playSpeedValue > 0.0);
			if (this.State == PlayState.PAUSE)
			{
				this.isStateChangeRequested = true;
				this.isPauseRequested = false;
			}
			else
			{
				this.enter();
				try
				{
					RefCountedTimer.StartTimer();
					this.isRendering = true;
					this.showLogo = logo;
					this.State = PlayState.PLAY_FORWARD;
					if (this.renderThread == null)
					{
						this.renderThreadState = new Graph.RenderThreadState();
						this.renderThreadState.OwnerGraph = this;
						this.renderThreadState.IsStopRequested = false;
						this.renderThread = new Thread(new ParameterizedThreadStart(Graph.RenderThreadProc));
						this.renderThread.IsBackground = true;
						this.renderThread.Priority = ThreadPriority.Highest;
						this.renderThread.Name = "RenderingThread";
						this.renderThread.Start(this.renderThreadState);
					}
				}
				finally
				{
					this.exit();
				}
			}
		}
	}
	public void Start(bool logo)
	{
		this.Start(logo, PlaySpeedNormal);
	}
	public void Start(double play_speed)
	{
		this.Start(false, play_speed);
	}
	public void Start()
	{
		this.Start(false, PlaySpeedNormal);
	}
	/// <summary>
	/// Raises the stop flag for the running thread and forgets it; the thread is not waited for.
	/// onStopRendering and StopTimer run only if the graph was not already STOPPED, which balances
	/// the StartTimer call. The step counter records how far teardown got and goes into the
	/// CriticalError message if anything throws.
	/// </summary>
	public void Stop()
	{
		int step = 0;
		try
		{
			Graph.RenderThreadState threadState = this.renderThreadState;
			if (threadState != null)
			{
				threadState.IsStopRequested = true;
			}
			this.renderThreadState = null;
			this.renderThread = null;
			try
			{
				step = 1;
				this.enter();
				step = 2;
				if (this.State != PlayState.STOP)
				{
					step = 3;
					this.raise_onStopRendering(this);
					step = 4;
					RefCountedTimer.StopTimer();
				}
				step = 5;
				this.State = PlayState.STOP;
				step = 6;
				Engine.soundStop(this);
				step = 7;
				this.ClearInstanceResource();
				step = 8;
				this.isRendering = false;
				this.isStrictMode = false;
				this.isSnapShotMode = false;
				this.showLogo = false;
				step = 9;
				if (this.cycleTarget != null)
				{
					((IDisposable)this.cycleTarget).Dispose();
					this.cycleTarget = null;
				}
				step = 10;
				List<GraphLayer> layers = this.graphLayers;
				if (layers != null)
				{
					foreach (GraphLayer layer in layers)
					{
						// Layer audio buffers are dropped so the next start begins with empty
						// buffers.
						Debug.DebugAssert(layer != null);
						if (layer != null && layer.layersAudioBuffer != null)
						{
							layer.layersAudioBuffer = null;
						}
					}
				}
				step = 11;
			}
			finally
			{
				this.exit();
			}
		}
		catch (Exception e)
		{
			throw new CriticalError("failed to Stop() step=" + step, e);
		}
	}
	/// <summary>
	/// Already paused is a no-op. A stopped graph is started first and then paused. Sound resets at
	/// once, while the state itself changes when PrepareFrame applies the request.
	/// </summary>
	public void Pause()
	{
		lock (this.stateLock)
		{
			if (this.State == PlayState.PAUSE)
			{
				return;
			}
			if (this.State != PlayState.PLAY_FORWARD)
			{
				this.Start(this.showLogo, this.playSpeedValue);
			}
			Engine.soundReset(this);
			this.isStateChangeRequested = true;
			this.isPauseRequested = true;
		}
	}
	/// <summary>
	/// Restarts the graph in strict mode, rendering from start_time to end_time at result size.
	/// Stop clears snapshot mode, so the flag is saved and restored around it. A
	/// result_one_frame_time of 0 uses the graph's OneFrameTime. The render thread runs below
	/// normal priority.
	/// </summary>
	public void StartStrictMode(long start_time, long end_time, int result_width, int result_height, long result_one_frame_time, double result_speed, bool ignore_aspect_ratio, bool logo)
	{
		bool snapShot = this.isSnapShotMode;
		this.Stop();
		this.isSnapShotMode = snapShot;
		RefCountedTimer.StartTimer();
		try
		{
			this.enter();
			this.strictStartTime = start_time;
			this.strictEndTime = end_time;
			this.resultWidth = result_width;
			this.resultHeight = result_height;
			if (result_one_frame_time != 0L)
			{
				this.strictModeOneFrameTime = result_one_frame_time;
			}
			else
			{
				this.strictModeOneFrameTime = this.OneFrameTime;
			}
			this.strictFrameIndex = 0L;
			this.ignoreAspectRatio = ignore_aspect_ratio;
			this.isRendering = true;
			this.isStrictMode = true;
			this.showLogo = logo;
			this.playSpeedValue = result_speed;
			this.ResetSourceSpeed();
			this.State = PlayState.PLAY_FORWARD;
			this.SeekWithTime(this.strictStartTime);
			if (this.renderThread == null)
			{
				this.renderThreadState = new Graph.RenderThreadState();
				this.renderThreadState.OwnerGraph = this;
				this.renderThreadState.IsStopRequested = false;
				this.renderThread = new Thread(new ParameterizedThreadStart(Graph.RenderThreadProc));
				this.renderThread.IsBackground = true;
				this.renderThread.Priority = ThreadPriority.BelowNormal;
				this.renderThread.Name = "RenderingThreadStrictMode";
				this.renderThread.Start(this.renderThreadState);
			}
		}
		finally
		{
			this.exit();
		}
	}
	public bool isStrictModeFinished()
	{
		return !this.isStrictMode;
	}
	/// <summary>
	/// snap_times is kept by reference and consumed: PrepareFrame removes each time from it as that
	/// time is rendered.
	/// </summary>
	public void StartSnapShotMode(List<long> snap_times, int result_width, int result_height, bool ignore_aspect_ratio, bool logo)
	{
		this.isSnapShotMode = true;
		this.snapShotTimes = snap_times;
		this.StartStrictMode(this.InPoint, this.OutPoint, result_width, result_height, this.OneFrameTime, 1.0, ignore_aspect_ratio, logo);
	}
	/// <summary>
	/// Reads and clears the loop flag, so each wrap is reported only once.
	/// </summary>
	public bool catchLoopBack()
	{
		bool result = this.loopedBack;
		this.loopedBack = false;
		return result;
	}
	/// <summary>
	/// Steps frames from the displayed position, which is the pending seek if there is one.
	/// Example: viewTime at frame 10 and frame -3 seek to frame 7. A simple graph keeps the target
	/// between StartTime and EndTime in whole frames.
	/// </summary>
	public void FrameStep(long frame)
	{
		long target = (this.OneFrameTime != 0L ? this.viewTime / this.OneFrameTime : 0L) + frame;
		if (this.isSimpleGraph)
		{
			long startFrame = this.OneFrameTime != 0L ? this.StartTime / this.OneFrameTime : 0L;
			if (target < startFrame)
			{
				target = startFrame;
			}
			long endFrame = this.OneFrameTime != 0L ? this.EndTime / this.OneFrameTime : 0L;
			if (endFrame < target)
			{
				target = endFrame;
			}
		}
		lock (this.seekLock)
		{
			this.isSeekRequested = true;
			this.requestedSeekTime = this.OneFrameTime * target;
			this.requestedSeekMode = SeekMode.FLUSH;
		}
	}
	/// <summary>
	/// In a simple graph, frames at or past the end clamp to the last frame before EndTime, and
	/// anything before StartTime clamps to the first frame; the start clamp wins. Example: EndTime
	/// at frame 100 and a request for frame 150 give frame 99. The request waits in the seek fields
	/// for PrepareFrame.
	/// </summary>
	public void SeekWithFrame(long frame, SeekMode mode)
	{
		long target = frame;
		if (this.isSimpleGraph)
		{
			long endFrame = this.OneFrameTime != 0L ? this.EndTime / this.OneFrameTime : 0L;
			if (frame >= endFrame)
			{
				target = endFrame - 1L;
			}
			long startFrame = this.OneFrameTime != 0L ? this.StartTime / this.OneFrameTime : 0L;
			if (target < startFrame)
			{
				target = startFrame;
			}
		}
		lock (this.seekLock)
		{
			this.isSeekRequested = true;
			this.requestedSeekTime = this.OneFrameTime * target;
			this.requestedSeekMode = mode;
		}
	}
	public void SeekWithFrame(long frame)
	{
		this.SeekWithFrame(frame, SeekMode.FLUSH);
	}
	/// <summary>
	/// Time is floored to a whole frame before seeking; with OneFrameTime 0 it becomes frame 0.
	/// </summary>
	public void SeekWithTime(long time, SeekMode mode)
	{
		long frame = this.OneFrameTime != 0L ? time / this.OneFrameTime : 0L;
		this.SeekWithFrame(frame, mode);
	}
	public void SeekWithTime(long time)
	{
		this.SeekWithTime(time, SeekMode.FLUSH);
	}
	/// <summary>
	/// The ratio applies to Duration and is offset from StartTime. Duration here is already divided
	/// by srcSpeed.
	/// </summary>
	public void SeekWithRatio(double ratio, SeekMode mode)
	{
		long offset = (long)(this.Duration * ratio);
		this.SeekWithTime(this.StartTime + offset, mode);
	}
	public void SeekWithRatio(double ratio)
	{
		this.SeekWithRatio(ratio, SeekMode.FLUSH);
	}
	/// <summary>
	/// True while a seek is waiting for PrepareFrame.
	/// </summary>
	public bool IsAlreadySeeked
	{
		get
		{
			return this.isSeekRequested;
		}
	}
	public void cancelInitMediaInfo()
	{
		this.enter();
		this.isInitMediaCanceled = true;
		this.exit();
	}
	public double uiVolume
	{
		get
		{
			return this.userVolume;
		}
		set
		{
			this.userVolume = value;
		}
	}
	/// <summary>
	/// Timeline graphs only. Example: 3.5 is stored as 2.0 and -1 as 0.0.
	/// </summary>
	public void volumeControl(double volume)
	{
		Debug.Assert(!this.isSimpleGraph);
		if (MaxVolume < volume)
		{
			volume = MaxVolume;
		}
		else if (volume < MinVolume)
		{
			volume = MinVolume;
		}
		this.userVolume = volume;
	}
	public ParamDouble VolumeParameter
	{
		get
		{
			return this.volumeRef.Param;
		}
	}
	public long Time
	{
		get
		{
			return this.currentTime;
		}
		set
		{
			this.currentTime = value;
		}
	}
	/// <summary>
	/// Whole frames of Time, 0 when OneFrameTime is 0. Setting it snaps Time to the start of that
	/// frame.
	/// </summary>
	public long Frame
	{
		get
		{
			return this.OneFrameTime != 0L ? this.Time / this.OneFrameTime : 0L;
		}
		set
		{
			this.Time = this.OneFrameTime * value;
		}
	}
	/// <summary>
	/// Returns the stored duration divided by a positive srcSpeed that is not 1. Example: 10e9 at
	/// srcSpeed 2 gives 5e9. Setting it also recomputes the frame count.
	/// </summary>
	public override long Duration
	{
		get
		{
			if (this.srcSpeed != 1.0 && this.srcSpeed > 0.0)
			{
				return (long)(this.privateDuration / this.srcSpeed);
			}
			return this.privateDuration;
		}
		set
		{
			this.privateDuration = value;
			this.privateFrameCount = this.OneFrameTime != 0L ? value / this.OneFrameTime : 0L;
		}
	}
	/// <summary>
	/// Setting the frame count recomputes the stored duration as OneFrameTime times the count.
	/// </summary>
	public override long FrameCount
	{
		get
		{
			return this.privateFrameCount;
		}
		set
		{
			this.privateFrameCount = value;
			this.privateDuration = this.OneFrameTime * value;
		}
	}
	/// <summary>
	/// FrameRate and OneFrameTime are kept as reciprocals, with a factor of 1e9. Example: 25 gives
	/// OneFrameTime 40000000; a rate of 0 gives 0.
	/// </summary>
	public override double FrameRate
	{
		get
		{
			return this.privateFrameRate;
		}
		set
		{
			this.privateFrameRate = value;
			if (value != 0.0)
			{
				this.privateOneFrameTime = (long)(1.0 / value * 1e+09);
			}
			else
			{
				this.privateOneFrameTime = 0L;
			}
		}
	}
	public override long OneFrameTime
	{
		get
		{
			return this.privateOneFrameTime;
		}
		set
		{
			this.privateOneFrameTime = value;
			if (value != 0L)
			{
				this.privateFrameRate = 1e+09 / value;
			}
			else
			{
				this.privateFrameRate = 0.0;
			}
		}
	}
	public long strictModeOneFrameTime
	{
		get
		{
			return this.strictOneFrameTime;
		}
		set
		{
			this.strictOneFrameTime = value;
		}
	}
	public override int pixelWidth
	{
		get
		{
			return this.pixelWidthValue;
		}
		set
		{
			this.pixelWidthValue = value;
		}
	}
	public override int pixelHeight
	{
		get
		{
			return this.pixelHeightValue;
		}
		set
		{
			this.pixelHeightValue = value;
		}
	}
	public AudioSetting audioSetting
	{
		get
		{
			return this.currentAudioSetting;
		}
		set
		{
			this.currentAudioSetting = value;
		}
	}
	/// <summary>
	/// Entering PLAY_FORWARD from any other state raises isStartTriggered, so PrepareFrame
	/// re-anchors the play clock.
	/// </summary>
	public PlayState State
	{
		get
		{
			return this.privateState;
		}
		set
		{
			if (value == PlayState.PLAY_FORWARD && this.privateState != PlayState.PLAY_FORWARD)
			{
				this.isStartTriggered = true;
			}
			this.privateState = value;
		}
	}
	/// <summary>
	/// Shows a pending play or pause request before PrepareFrame has applied it.
	/// </summary>
	public PlayState viewState
	{
		get
		{
			lock (this.stateLock)
			{
				if (this.isStateChangeRequested)
				{
					return this.isPauseRequested ? PlayState.PAUSE : PlayState.PLAY_FORWARD;
				}
				return this.State;
			}
		}
	}
	/// <summary>
	/// The pending seek target if there is one, otherwise Time.
	/// </summary>
	public long viewTime
	{
		get
		{
			if (this.isSeekRequested)
			{
				return this.requestedSeekTime;
			}
			return this.Time;
		}
	}
	public bool isSimpleGraph
	{
		get
		{
			return this.simpleGraph;
		}
		set
		{
			this.simpleGraph = value;
		}
	}
	/// <summary>
	/// Throws NotSupportedFileException when no source can be created for uri. The proxy uri is
	/// stored on the source before the graph gets its parameters.
	/// </summary>
	public static Graph createSimpleFileSourceGraph(string uri, string proxy_uri, bool is_enable_gpu_decode, int fall_back_level = 0)
	{
		FileSourceElement source = Engine.CreateFileSourceElement(uri, fall_back_level);
		if (source == null)
		{
			throw new NotSupportedFileException("not support file");
		}
		source.proxyFileUri = proxy_uri;
		Graph graph = Engine.CreateGraph();
		graph.isSimpleGraph = true;
		graph.AddInput(source);
		graph.Info.Name = SimpleGraphTextTitle;
		bool initialized = InitializeParameters(graph);
		Debug.Assert(initialized);
		return graph;
	}
	/// <summary>
	/// Text graphs use manual transitions, so autoTransition is switched off after parameters are
	/// registered.
	/// </summary>
	public static Graph createSimpleTextSourceGraph(object text_property)
	{
		TextSourceElement source = Engine.CreateTextSourceElement();
		source.setLoadedTextProperty(text_property);
		Graph graph = Engine.CreateGraph();
		graph.isSimpleGraph = true;
		graph.AddInput(source);
		bool initialized = InitializeParameters(graph);
		Debug.Assert(initialized);
		graph.autoTransition = false;
		return graph;
	}
	/// <summary>
	/// The graph takes its size from the initialised text source before adding it.
	/// </summary>
	public static Graph createSimpleTextSourceGraph(int width, int height, BaseTextProperty.TextType text_type)
	{
		TextSourceElement source = Engine.CreateTextSourceElement();
		source.initialize(width, height, text_type);
		Graph graph = Engine.CreateGraph();
		graph.Width = source.Width;
		graph.Height = source.Height;
		graph.isSimpleGraph = true;
		graph.AddInput(source);
		bool initialized = InitializeParameters(graph);
		Debug.Assert(initialized);
		graph.autoTransition = false;
		return graph;
	}
	public static Graph createTimelineGraph()
	{
		Graph graph = Engine.CreateGraph();
		graph.isSimpleGraph = false;
		graph.Info.Name = TimelineGraphTextTitle;
		bool initialized = InitializeParameters(graph);
		Debug.Assert(initialized);
		return graph;
	}
	/// <summary>
	/// Counts subscribers as they are added and removed, then forwards to the synchronized internal
	/// event.
	/// </summary>
	public event GraphRenderedHandler onRendered
	{
		add
		{
			this.renderedHandlerCount = this.renderedHandlerCount + 1;
			this.internalOnRendered += value;
		}
		remove
		{
			this.renderedHandlerCount = this.renderedHandlerCount - 1;
			this.internalOnRendered -= value;
		}
	}
	public event GraphStartRenderingHandler onStartRendering
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.startRenderingHandler = (GraphStartRenderingHandler)Delegate.Combine(this.startRenderingHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.startRenderingHandler = (GraphStartRenderingHandler)Delegate.Remove(this.startRenderingHandler, value);
		}
	}
	/// <summary>
	/// The handler is read once into a local, so a concurrent unsubscribe cannot null it between
	/// the check and the call.
	/// </summary>
	protected void raise_onStartRendering(Graph value0, bool value1, IRenderTarget value2, bool value3)
	{
		GraphStartRenderingHandler handler = this.startRenderingHandler;
		if (handler != null)
		{
			handler(value0, value1, value2, value3);
		}
	}
	public event GraphStopRenderingHandler onStopRendering
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.stopRenderingHandler = (GraphStopRenderingHandler)Delegate.Combine(this.stopRenderingHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.stopRenderingHandler = (GraphStopRenderingHandler)Delegate.Remove(this.stopRenderingHandler, value);
		}
	}
	protected void raise_onStopRendering(Graph value0)
	{
		GraphStopRenderingHandler handler = this.stopRenderingHandler;
		if (handler != null)
		{
			handler(value0);
		}
	}
	public event GraphNotSupportedFileHandler onNotSupportedFile
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.notSupportedFileHandler = (GraphNotSupportedFileHandler)Delegate.Combine(this.notSupportedFileHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.notSupportedFileHandler = (GraphNotSupportedFileHandler)Delegate.Remove(this.notSupportedFileHandler, value);
		}
	}
	protected void raise_onNotSupportedFile(Graph value0)
	{
		GraphNotSupportedFileHandler handler = this.notSupportedFileHandler;
		if (handler != null)
		{
			handler(value0);
		}
	}
	public event GraphErrorHandler onRenderingError
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.renderingErrorHandler = (GraphErrorHandler)Delegate.Combine(this.renderingErrorHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.renderingErrorHandler = (GraphErrorHandler)Delegate.Remove(this.renderingErrorHandler, value);
		}
	}
	protected void raise_onRenderingError(Graph value0, Exception value1)
	{
		GraphErrorHandler handler = this.renderingErrorHandler;
		if (handler != null)
		{
			handler(value0, value1);
		}
	}
	/// <summary>
	/// Lets other code report a rendering error to onRenderingError subscribers.
	/// </summary>
	public void OnRenderingError(Graph graph, Exception exception)
	{
		GraphErrorHandler handler = this.renderingErrorHandler;
		if (handler != null)
		{
			handler(graph, exception);
		}
	}
	public event GraphReachedPlayEndTimeHandler onReachedPlayEndTime
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.reachedPlayEndTimeHandler = (GraphReachedPlayEndTimeHandler)Delegate.Combine(this.reachedPlayEndTimeHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.reachedPlayEndTimeHandler = (GraphReachedPlayEndTimeHandler)Delegate.Remove(this.reachedPlayEndTimeHandler, value);
		}
	}
	protected void raise_onReachedPlayEndTime(Graph value0)
	{
		GraphReachedPlayEndTimeHandler handler = this.reachedPlayEndTimeHandler;
		if (handler != null)
		{
			handler(value0);
		}
	}
	public event Action onStrictModeFinished
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.strictModeFinishedHandler = (Action)Delegate.Combine(this.strictModeFinishedHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.strictModeFinishedHandler = (Action)Delegate.Remove(this.strictModeFinishedHandler, value);
		}
	}
	protected void raise_onStrictModeFinished()
	{
		Action handler = this.strictModeFinishedHandler;
		if (handler != null)
		{
			handler();
		}
	}
	/// <summary>
	/// Runs saver.Save synchronously on the WPF dispatcher, repeating until the saver reports
	/// completion; the caller blocks throughout.
	/// </summary>
	public void save(ProjectWriter writer, bool check_fileExists)
	{
		GraphSaver saver = new GraphSaver(this, writer, check_fileExists);
		while (!saver.IsCompleted)
		{
			System.Windows.Application.Current.Dispatcher.Invoke((Delegate)new Action(saver.Save), (object[])null);
		}
	}
	public sealed override void save(ProjectWriter writer)
	{
		this.save(writer, true);
	}
	/// <summary>
	/// Negative baselines are ignored. A text source centres its anchor on the graph and its
	/// translate on the baseline, and resets scale, rotation and flips. Example: a 1920x1080
	/// baseline gives translate (960, 540). Other sources use the base behaviour.
	/// </summary>
	public sealed override void initLayerTransform(double baseline_width, double baseline_height, string designated_param)
	{
		if (baseline_width < 0.0 || baseline_height < 0.0)
		{
			return;
		}
		if (0 < this.GetInputCount() && this.GetInput(0).isTextSource)
		{
			TransformParam param = this.transform;
			param.baselineWidth = baseline_width;
			param.baselineHeight = baseline_height;
			this.isInitLayerTransform = true;
			this.transform.anchorPoint.ValueNotAnimated = new Vector2(this.Width * 0.5f, this.Height * 0.5f);
			this.transform.scale.ValueNotAnimated = 1.0;
			this.transform.translate.ValueNotAnimated = new Vector2((float)baseline_width * 0.5f, (float)baseline_height * 0.5f);
			this.transform.rotate.ValueNotAnimated = 0.0;
			this.transform.verticalFlip.ValueNotAnimated = false;
			this.transform.horizontalFlip.ValueNotAnimated = false;
		}
		else
		{
			base.initLayerTransform(baseline_width, baseline_height, designated_param);
		}
	}
	/// <summary>
	/// After the first init, rescales a text layer to a new baseline by the height ratio. Any width
	/// difference the ratio leaves is split evenly as an x shift, and fonts scale by the ratio of
	/// diagonals. Example: 1920x1080 to 1440x1080 gives ratio 1, shiftX (1440-1920)/2 = -240 and
	/// font scale 1800/2202.9 ≈ 0.817. The new baseline is stored last, so the next call compares
	/// against it.
	/// </summary>
	public sealed override void updateLayerTransform(double baseline_width, double baseline_height)
	{
		if (baseline_width < 0.0 || baseline_height < 0.0)
		{
			return;
		}
		if (0 < this.GetInputCount() && this.GetInput(0).isTextSource)
		{
			if (this.isInitLayerTransform)
			{
				TransformParam param = this.transform;
				double ratio = baseline_height / param.baselineHeight;
				this.transform.anchorPoint.ValueNotAnimated.x = (float)(param.anchorPoint.ValueNotAnimated.x * ratio);
				this.transform.anchorPoint.ValueNotAnimated.y = (float)(this.transform.anchorPoint.ValueNotAnimated.y * ratio);
				this.transform.translate.ValueNotAnimated.x = (float)(this.transform.translate.ValueNotAnimated.x * ratio);
				this.transform.translate.ValueNotAnimated.y = (float)(this.transform.translate.ValueNotAnimated.y * ratio);
				float shiftX = (float)((baseline_width - this.transform.baselineWidth * ratio) * 0.5);
				Vector2 translate = this.transform.translate.ValueNotAnimated;
				translate.x = (float)((double)translate.x + shiftX);
				float scale = (float)ratio;
				this.transform.translate.MultiplyKeyframeValue(new Vector2(scale, scale));
				this.transform.translate.ShiftKeyframeValue(new Vector2(shiftX, 0f));
				TextSourceElement textSource = (TextSourceElement)this.GetInput(0);
				BaseTextProperty property = textSource.getProperty(0L);
				double fontScale = Math.Sqrt(Math.Pow(baseline_width, 2.0) + Math.Pow(baseline_height, 2.0)) / Math.Sqrt(Math.Pow(this.transform.baselineWidth, 2.0) + Math.Pow(this.transform.baselineHeight, 2.0));
				FlowDocumentHelper.MultiplyFontSize(property.document, fontScale);
				property.serializeFlowDocument1();
				property.serializeFlowDocument2();
				BaseTextProperty.GetSafePadding(property.resolutionWidth, property.resolutionHeight);
				BaseTextProperty.GetSafePadding(baseline_width, baseline_height);
				property.resolutionWidth = baseline_width;
				property.resolutionHeight = baseline_height;
				this.Width = (int)(this.Width * ratio);
				this.Height = (int)(this.Height * ratio);
				// Each side is capped at 2048, and half the excess is subtracted from the anchor
				// value read from the transform. Example: width 2400 gives 176.
				if (2048 < this.Width)
				{
					float overflow = (float)((this.Width - 2048) * 0.5);
					Vector2 anchor = this.transform.anchorPoint.ValueNotAnimated;
					anchor.x = (float)((double)anchor.x - overflow);
					this.Width = 2048;
				}
				if (2048 < this.Height)
				{
					float overflow = (float)((this.Height - 2048) * 0.5);
					Vector2 anchor = this.transform.anchorPoint.ValueNotAnimated;
					anchor.y = (float)((double)anchor.y - overflow);
					this.Height = 2048;
				}
				this.pixelWidth = this.Width;
				this.pixelHeight = this.Height;
				property.width = this.Width;
				property.height = this.Height;
				textSource.setProperty(property);
				textSource.enqueueRequestRendering();
			}
			else
			{
				this.initLayerTransform(baseline_width, baseline_height, null);
			}
			this.transform.baselineWidth = baseline_width;
			this.transform.baselineHeight = baseline_height;
		}
		else
		{
			base.updateLayerTransform(baseline_width, baseline_height);
		}
	}
	/// <summary>
	/// A simple graph reports its source's value and true when empty; a timeline graph is always a
	/// movie source.
	/// </summary>
	public override bool isMovieSource
	{
		get
		{
			if (this.isSimpleGraph)
			{
				List<GraphLayer> layers = this.graphLayers;
				if (layers == null)
				{
					return false;
				}
				if (layers.Count > 0)
				{
					return this.graphLayers[0].source.isMovieSource;
				}
				return true;
			}
			return true;
		}
	}
	public bool canPlay
	{
		get
		{
			return this.playable;
		}
		set
		{
			this.playable = value;
		}
	}
	public bool isLoopPlayMode
	{
		get
		{
			return this.loopPlay;
		}
		set
		{
			this.loopPlay = value;
		}
	}
	/// <summary>
	/// Setting the mode notifies ManualTransitionUpdate subscribers.
	/// </summary>
	public bool isAutoTransitionMode
	{
		get
		{
			return this.autoTransition;
		}
		set
		{
			this.autoTransition = value;
			Action<Graph> handler = this.manualTransitionUpdateHandler;
			if (handler != null)
			{
				handler(this);
			}
		}
	}
	public event Action<Graph> ManualTransitionUpdate
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.manualTransitionUpdateHandler = (Action<Graph>)Delegate.Combine(this.manualTransitionUpdateHandler, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.manualTransitionUpdateHandler = (Action<Graph>)Delegate.Remove(this.manualTransitionUpdateHandler, value);
		}
	}
	protected void raise_ManualTransitionUpdate(Graph value0)
	{
		Action<Graph> handler = this.manualTransitionUpdateHandler;
		if (handler != null)
		{
			handler(value0);
		}
	}
	public long ManualTransitionFadeInEndTime
	{
		get
		{
			return this.fadeInEndTime;
		}
	}
	public long ManualTransitionFadeOutStartTime
	{
		get
		{
			return this.fadeOutStartTime;
		}
	}
	/// <summary>
	/// Clamps set_time into [in_time, out_time] and keeps fade-in at or before fade-out. Above
	/// out_time, both move to out_time; past the current fade-out start, that start moves forward
	/// with it. Example: in 0, out 1000, fadeOut 600, set 800 gives 800 and 800. Subscribers are
	/// then notified.
	/// </summary>
	public void setManualTransitionFadeInEndTime(long set_time, long in_time, long out_time)
	{
		long fadeIn = set_time;
		long fadeOut = this.fadeOutStartTime;
		if (set_time < in_time)
		{
			fadeIn = in_time;
		}
		else if (out_time < set_time)
		{
			fadeIn = out_time;
			fadeOut = out_time;
		}
		else if (fadeOut < set_time)
		{
			fadeOut = set_time;
		}
		this.fadeInEndTime = fadeIn;
		this.fadeOutStartTime = fadeOut;
		Action<Graph> handler = this.manualTransitionUpdateHandler;
		if (handler != null)
		{
			handler(this);
		}
	}
	/// <summary>
	/// Mirror of the fade-in setter. Below in_time both move to in_time, above out_time it stops at
	/// out_time, and an earlier value pulls fade-in back to the same time.
	/// </summary>
	public void setManualTransitionFadeOutStartTime(long set_time, long in_time, long out_time)
	{
		long fadeIn = this.fadeInEndTime;
		long fadeOut = set_time;
		if (set_time < in_time)
		{
			fadeIn = in_time;
			fadeOut = in_time;
		}
		else if (out_time < set_time)
		{
			fadeOut = out_time;
		}
		else if (set_time < fadeIn)
		{
			fadeIn = set_time;
		}
		this.fadeInEndTime = fadeIn;
		this.fadeOutStartTime = fadeOut;
		Action<Graph> handler = this.manualTransitionUpdateHandler;
		if (handler != null)
		{
			handler(this);
		}
	}
	/// <summary>
	/// Progress at InPoint is stored clamped to 0..1; the OutPoint value below is clamped the same
	/// way.
	/// </summary>
	public double ManualTransitionInPointProgress
	{
		get
		{
			return this.inPointProgress;
		}
		set
		{
			this.inPointProgress = Math.Min(1.0, Math.Max(0.0, value));
		}
	}
	public double ManualTransitionOutPointProgress
	{
		get
		{
			return this.outPointProgress;
		}
		set
		{
			this.outPointProgress = Math.Min(1.0, Math.Max(0.0, value));
		}
	}
	public TransitionParameter inTransition
	{
		get
		{
			return this.inTransitionRef.Param;
		}
	}
	public TransitionParameter outTransition
	{
		get
		{
			return this.outTransitionRef.Param;
		}
	}
	public PresetAnimationParameter presetAnimation
	{
		get
		{
			return this.presetAnimationRef.Param;
		}
	}
	/// <summary>
	/// Progress of the manual curve at now, without the gradient.
	/// </summary>
	public double GetManualTransitionProgress(long now)
	{
		ITransition.Parameter parameter = this.GetManualTransitionParameter(now);
		return parameter.progress;
	}
	public double PlaySpeed
	{
		get
		{
			return this.playSpeedValue;
		}
	}
	/// <summary>
	/// Simple graphs only. A non-default aspect keeps the source height and derives the width:
	/// source 1440x1080 at 16:9 gives 1080*16/9 = 1920. The default uses the source size, and a
	/// quarter-turn rotation swaps the two. The anchor is re-centred, and the translate value is
	/// adjusted by the anchor shift minus half the size change; these cancel when the old anchor
	/// was at the old centre.
	/// </summary>
	public void aspectSettingChanged(ParamComboBox sender)
	{
		if (this.isSimpleGraph)
		{
			this.enter();
			try
			{
				SourceElement source = this.graphLayers[0].source;
				if (source != null)
				{
					int oldWidth = this.Width;
					int oldHeight = this.Height;
					ParamComboBox aspect = this.findParam("Aspect") as ParamComboBox;
					if (aspect != null)
					{
						int index = aspect.indexOfKey(aspect.ValueNotAnimated);
						if (aspectRatioSettings.Count > index && index > 0)
						{
							this.Height = source.Height;
							this.Width = source.Height * aspectRatioSettings[index].AspectRatioX / aspectRatioSettings[index].AspectRatioY;
						}
						else
						{
							this.Height = source.Height;
							this.Width = source.Width;
						}
					}
					ParamComboBox rotation = this.findParam("Rotation") as ParamComboBox;
					if (rotation != null && IsQuarterTurn(rotationSettings[rotation.indexOfKey(rotation.ValueNotAnimated)].rotation))
					{
						int height = this.Height;
						this.Height = this.Width;
						this.Width = height;
					}
					using (Vector2 oldAnchor = new Vector2(this.transform.anchorPoint.ValueNotAnimated))
					{
						this.transform.anchorPoint.ValueNotAnimated.x = this.Width * 0.5f;
						this.transform.anchorPoint.ValueNotAnimated.y = this.Height * 0.5f;
						Vector2 translateX = this.transform.translate.ValueNotAnimated;
						double shiftX = (double)this.transform.anchorPoint.ValueNotAnimated.x - (double)oldAnchor.x;
						translateX.x = (float)(shiftX - (float)(this.Width - oldWidth) * 0.5 + translateX.x);
						Vector2 translateY = this.transform.translate.ValueNotAnimated;
						double shiftY = (double)this.transform.anchorPoint.ValueNotAnimated.y - (double)oldAnchor.y;
						translateY.y = (float)(shiftY - (float)(this.Height - oldHeight) * 0.5 + translateY.y);
						// Walks up to the root graph; each Parent must be a Graph or the cast
						// throws. The root is stopped and then restored to playing or paused, so
						// resources are rebuilt at the new size.
						Graph root = this;
						while (true)
						{
							Graph parent = (Graph)root.Parent;
							if (null == parent)
							{
								break;
							}
							root = parent;
						}
						if (root != null)
						{
							PlayState state = root.State;
							root.Stop();
							if (state == PlayState.PLAY_FORWARD)
							{
								root.Start();
							}
							else if (state == PlayState.PAUSE)
							{
								root.Pause();
							}
						}
					}
				}
			}
			finally
			{
				this.exit();
			}
		}
	}
	/// <summary>
	/// Sets FrameRate from the selected entry, then restarts the root graph in its previous play
	/// state so the new frame timing is used.
	/// </summary>
	public void frameRateSettingChanged(ParamComboBox sender)
	{
		if (this.isSimpleGraph)
		{
			this.enter();
			try
			{
				if (this.graphLayers[0].source != null)
				{
					int index = sender.indexOfKey(sender.ValueNotAnimated);
					if (frameRateSettings.Count > index && index > 0)
					{
						this.FrameRate = frameRateSettings[index].frameRate;
					}
					else
					{
						this.FrameRate = frameRateSettings[index].frameRate;
					}
					Graph root = this;
					while (true)
					{
						Graph parent = (Graph)root.Parent;
						if (null == parent)
						{
							break;
						}
						root = parent;
					}
					if (root != null)
					{
						PlayState state = root.State;
						root.Stop();
						if (state == PlayState.PLAY_FORWARD)
						{
							root.Start();
						}
						else if (state == PlayState.PAUSE)
						{
							root.Pause();
						}
					}
				}
			}
			finally
			{
				this.exit();
			}
		}
	}
	/// <summary>
	/// True only for a simple graph whose first source is text.
	/// </summary>
	public override bool isTextSource
	{
		get
		{
			if (this.isSimpleGraph && this.graphLayers.Count > 0 && this.graphLayers[0].source.isTextSource)
			{
				return true;
			}
			return false;
		}
	}
	/// <summary>
	/// Simple graph with one layer only. Clears isInitMedia and resets the file source's media
	/// info.
	/// </summary>
	public void resetMediaInfo()
	{
		Debug.DebugAssert(this.isSimpleGraph);
		Debug.DebugAssert(1 == this.graphLayers.Count);
		this.enter();
		try
		{
			this.isInitMedia = false;
			FileSourceElement fileSource = this.graphLayers[0].source as FileSourceElement;
			if (fileSource != null)
			{
				fileSource.resetMediaInfo();
			}
		}
		finally
		{
			this.exit();
		}
	}
	/// <summary>
	/// Clears media info before storing the new proxy uri on the file source.
	/// </summary>
	public void setProxyFileUri(string proxy_uri)
	{
		Debug.Assert(this.isSimpleGraph);
		if (this.isSimpleGraph)
		{
			this.enter();
			try
			{
				this.isInitMedia = false;
				FileSourceElement fileSource = this.graphLayers[0].source as FileSourceElement;
				if (fileSource != null)
				{
					fileSource.resetMediaInfo();
					fileSource.proxyFileUri = proxy_uri;
				}
			}
			finally
			{
				this.exit();
			}
		}
	}
	/// <summary>
	/// Returns the shared list itself, so a caller that changes it affects every graph.
	/// </summary>
	public static List<Graph.AspectRatioSettingItem> GetTypicalAscectRatios()
	{
		return aspectRatioSettings;
	}
	/// <summary>
	/// After in and out points move, both fade times are clamped into the new range again.
	/// </summary>
	public sealed override void setInOutPoint(long @in, long @out)
	{
		base.setInOutPoint(@in, @out);
		this.setManualTransitionFadeInEndTime(this.fadeInEndTime, this.InPoint, this.OutPoint);
		this.setManualTransitionFadeOutStartTime(this.fadeOutStartTime, this.InPoint, this.OutPoint);
	}
	/// <summary>
	/// A text source's own in and out points follow the graph's new in point.
	/// </summary>
	public sealed override void setInPoint(long @in)
	{
		base.setInPoint(@in);
		if (this.isTextSource && 0 < this.GetInputCount())
		{
			this.GetInput(0).setInOutPoint(@in, this.OutPoint);
		}
		this.setManualTransitionFadeInEndTime(this.fadeInEndTime, this.InPoint, this.OutPoint);
	}
	public sealed override void setOutPoint(long @out)
	{
		base.setOutPoint(@out);
		this.setManualTransitionFadeOutStartTime(this.fadeOutStartTime, this.InPoint, this.OutPoint);
	}
	public ParamDouble TimeRemapParameter
	{
		get
		{
			return this.timeRemapRef.Param;
		}
	}
	/// <summary>
	/// Enabling saves the current in and out points and, if the remap curve has no keys, adds 0.0
	/// at InPoint and 1.0 at OutPoint. Disabling restores StartTime 0, the source's Duration and
	/// the saved points. Either change makes the parent Graph, which must exist, seek at its
	/// viewTime so the next frame reflects it.
	/// </summary>
	public bool IsTimeRemapEnabled
	{
		get
		{
			return this.timeRemapRef.Param != null && this.timeRemapRef.Param.Animated;
		}
		set
		{
			ParamDouble remap = this.timeRemapRef.Param;
			Debug.Assert(remap != null);
			if (remap.Animated != value)
			{
				if (value)
				{
					this.inPointBeforeRemap = this.InPoint;
					this.outPointBeforeRemap = this.OutPoint;
					if (0 == remap.KeyframeList.Count)
					{
						remap.AddKeyframe(this.InPoint);
						((IParamKeyframe<double>)remap.GetKeyframe(this.InPoint)).Value = 0.0;
						remap.AddKeyframe(this.OutPoint);
						((IParamKeyframe<double>)remap.GetKeyframe(this.OutPoint)).Value = 1.0;
					}
					remap.Animated = true;
				}
				else
				{
					Debug.Assert(this.isMovieSource);
					this.StartTime = 0L;
					Debug.Assert(this.graphLayers != null && 1 == this.graphLayers.Count);
					this.Duration = this.graphLayers[0].source.Duration;
					remap.Animated = false;
					this.setInOutPoint(this.inPointBeforeRemap, this.outPointBeforeRemap);
				}
				Graph parent = this.Parent as Graph;
				Debug.Assert(parent != null);
				parent.SeekWithTime(parent.viewTime);
			}
		}
	}
	public long InPointBeforeTimeRemap
	{
		get
		{
			return this.inPointBeforeRemap;
		}
	}
	public long OutPointBeforeTimeRemap
	{
		get
		{
			return this.outPointBeforeRemap;
		}
	}
	/// <summary>
	/// Bounded only for movie sources without time remap.
	/// </summary>
	public override bool IsBounded
	{
		get
		{
			if (!this.isMovieSource)
			{
				return false;
			}
			return !this.IsTimeRemapEnabled;
		}
	}
	/// <summary>
	/// The proxy is replaced under lockObject; simple graphs only.
	/// </summary>
	public SourceElement Proxy
	{
		get
		{
			return this.proxySource;
		}
		set
		{
			Debug.Assert(this.isSimpleGraph);
			using (LockGuard guard = new LockGuard(this.lockObject))
			{
				this.proxySource = value;
			}
		}
	}
	/// <summary>
	/// A simple graph with time remap on reports no audio, matching the remapped schedules that
	/// require none.
	/// </summary>
	public override bool hasAudio
	{
		get
		{
			if (this.IsTimeRemapEnabled && this.isSimpleGraph)
			{
				return false;
			}
			return base.hasAudio;
		}
	}
	/// <summary>
	/// Returns the in and out transition lengths that GetAutoTransitionEdges computes for layer.
	/// </summary>
	public void getAutoTransitionDuration(GraphLayer layer, ref long start, ref long end)
	{
		Graph.TransitionEdge inEdge = default(Graph.TransitionEdge);
		Graph.TransitionEdge outEdge = default(Graph.TransitionEdge);
		this.GetAutoTransitionEdges(layer, ref inEdge, ref outEdge);
		start = inEdge.Duration2;
		end = outEdge.Duration2;
	}
	/// <summary>
	/// Disposing releases layers, sources and proxy; finalisation only drops the layer list. The
	/// base Dispose runs in both cases, even if the release throws.
	/// </summary>
	protected sealed override void Dispose(bool disposing)
	{
		if (disposing)
		{
			try
			{
				this.ReleaseManaged();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			try
			{
				this.ReleaseUnmanaged();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
}
