using System;
using System.Collections.Generic;
using System.Threading;

namespace AudioPlayback
{
public sealed partial class Graph
{
	// A choice of a source-setting combo box: charCode is the item's key (its sort prefix orders the
	// list), dispName its text.
	public interface SettingItemBase
	{
		string dispName { get; set; }
		string charCode { get; set; }
	}
	private partial class DeinterlaceSettingItem
	{
		public DeinterlaceSettingItem(string name, string char_code, Graph.DeinterlaceMode mode)
		{
			dispName = name;
			charCode = char_code;
			deinterlaceMode = mode;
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
	}
	private partial class FrameRateSettingItem
	{
		public FrameRateSettingItem(string name, string char_code, double frame_rate)
		{
			dispName = name;
			charCode = char_code;
			frameRate = frame_rate;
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
	}
	private partial class RotationSettingItem
	{
		public RotationSettingItem(string name, string char_code, Graph.RotationSettingItem.RotationAngle angle)
		{
			dispName = name;
			charCode = char_code;
			rotation = angle;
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
	}
	private static SortedList<string, string> ToComboBoxItems<T>(List<T> items) where T : Graph.SettingItemBase
	{
		SortedList<string, string> result = new SortedList<string, string>();
		foreach (T item in items)
		{
			result.Add(item.charCode, item.dispName);
		}
		return result;
	}
	// MPEG-4 Part 2 video in the simple graph's file: strict mode then reads the proxy instead.
	private bool containsMp4v
	{
		get
		{
			if (this.graphLayers == null || this.graphLayers.Count == 0)
			{
				return false;
			}
			FileSourceElement fileSource = this.graphLayers[0].source as FileSourceElement;
			if (fileSource == null)
			{
				return false;
			}
			ValueType info = fileSource.getMediaInfo();
			return info is MediaInfo && ((MediaInfo)info).videoStreamType == VideoStreamType.MPEG4V;
		}
	}
	// A simple graph whose clip is drawn at another size or turned draws the clip here first, at
	// the clip's own size.
	private CycleTarget sourceTarget;
	// The simple graph's clip reads its media information (outside the lock, so that
	// cancelInitMediaInfo can keep it from being taken), then the graph takes on its frame time,
	// duration and kinds of content, and its size from the aspect and rotation settings (a still's
	// EXIF orientation among them). The clip plays whole and the graph's in and out points trim
	// it; a clip with no bounds of its own (a still, a text) lasts UnBoundedDefaultDuration.
	public void initMediaInfo(bool force_init)
	{
		Debug.Assert(this.isSimpleGraph);
		if (this.isInitMedia && !force_init)
		{
			return;
		}
		SourceElement source = this.GetInput(0);
		this.isMediaInfoLoading = true;
		this.isInitMediaCanceled = false;
		try
		{
			FileSourceElement fileSource = source as FileSourceElement;
			TextSourceElement textSource = source as TextSourceElement;
			if (fileSource != null)
			{
				fileSource.initMediaInfo(force_init);
			}
			else if (textSource != null)
			{
				textSource.initMediaInfo();
			}
		}
		finally
		{
			this.isMediaInfoLoading = false;
		}
		this.enter();
		try
		{
			if (this.isInitMediaCanceled)
			{
				return;
			}
			long end = source.IsBounded ? source.EndTime : source.StartTime + UnBoundedDefaultDuration - source.OneFrameTime;
			source.setInOutPoint(source.StartTime, end);
			this.hasVisual = source.hasVisual;
			this.hasAudio = source.hasAudio;
			this.OneFrameTime = source.OneFrameTime;
			this.StartTime = source.StartTime;
			this.Duration = source.Duration;
			this.setInOutPoint(this.StartTime, this.EndTime);
			this.Width = source.Width;
			this.Height = source.Height;
			this.aspectSettingChanged(null);
			this.pixelWidth = this.Width;
			this.pixelHeight = this.Height;
			this.isInitMedia = true;
		}
		finally
		{
			this.exit();
		}
	}
	// The graph's drawing resources. A simple graph whose clip is drawn at another size (its
	// aspect setting) or turned (its rotation setting) gets sourceTarget and the clip-sized
	// vertex it is turned with; a timeline the output-sized vertex its layers are laid over with.
	// The root graph (the one the render loop runs) also gets its output: the cycle target it is
	// drawn into, the render target it is shown or exported from (the result size in strict
	// mode; a texture then, so it can be converted to YUV), the vertex that copies one into the
	// other, and the logo's; then the host is told that rendering starts, and the sound output.
	public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
	{
		this.InstanceResourceState = ResourceState.Creating;
		if (this.isSimpleGraph && this.hasVisual && this.graphLayers.Count > 0)
		{
			SourceElement source = this.graphLayers[0].source;
			this.rotationAngle = this.GetRotationSetting();
			if (source.Width != this.Width || source.Height != this.Height || this.rotationAngle != Graph.RotationSettingItem.RotationAngle.Deg0)
			{
				this.sourceTarget = new CycleTarget(source.Width, source.Height);
				this.rotatedVertex = Drawing.CreateRectVertex(1, source.Width, source.Height, false);
			}
		}
		if (!this.isSimpleGraph)
		{
			this.blendVertex = Drawing.CreateRectVertex(1, this.Width, this.Height, false);
		}
		bool isRoot = schd != null && schd.isRootElement;
		if (isRoot && this.hasVisual)
		{
			this.outputWidth = this.isStrictMode ? this.resultWidth : this.Width;
			this.outputHeight = this.isStrictMode ? this.resultHeight : this.Height;
			this.cycleTarget = new CycleTarget(this.Width, this.Height);
			if (this.isStrictMode)
			{
				this.renderTarget = new TargetTexture(this.outputWidth, this.outputHeight, this.outputWidth, this.outputHeight);
			}
			else
			{
				this.renderTarget = new TargetSurface(this.outputWidth, this.outputHeight, ColorFmt.A8R8G8B8);
			}
			this.outputVertex = Drawing.CreateRectVertex(1, this.Width, this.Height, true);
			if (this.showLogo)
			{
				Texture logo = this.Height > 338 ? (Texture)Engine.resource.logoTexture : Engine.resource.logoSmallTexture;
				this.logoVertex = Drawing.CreateRectVertex(1, logo.Width, logo.Height, false);
			}
		}
		this.InstanceResourceState = ResourceState.Created;
		if (isRoot)
		{
			this.raise_onStartRendering(this, this.hasVisual, this.renderTarget, this.hasAudio);
			Engine.soundStart(this);
		}
	}
	private Graph.RotationSettingItem.RotationAngle GetRotationSetting()
	{
		ParamComboBox rotation = this.findParam("Rotation") as ParamComboBox;
		if (rotation == null)
		{
			return Graph.RotationSettingItem.RotationAngle.Deg0;
		}
		int index = rotation.indexOfKey(rotation.ValueNotAnimated);
		if (index < 0 || index >= rotationSettings.Count)
		{
			return Graph.RotationSettingItem.RotationAngle.Deg0;
		}
		return rotationSettings[index].rotation;
	}
	// The loop Start and StartStrictMode start, until Stop: each round renders one frame under
	// the graph's lock (RenderFrame) and sleeps a millisecond when there was none to render. The
	// loop of a strict-mode pass ends when the pass is done; an error ends it and is reported
	// through onRenderingError.
	private static void RenderThreadProc(object state)
	{
		Graph.RenderThreadState threadState = (Graph.RenderThreadState)state;
		Graph graph = threadState.OwnerGraph;
		long lastTime = -1L;
		try
		{
			bool strict;
			graph.enter();
			try
			{
				strict = graph.isStrictMode;
				graph.isFirstFrame = true;
				graph.isRenderPending = false;
			}
			finally
			{
				graph.exit();
			}
			while (!threadState.IsStopRequested)
			{
				bool rendered = false;
				graph.enter();
				try
				{
					if (threadState.IsStopRequested || (strict && !graph.isStrictMode))
					{
						break;
					}
					rendered = graph.RenderFrame(ref lastTime);
				}
				finally
				{
					graph.exit();
				}
				if (!rendered)
				{
					Thread.Sleep(1);
				}
			}
		}
		catch (Exception e)
		{
			graph.OnRenderingError(graph, e);
		}
	}
	// One frame: the device is made usable again if it was lost; the next frame is prepared
	// unless the last one still waits for its resources; the resources are made or released for
	// its time; once they are ready the elements are told the frame (PreDrawFrame, once a frame,
	// picture or not); and once every element is ready it is drawn, its sound rendered, and both
	// handed on (onRendered, then the sound output). What is not ready is waited for: in strict mode
	// as long as it takes, in preview for renderRetryLimit rounds, after which the frame is
	// dropped. In preview a frame already shown (same time, nothing seeked) is not drawn again.
	// True when a frame was rendered.
	private bool RenderFrame(ref long last_time)
	{
		if (!Engine.verifyDevice())
		{
			return false;
		}
		if (!this.isRenderPending)
		{
			if (!this.PrepareFrame(this.isFirstFrame))
			{
				return false;
			}
			this.isFirstFrame = false;
			if (!this.isStrictMode && !this.drawSchedule.isSeeked && this.drawSchedule.renderTime == last_time)
			{
				return false;
			}
			this.isRenderPending = true;
			this.isPreDrawn = false;
			this.renderRetryCount = 0;
		}
		this.ControlResources();
		if (!this.isPreDrawn && this.IsFrameResourceReady())
		{
			this.PreDrawFrame();
			this.isPreDrawn = true;
		}
		if (!this.isPreDrawn || !this.IsReadyToDrawFrame())
		{
			if (this.isStrictMode || ++this.renderRetryCount < renderRetryLimit)
			{
				return false;
			}
			this.isRenderPending = false;
			this.isRenderDelayed = true;
			return false;
		}
		this.isRenderPending = false;
		this.isRenderDelayed = false;
		last_time = this.drawSchedule.renderTime;
		bool visual = this.hasVisual && this.renderTarget != null;
		if (visual)
		{
			this.DrawFrame();
		}
		AudioPacket packet = this.RenderAudioFrame();
		this.raise_internalOnRendered(visual, this.renderTarget, packet != null, packet);
		Engine.soundOut(this, packet);
		return true;
	}
	// The clip (drawn at its own size, then stretched to the graph's aspect and turned by its
	// rotation setting when they differ), its level correction (brightness, contrast), then the
	// graph's effects; the result is in target's reference texture.
	private void DrawSimpleGraph(CycleTarget target, DrawSchedule info)
	{
		GraphLayer layer = this.GetSourceLayer(info.isStrictMode);
		DrawSchedule sourceSchedule = layer.graphToLayer(this.ToSourceSchedule(info));
		if (layer.source.isPlayTime(sourceSchedule))
		{
			if (this.sourceTarget == null)
			{
				layer.source.Draw(target, sourceSchedule);
			}
			else
			{
				layer.source.Draw(this.sourceTarget, sourceSchedule);
				using (Matrix44 matrix = this.GetSourceMatrix(layer.source))
				{
					this.DrawTexture(matrix, this.sourceTarget.GetRefTexture(), this.rotatedVertex, TextureFiltering.Linear, target.GetTargetTexture());
				}
				target.Cycle();
			}
		}
		if (this.brightnessRef.Param != null && this.ApplyLevelCorrection(target.GetRefTexture(), target.GetTargetTexture(), info))
		{
			target.Cycle();
		}
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			if (effect.Draw(target.GetRefTexture(), target.GetTargetTexture(), info))
			{
				target.Cycle();
			}
		}
	}
	// Turns the clip about its centre by the rotation setting (clockwise) and stretches it to the
	// graph's size, centred on the graph.
	private Matrix44 GetSourceMatrix(SourceElement source)
	{
		bool quarterTurn = IsQuarterTurn(this.rotationAngle);
		float scaleX = (float)(quarterTurn ? this.Height : this.Width) / source.Width;
		float scaleY = (float)(quarterTurn ? this.Width : this.Height) / source.Height;
		Matrix44 matrix = new Matrix44();
		using (Vector2 center = new Vector2(source.Width * 0.5f, source.Height * 0.5f))
		using (Vector2 scale = new Vector2(scaleX, scaleY))
		using (Vector2 shift = new Vector2((this.Width - source.Width) * 0.5f, (this.Height - source.Height) * 0.5f))
		{
			matrix.SetTransform2D(center, scale, (float)((int)this.rotationAngle * Math.PI / 2.0), shift);
		}
		return matrix;
	}
	// The layers playing at info's time, drawn from the bottom (the highest priority value) to
	// the top: each clip into its layer's target, then through its in or out transition (or as it
	// is, when it has none) into target's scratch texture, placed by its transform and preset
	// animation, and laid over what is drawn so far with its opacity. Then the graph's level
	// correction and effects; the result is in target's reference texture.
	private void DrawTimelineGraph(CycleTarget target, DrawSchedule info)
	{
		DrawSchedule schedule = (DrawSchedule)info.deepCopy();
		schedule.isParentPlayTime = this.isPlayTime(info) & schedule.isParentPlayTime;
		List<Graph.LayerPriorityComparer> layers = new List<Graph.LayerPriorityComparer>();
		foreach (GraphLayer layer in this.graphLayers)
		{
			if (layer.source.hasVisual && layer.Target != null && layer.source.isPlayTime(layer.graphToLayer(schedule)))
			{
				Graph.LayerPriorityComparer entry = new Graph.LayerPriorityComparer();
				entry.layer = layer;
				entry.sortMode = Graph.LayerSortOrder.Reverse;
				entry.cycleTarget = layer.Target;
				layers.Add(entry);
			}
		}
		layers.Sort();
		layers.Reverse();
		Drawing.clearRenderTarget(target.GetRefTexture());
		foreach (Graph.LayerPriorityComparer entry in layers)
		{
			entry.layer.source.Draw(entry.cycleTarget, entry.layer.graphToLayer(schedule));
			this.DrawLayer(target, entry.layer, entry.cycleTarget, info);
		}
		if (this.brightnessRef.Param != null && this.ApplyLevelCorrection(target.GetRefTexture(), target.GetTargetTexture(), info))
		{
			target.Cycle();
		}
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			if (effect.Draw(target.GetRefTexture(), target.GetTargetTexture(), info))
			{
				target.Cycle();
			}
		}
	}
	// One layer's picture (in input's reference texture) into the graph: through the clip's in
	// transition while the progress rises, its out transition while it falls, into target's
	// scratch texture, then over target's reference texture with the clip's opacity.
	private void DrawLayer(CycleTarget target, GraphLayer layer, CycleTarget input, DrawSchedule info)
	{
		Graph clip = layer.source as Graph;
		ITransition.Parameter param = default(ITransition.Parameter);
		param.progress = 1f;
		if (clip != null)
		{
			param = this.GetLayerTransitionParameter(info.renderTime, layer);
		}
		param.flags |= (int)ITransition.Flag.LinearTextureFiltering;
		if (!info.isStrictMode)
		{
			param.flags |= (int)ITransition.Flag.PreviewMode;
		}
		param.transform = this.GetLayerMatrix(layer, info.renderTime);
		try
		{
			TransitionParameter transition = null;
			if (clip != null)
			{
				transition = param.progressGradient < 0f ? clip.outTransition : clip.inTransition;
			}
			ITransition effect = (transition != null && transition.Value != null) ? transition.Value.Transition : null;
			if (effect != null)
			{
				effect.apply(target, input, param);
			}
			else
			{
				this.DrawTexture(param.transform, input.GetRefTexture(), layer.getVertex(false), TextureFiltering.Linear, target.GetTargetTexture());
			}
			float opacity = 1f;
			if (clip != null && clip.opacityRef.Param != null)
			{
				opacity = (float)clip.opacityRef.Param.GetValue(layer.graphToLayer(info.renderTime));
			}
			this.DrawWithOpacity(target.GetRefTexture(), target.GetTargetTexture(), this.blendVertex, opacity);
		}
		finally
		{
			param.transform.Dispose();
		}
	}
	// Where a layer's clip lands in the graph at time: its transform at the clip's time (scaled,
	// flipped and turned (degrees, clockwise) about its anchor point, the anchor put at
	// translate), after its preset animation, which moves and zooms the picture in the clip's
	// unit square from the seconds since the clip started and its progress through the clip.
	private unsafe Matrix44 GetLayerMatrix(GraphLayer layer, long time)
	{
		SourceElement source = layer.source;
		long sourceTime = layer.graphToLayer(time);
		TransformParam transform = source.transform;
		Vector2 anchor = transform.anchorPoint.GetValue(sourceTime);
		Vector2 translate = transform.translate.GetValue(sourceTime);
		float scale = (float)transform.scale.GetValue(sourceTime);
		Matrix44 matrix = new Matrix44();
		using (Vector2 scaling = new Vector2(transform.horizontalFlip.GetValue(sourceTime) ? -scale : scale, transform.verticalFlip.GetValue(sourceTime) ? -scale : scale))
		using (Vector2 shift = new Vector2(translate.x - anchor.x, translate.y - anchor.y))
		{
			matrix.SetTransform2D(anchor, scaling, (float)(transform.rotate.GetValue(sourceTime) * Math.PI / 180.0), shift);
		}
		Graph clip = source as Graph;
		PresetAnimationParameter preset = clip != null ? clip.presetAnimation : null;
		IPresetAnimation animation = (preset != null && preset.Animation != null) ? preset.Animation.Animation : null;
		if (animation != null && source.Width > 0 && source.Height > 0)
		{
			long elapsed = time - layer.StartPoint;
			IPresetAnimation.Parameter parameter = default(IPresetAnimation.Parameter);
			parameter.sec = (float)(elapsed / 1e9);
			parameter.progress = source.ActualDuration > 0L ? (float)((double)elapsed / source.ActualDuration) : 1f;
			using (Matrix44 unit = animation.transform(parameter, preset.Configuration))
			using (Matrix44 toUnit = ScaleMatrix(1f / source.Width, 1f / source.Height))
			using (Matrix44 fromUnit = ScaleMatrix(source.Width, source.Height))
			{
				Module1.MatrixMultiply(toUnit.D3D9_Matrix, toUnit.D3D9_Matrix, unit.D3D9_Matrix);
				Module1.MatrixMultiply(toUnit.D3D9_Matrix, toUnit.D3D9_Matrix, fromUnit.D3D9_Matrix);
				Module1.MatrixMultiply(matrix.D3D9_Matrix, toUnit.D3D9_Matrix, matrix.D3D9_Matrix);
			}
		}
		return matrix;
	}
	private static Matrix44 ScaleMatrix(float x, float y)
	{
		Matrix44 matrix = new Matrix44();
		using (Vector2 scale = new Vector2(x, y))
		{
			matrix.SetTransform2D(null, scale, 0f, null);
		}
		return matrix;
	}
	private AudioPacket RenderSimpleGraphAudio(DrawSchedule info)
	{
		GraphLayer layer = this.GetSourceLayer(info.isStrictMode);
		DrawSchedule sourceSchedule = layer.graphToLayer(this.ToSourceSchedule(info));
		if (!layer.source.hasAudio || !layer.source.isPlayTime(sourceSchedule))
		{
			return null;
		}
		AudioPacket packet = layer.source.renderAudio(sourceSchedule);
		return packet == null ? null : this.ProcessAudio(packet, info);
	}
	// Each playing layer's sound goes into its ring; what every one of them holds is mixed.
	private AudioPacket RenderTimelineAudio(DrawSchedule info)
	{
		List<GraphLayer> playing = new List<GraphLayer>();
		bool reset = false;
		int minDataCount = int.MaxValue;
		foreach (GraphLayer layer in this.graphLayers)
		{
			DrawSchedule copy = (DrawSchedule)info.deepCopy();
			copy.isParentPlayTime = this.isPlayTime(info) & copy.isParentPlayTime;
			this.SetTimeToInPoint(copy, layer);
			DrawSchedule layerSchedule = layer.graphToLayer(copy);
			if (!layer.source.hasAudio || !layer.source.isPlayTime(layerSchedule))
			{
				if (layer.layersAudioBuffer != null)
				{
					layer.layersAudioBuffer.Dispose();
					layer.layersAudioBuffer = null;
				}
				continue;
			}
			AudioPacket packet = layer.source.renderAudio(layerSchedule);
			if (packet != null)
			{
				if (packet.needReset && layer.layersAudioBuffer != null)
				{
					layer.layersAudioBuffer.resetBuffer();
				}
				reset |= packet.needReset;
				if (packet.sampleCount > 0)
				{
					if (layer.layersAudioBuffer == null)
					{
						layer.layersAudioBuffer = new LayersAudioBuffer(packet.samplesPerSec, packet.numChannels, 1);
					}
					unsafe
					{
						layer.layersAudioBuffer.writeBuffer(packet.samples, packet.dataCount);
					}
				}
				packet.Dispose();
			}
			playing.Add(layer);
			minDataCount = Math.Min(minDataCount, layer.layersAudioBuffer == null ? 0 : layer.layersAudioBuffer.audioPacket.dataCount);
		}
		AudioPacket mixed = null;
		if (playing.Count > 0 && minDataCount > 0)
		{
			AudioPacket[] entries = new AudioPacket[playing.Count];
			for (int i = 0; i < entries.Length; i++)
			{
				entries[i] = playing[i].layersAudioBuffer.getAudioPacket(minDataCount);
			}
			mixed = AudioPacket.mixLayerAudio(entries, entries.Length, minDataCount);
			for (int i = 1; i < entries.Length; i++)
			{
				entries[i].Dispose();
			}
			mixed = this.ProcessAudio(mixed, info);
		}
		else if (reset)
		{
			mixed = new AudioPacket();
		}
		if (mixed != null)
		{
			mixed.needReset = reset;
		}
		return mixed;
	}
	// speed and rate conversion carried from packet to packet, one input sample behind, so that an
	// output sample's neighbours are in its packet or in the packet before it (handed as prePacket)
	private double speedRemainValue;
	private double speedSrcOffset = -1.0;
	private double rateRemainValue;
	private double rateSrcOffset = -1.0;
	private AudioPacket speedPrePacket;
	private AudioPacket ratePrePacket;
	// The graph's sound at its speed (the clip's, and the play speed at the root), at the output
	// rate and channel count, with its volume: the Volume parameter ramped over the packet, and the
	// user's volume at the root.
	private unsafe AudioPacket ProcessAudio(AudioPacket packet, DrawSchedule info)
	{
		if (packet.needReset)
		{
			this.speedRemainValue = this.rateRemainValue = 0.0;
			this.speedSrcOffset = this.rateSrcOffset = -1.0;
			this.speedPrePacket = this.ratePrePacket = null;
		}
		if (packet.sampleCount <= 0)
		{
			return packet;
		}
		double speed = this.srcSpeed * (info.isRootElement ? this.playSpeedValue : 1.0);
		double remain = this.speedRemainValue, offset = this.speedSrcOffset;
		if (speed > 0.0 && speed != 1.0)
		{
			packet.prePacket = Interlocked.Exchange(ref this.speedPrePacket, (AudioPacket)packet.deepCopy());
		}
		AudioPacket result = packet.convertSpeed(speed, &remain, &offset);
		this.speedRemainValue = remain;
		this.speedSrcOffset = offset;
		int rate = this.lastAudioSetting.samplesPerSec, channels = this.lastAudioSetting.numChannels;
		if (rate > 0 && (rate != result.samplesPerSec || channels != result.numChannels))
		{
			remain = this.rateRemainValue;
			offset = this.rateSrcOffset;
			result.prePacket = Interlocked.Exchange(ref this.ratePrePacket, (AudioPacket)result.deepCopy());
			AudioPacket converted = result.convertSamplingRate(rate, &remain, &offset, true, channels);
			this.rateRemainValue = remain;
			this.rateSrcOffset = offset;
			if (result != packet)
			{
				result.Dispose();
			}
			result = converted;
		}
		if (result != packet)
		{
			packet.Dispose();
		}
		ParamDouble volume = this.volumeRef.Param;
		double user = info.isRootElement ? this.userVolume : 1.0;
		double start = volume == null ? 1.0 : volume.GetValue(info.renderTime);
		double end = volume == null ? 1.0 : volume.GetValue(info.renderTime + (long)(result.sampleCount * 1e9 / result.samplesPerSec));
		if (start != 1.0 || end != 1.0 || user != 1.0)
		{
			int count = result.sampleCount;
			result.animateVolume(i => (start + (end - start) * i / count) * user);
		}
		return result;
	}
	internal void saveImpl(ProjectWriter writer, bool check_fileExists)
	{
		writer.beginNode("Graph");
		writer.writeAttribute("Name", this.Info.Name);
		writer.writeAttribute("CharCode", this.Info.CharCode);
		writer.writeAttribute("IsSimpleGraph", this.isSimpleGraph.ToString());
		writer.writeAttribute("Width", this.Width.ToString());
		writer.writeAttribute("Height", this.Height.ToString());
		writer.writeAttribute("FrameRate", this.FrameRate.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
		writer.writeAttribute("InPoint", this.InPoint.ToString());
		writer.writeAttribute("OutPoint", this.OutPoint.ToString());
		this.writeParamList(writer);
		this.writeEffectList(writer);
		this.writeTransformParam(writer);
		this.writeOptionalData(writer);
		this.writeSubElementList(writer);
		foreach (GraphLayer layer in this.graphLayers)
		{
			FileSourceElement fileSource = layer.source as FileSourceElement;
			if (check_fileExists && fileSource != null && !System.IO.File.Exists(fileSource.fileUri))
			{
				Debug.Print("save: leaves out the missing file " + fileSource.fileUri);
				continue;
			}
			layer.save(writer, true);
		}
		writer.endNode();
	}
}
}
