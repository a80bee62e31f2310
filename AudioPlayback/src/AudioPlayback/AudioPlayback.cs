/*
 * Declares the shared vocabulary passed between the engine's rendering, capture, encoding and
 * parameter code. It holds constant animation codes, format and state enums, event delegate
 * signatures, and interfaces for render targets, transitions, preset animations, encoders and
 * keyframed parameters. It also holds value structs such as DrawArg. Apart from the constant
 * getters nothing here carries behaviour; callers fill structs like DrawArg or
 * ITransition.Parameter and hand them through the interfaces. Boolean parameters and returns on
 * the delegates and interfaces are marked to marshal as one-byte values whenever they cross into
 * unmanaged code.
 */
using AudioPlayback;

namespace AudioPlayback {
	/// <summary>
	/// Each getter returns a string literal, so every call yields the same interned instance.
	/// Matching uses ordinary case-sensitive string equality, so MoveBottom's mixed-case value has
	/// to be matched exactly.
	/// </summary>
	public static class PresetAnimationCodes {
		public static string KenBurns { get => "ken_burns"; }
		public static string MoveLeft { get => "move_left"; }
		public static string MoveRight { get => "move_right"; }
		public static string MoveTop { get => "move_top"; }
		public static string MoveBottom { get => "move_Bottom"; }
	}

	/// <summary>
	/// A default instance has zero sample rate, bit depth and channel count, and nothing here
	/// validates the fields.
	/// </summary>
	public struct AudioSetting {
		public int samplesPerSec;
		public int bitPerSample;
		public int numChannels;
	}

	/// <summary>
	/// Values are explicit and not in declaration order: Other is 4 though it is declared before
	/// AAC (2) and AC3 (3). Casts and numeric comparisons follow the numbers, not the listing.
	/// </summary>
	public enum AudioStreamType : int {
		Unchecked = 0,
		None = 1,
		Other = 4,
		AAC = 2,
		AC3 = 3,
	}

	public enum COPYSURFACEMODE : int {
		NORMAL = 0,
		INVERSE = 1,
	}

	/// <summary>
	/// Indetermination is 0, so an unassigned field or default(CaptureDeviceMode) reads as
	/// Indetermination.
	/// </summary>
	public enum CaptureDeviceMode : int {
		Indetermination = 0,
		Play = 1,
		Stop = 2,
		Pause = 3,
		FastForward = 4,
		FastRewind = 5,
		Record = 6,
		RecordPause = 7,
		StepForward = 8,
		StepReverse = 9,
		PlayFastestForward = 10,
		PlaySlowestForward = 11,
		PlayFastestReverse = 12,
		PlaySlowestReverse = 13,
	}

	public delegate void CaptureGraphErrorHandler(CaptureGraph CaptureGraph, global::System.Exception exception);

	/// <summary>
	/// Has the same parameter list as GraphRenderedHandler, so one method can be subscribed to both
	/// delegate types.
	/// </summary>
	public delegate void CaptureGraphRenderedHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool visual_rendered, IRenderTarget output_surface, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool audio_rendered, AudioPacket output_packet);

	/// <summary>
	/// Same shape as GraphStartRenderingHandler, except that the sender is a CaptureGraph instead
	/// of a Graph.
	/// </summary>
	public delegate void CaptureGraphStartRenderingHandler(CaptureGraph captureGraph, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool has_visual, IRenderTarget back_buffer, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool has_audio);

	public delegate void CaptureGraphStopRenderingHandler(CaptureGraph captureGraph);

	public enum CaptureOutputFormat : int {
		unknown = 0,
		avi = 1,
		mts = 2,
		BGRA = 3,
	}

	public enum CapturePreviewVideoRenderFormat : int {
		unknown = 0,
		standard = 1,
		usingVMR = 2,
		COLOR_ENHANCEDVIDEORATIO = 3,
	}

	public delegate void CaptureSourceOnAnalyzed([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool isVideo, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool isAudio);

	public delegate void CaptureSourceOnRenderedAudioData();

	public delegate void CaptureSourceOnRenderedVideoData();

	public delegate void CaptureSourceOnRenderingError(global::System.Exception exception);

	public delegate void CaptureSourceOnResolutionChanged(int width, int height);

	/// <summary>
	/// Disconnected is 0, so a status that was never assigned reads as Disconnected.
	/// </summary>
	public enum CaptureSourceStatus : int {
		Disconnected = 0,
		PreviewConnecting = 1,
		Previewing = 2,
		FileExportConnecting = 3,
		FileExporting = 4,
	}

	/// <summary>
	/// unknown is 11, not 0, so default(ColorFmt) is A8R8G8B8, not unknown. Code that needs
	/// an explicit unset value must assign unknown itself.
	/// </summary>
	public enum ColorFmt : int {
		A8R8G8B8 = 0,
		X8R8G8B8 = 1,
		R8G8B8 = 2,
		YUY2 = 3,
		YV12 = 4,
		I420 = 5,
		NV12 = 6,
		A8 = 7,
		L8 = 8,
		V8U8 = 9,
		A8L8 = 10,
		unknown = 11,
		GRAY32 = 12,
		BGR32 = 13,
		UYVY = 14,
		RGBA = A8R8G8B8, ARGB32 = A8R8G8B8, ARGB64 = A8R8G8B8,
	}

	public delegate void ComboBoxChangedEventHandler(ParamComboBox sender);

	public enum DigitalInkEditingMode : int {
		None = 0,
		Ink = 1,
		GestureOnly = 2,
		InkAndGesture = 3,
		Select = 4,
		EraseByPoint = 5,
		EraseByStroke = 6,
		EraseByStrokeAndAnime = 7,
		AllErase = 8,
		PageFeed = 9,
	}

	/// <summary>
	/// How Drawing.CreateRectVertex lays out a rectangle: UV_TYPE_0 one texture-coordinate set
	/// running 0-1 over it; Z_NEAR_FLAG puts it on the near plane of the default view.
	/// </summary>
	[global::System.Flags]
	public enum Draw3DResourceReplaceVertexMode : int {
		UV_TYPE_0 = 0,
		Z_NEAR_FLAG = 1,
	}

	/// <summary>
	/// Bundles what one draw takes: target, eight fixed texture slots plus a texture list,
	/// vertices, three matrices, filtering, blend ops, shaders with constant lists, and an effect.
	/// Being a struct, copying or passing it duplicates the fields, but Textures and the two
	/// constant lists stay shared references, so edits made through a copy reach the same lists. A
	/// default instance has notClearRenderTarget false and both blend ops set to None.
	/// </summary>
	public struct DrawArg {
		public IRenderTarget RenderingTarget;
		public bool notClearRenderTarget;
		public Texture Texture0;
		public Texture Texture1;
		public Texture Texture2;
		public Texture Texture3;
		public Texture Texture4;
		public Texture Texture5;
		public Texture Texture6;
		public Texture Texture7;
		public global::System.Collections.Generic.List<Texture> Textures;
		public Vertex Vertex;
		public Matrix44 ProjectionMatrix;
		public Matrix44 ViewMatrix;
		public Matrix44 LocalWorldMatrix;
		public TextureFiltering TextureFilter;
		public DestColorOp destColorOp;
		public DestAlphaOp destAlphaOp;
		public PixelShaderBase PixelShader;
		public global::System.Collections.Generic.List<Vector4> PixelShaderConstant;
		public VertexShader VertexShader;
		public global::System.Collections.Generic.List<Vector4> VertexShaderConstant;
		public DrawingEffect Effect;

		public enum DestAlphaOp : int {
			None = 0,
			Max = 1,
		}

		public enum DestColorOp : int {
			None = 0,
			Alpha = 1,
			Add = 2,
			Sub = 3,
			Mul = 4,
			SmoothAdd = 5,
			PreMulAlpha = 6,
			Copy = None, Clear = None,
		}

	}

	public enum EffectElementCategoryKey : int {
		Pen = 0,
		Tuning = 1,
		Effect = 2,
		Camera = Pen, PenChange = Pen, Color = Tuning, __RGB = Tuning, Filter = Effect, Background = Effect,
	}

	public delegate void GraphErrorHandler(Graph graph, global::System.Exception exception);

	public enum GraphLayerMode : int {
		ALPHA = 0,
		ADD = 1,
		SUB = 2,
		MUL = 3,
	}

	public delegate void GraphNotSupportedFileHandler(Graph graph);

	public delegate void GraphReachedPlayEndTimeHandler(Graph graph);

	public delegate void GraphRenderedHandler([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool visual_rendered, IRenderTarget output_surface, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool audio_rendered, AudioPacket output_packet);

	public delegate void GraphStartRenderingHandler(Graph graph, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool has_visual, IRenderTarget back_buffer, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool has_audio);

	public delegate void GraphStopRenderingHandler(Graph graph);

	/// <summary>
	/// deepCopy returns object, so callers cast the result back to the concrete type.
	/// </summary>
	public interface IDeepCopyable {
		object deepCopy();
	}

	/// <summary>
	/// begin receives the output path with the source width, height, frame rate, channel count and
	/// frequency. writeVideo and writeAudio carry long timestamps, and only writeAudio returns a
	/// value.
	/// </summary>
	public interface IEncoder {
		ColorFmt getInputVideoColorFormat();
		void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq);
		void writeVideo(SystemMemorySurface surface, long sample_time);
		int writeAudio(AudioPacket packet, int write_data_count, long time_stamp);
		void end();
	}

	public interface IForceFieldCommand {
		void Proc(C_ForceField tgt_, DrawSchedule schedule_);
	}

	/// <summary>
	/// UseIntegratedCodec is a nullable bool, giving a third, null state besides true and false.
	/// </summary>
	public interface IForceIntegratedCodecState {
		global::System.Nullable<bool> UseIntegratedCodec { get; set; }
	}

	/// <summary>
	/// The new deepCopy hides IDeepCopyable.deepCopy; since both have the same signature, one
	/// public deepCopy method on an implementing class satisfies both members. GetDeepCopy is a
	/// separate member and must be implemented as well.
	/// </summary>
	public interface IParam : IDeepCopyable {
		string Name { get; set; }
		string CharCode { get; set; }
		bool Enable { [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] get; [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] set; }
		bool Visible { [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] get; [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] set; }
		string GroupName { get; set; }
		bool IsExpanded { [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] get; [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] set; }
		object GetDeepCopy();
		new object deepCopy();
		void WriteToProject(ProjectWriter writer);
		void ReadFromXml(global::System.Xml.XmlReader reader);
		void setValue(IParam source);
	}

	public interface IParamInterpolateKeyframe {
		long Time { get; set; }
		InterpolationTypes InterpolationType { get; set; }
	}

	/// <summary>
	/// The type parameter is named Type, so inside this interface Type means the keyframe value
	/// type, not System.Type. InterpolationType is redeclared with new, hiding the base property,
	/// and one public property satisfies both. This deepCopy is declared here directly, not
	/// inherited from IDeepCopyable.
	/// </summary>
	public interface IParamKeyframe<Type> : IParamInterpolateKeyframe {
		Type Value { get; set; }
		KeyframeRoleID RoleID { get; set; }
		new InterpolationTypes InterpolationType { get; set; } 
		Type InterpolateValue(Type target, double ratio);
		void save(ProjectWriter writer);
		void load(global::System.Xml.XmlReader reader);
		object deepCopy();
	}

	/// <summary>
	/// RemoveKeyframe and ShiftKeyframe each have a single-time and a list overload, and
	/// CanShiftKeyframe takes the same arguments as the list ShiftKeyframe. Their bool results,
	/// like the three flags, marshal as one byte.
	/// </summary>
	public interface IParamWithKeyframe : IParam {
		bool Animated { [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] get; [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] set; }
		bool EditableKeyframes { [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] get; [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] set; }
		bool AnimationIsEnable { [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] get; [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] set; }
		void BeginRecord(long time);
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
		bool AddKeyframe(long time);
		void FinishRecord(long time);
		void ClearKeyframe();
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
		bool RemoveKeyframe(global::System.Collections.Generic.List<long> times);
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
		bool RemoveKeyframe(long time);
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
		bool ShiftKeyframe(global::System.Collections.Generic.List<long> originals, long shift);
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
		bool ShiftKeyframe(long original, long shift);
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
		bool CanShiftKeyframe(global::System.Collections.Generic.List<long> originals, long shift);
		global::System.Collections.Generic.List<long> GetParamKeyframeTime();
		global::System.Collections.Generic.List<long> GetTempKeyframeTime();
		global::System.Collections.Generic.List<global::System.Collections.Generic.List<long>> GetParamKeyframeTimeGroup();
		global::System.Collections.Generic.List<global::System.Collections.Generic.List<long>> GetTempKeyframeTimeGroup();
		global::System.Object GetKeyframe(long time);
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
		bool HasSameValue(IParamWithKeyframe target);
		void SetValue(object val);
		void Freeze(long time);
	}

	/// <summary>
	/// KenBurnsAnimation reads both fields of Parameter and recovers the total duration as sec /
	/// progress, while MoveAnimation reads only sec. Progress and elapsed seconds therefore have to
	/// agree: 2 s at progress 0.5 implies a 4 s run.
	/// </summary>
	public interface IPresetAnimation {
		public struct Parameter {
			public float sec;
			public float progress;
		}
		Matrix44 transform(IPresetAnimation.Parameter param, PresetAnimationConfiguration config);
	}

	public interface IReferenceCount {
		void addReference(int i);
		void addReference();
		void releaseReference();
	}

	/// <summary>
	/// D3D9_GetSurface returns a raw native pointer and needs an unsafe context;
	/// D3D9_GetSurfaceIntPtr exposes the same surface as an IntPtr for code without pointers.
	/// </summary>
	public interface IRenderTarget {
		int Width { get; }
		int Height { get; }
		int actualWidth { get; }
		int actualHeight { get; }
		unsafe global::NativeHandle* D3D9_GetSurface();
		global::System.IntPtr D3D9_GetSurfaceIntPtr();
		SystemMemorySurface GetResultSysSurface(SystemMemorySurface cached_surface, ColorFmt format);
	}

	public interface ITransition {
		void apply(CycleTarget target, CycleTarget input, ITransition.Parameter param);
		/// <summary>
		/// Values are distinct powers of two, so they combine in Parameter.flags with bitwise OR.
		/// For example, PreviewMode | LinearTextureFiltering is 6, and (flags &amp; 4) != 0 tests
		/// the filtering bit.
		/// </summary>
		public enum Flag : int {
			AutoTransitionLowerPriority = 1,
			PreviewMode = 2,
			LinearTextureFiltering = 4,
		}
		/// <summary>
		/// flags is a plain int rather than Flag, so a combined value needs a cast to be read as
		/// Flag.
		/// </summary>
		public struct Parameter {
			public float progress;
			public float progressGradient;
			public Matrix44 transform;
			public int flags;
		}
	}

	public interface IVertexShader {
		unsafe global::NativeVertexShader* D3D9_GetVertexShader();
	}

	/// <summary>
	/// Extends I_ParticleCommand with a read-only Name, so implementers still provide Proc.
	/// </summary>
	public interface I_HasSpriteSeqCom : I_ParticleCommand {
		string Name { get; }
	}

	public interface I_ParticleCommand {
		void Proc(C_Particle tgt_, DrawSchedule schedule_);
	}

	public enum InterpolationTypes : int {
		Linear = 0,
		EaseInW = 1,
		EaseInS = 2,
		EaseOutW = 3,
		EaseOutS = 4,
		EaseInEaseOutW = 5,
		EaseInEaseOutS = 6,
		General = 7,
	}

	/// <summary>
	/// KenBurnsAnimation.ApplyInterpolation treats Linear and any value outside this list the same
	/// way, returning progress unchanged.
	/// </summary>
	public enum KenBurnsInterpolation : int {
		Linear = 0,
		FastSlow = 1,
		SlowFast = 2,
		EaseOut = 3,
		EaseIn = 4,
	}

	public enum KeyframeRoleID : int {
		None = 0,
		GroupStart = 1,
	}

	public enum PlayState : int {
		STOP = 0,
		PLAY_FORWARD = 1,
		PAUSE = 2,
		PLAY = PLAY_FORWARD, Play = PLAY_FORWARD, RELEASE = PLAY_FORWARD,
	}

	public enum PrimType : int {
		LINELIST = 0,
		LINESTRIP = 1,
		POINTLIST = 2,
		TRIANGLEFAN = 3,
		TRIANGLELIST = 4,
		TRIANGLESTRIP = 5,
	}

	/// <summary>
	/// noSelect is 0 here and in QTFILEOUT_FORMAT and QTFILEOUT_PRESETTYPE, so default values mean
	/// nothing chosen.
	/// </summary>
	public enum QTFILEOUT_DEVICETYPE : int {
		noSelect = 0,
		nonDevice = 1,
		mobile3G = 2,
		iPod = 3,
		AppleTV = 4,
		iPhone = 5,
		mpeg4 = 6,
		psp = 7,
		ps3 = 8,
		picture = 9,
		others = 10,
	}

	public enum QTFILEOUT_FORMAT : int {
		noSelect = 0,
		mov = 1,
		dv = 2,
		m3gp = 3,
		m3g2 = 4,
		m4v = 5,
		mp4 = 6,
		flc = 7,
		pct = 8,
		avi = 9,
	}

	public enum QTFILEOUT_PRESETTYPE : int {
		noSelect = 0,
		HighQuality = 1,
		Standard = 2,
		Compact = 3,
	}

	/// <summary>
	/// COUNT is not a format; it equals the number of entries before it, so valid values run from 0
	/// to COUNT - 1.
	/// </summary>
	public enum QT_AUDIO_FORMAT : int {
		STEREO_128 = 0,
		STEREO_96 = 1,
		STEREO_80 = 2,
		STEREO_64 = 3,
		COUNT = 4,
	}

	/// <summary>
	/// None is 0, so a default value reads as None.
	/// </summary>
	public enum ResourceState : int {
		None = 0,
		Creating = 1,
		Created = 2,
		Nothing = None, Released = None, EMPTY = None, Empty = None, NEW = None, NotResource = None,
		PREPARING = Creating, CREATING_INSTANCE = Creating, CreatingInstanceResource = Creating,
		Active = Created, READY = Created, Loaded = Created, OPEN = Created, Resourced = Created,
	}

	public enum SeekMode : int {
		FLUSH = 0,
		NOT_FLUSH_PREFETCH = 1,
	}

	public enum StrokeBlinkShakeMode : int {
		None = 0,
		Linear = 1,
		LinearHighSpeed = 2,
		LinearEach = 3,
		LinearHighSpeedEach = 4,
	}

	public enum StrokeColorShakeMode : int {
		None = 0,
		LinearSpectrum = 1,
		LinearHighSpeedSpectrum = 2,
		RandomRGB = 3,
		LinearSpectrumEach = 4,
		LinearHighSpeedSpectrumEach = 5,
		RandomRGBEach = 6,
	}

	public enum StrokeMotionShakeMode : int {
		None = 0,
		Wriggle = 1,
		Elastic = 2,
		HeartBeat = 3,
		ElasticEach = 4,
		HeartBeatEach = 5,
	}

	public enum StrokeMovementShakeMode : int {
		None = 0,
		Quake = 1,
		SlideRtoL = 2,
		SlideLtoR = 3,
		SlideBtoT = 4,
		SlideTtoB = 5,
	}

	public enum StrokeStyleMode : int {
		Normal = 0,
		TwoStrokes = 1,
		ThreeStrokes1stBackIsMono = 2,
		ThreeStrokes2ndBackIsMono = 3,
	}

	public enum TemplateViewModeList : int {
		Default = 0,
		FlipHorizontal = 1,
		FlipVertical = 2,
	}

	/// <summary>
	/// Subclasses must override D3D9_GetTexture to return the native texture pointer; the class
	/// adds nothing else to Surface.
	/// </summary>
	public abstract class Texture : Surface {
		public abstract unsafe global::NativeTexture* D3D9_GetTexture();
	}

	public enum TextureFiltering : int {
		Point = 0,
		Linear = 1,
		POINT = Point, Off = Point, Bilinear = Linear,
	}

	public enum TimeRemapState : int {
		NoTimeRemap = 0,
		TimeRemap = 1,
	}

	/// <summary>
	/// A rectangle vertex with a diffuse colour (white) and one or two texture-coordinate sets.
	/// </summary>
	public enum VertexType : int {
		RgbaPlusUv = 0,
		RgbaPlusTwoUv = 1,
	}

	/// <summary>
	/// Like AudioStreamType, values are explicit and out of order: Other is 5 though it is declared
	/// before H264, MPEG2V and MPEG4V.
	/// </summary>
	public enum VideoStreamType : int {
		Unchecked = 0,
		None = 1,
		Other = 5,
		H264 = 2,
		MPEG2V = 3,
		MPEG4V = 4,
	}

	/// <summary>
	/// COUNT equals the eight formats before it, so valid values are 0 to 7.
	/// </summary>
	public enum WM_AUDIO_FORMAT : int {
		STEREO_32 = 0,
		STEREO_48 = 1,
		STEREO_64 = 2,
		STEREO_96 = 3,
		STEREO_128 = 4,
		STEREO_160 = 5,
		STEREO_192 = 6,
		STEREO_256 = 7,
		COUNT = 8,
	}

}
