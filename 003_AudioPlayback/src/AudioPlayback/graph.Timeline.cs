using System;
using System.Collections.Generic;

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
	public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
	{
	}
	private static void RenderThreadProc(object state)
	{
	}
	private void DrawSimpleGraph(CycleTarget target, DrawSchedule info)
	{
		GraphLayer layer = this.GetSourceLayer(info.isStrictMode);
		DrawSchedule sourceSchedule = layer.graphToLayer(this.ToSourceSchedule(info));
		if (layer.source.isPlayTime(sourceSchedule))
		{
			layer.source.Draw(target, sourceSchedule);
		}
		foreach (EffectElement effect in this.PrivateEffectList)
		{
			if (effect.Draw(target.GetRefTexture(), target.GetTargetTexture(), info))
			{
				target.Cycle();
			}
		}
	}
	private void DrawTimelineGraph(CycleTarget target, DrawSchedule info)
	{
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
	// speed and rate conversion carried from packet to packet
	private double speedRemainValue;
	private double speedSrcOffset;
	private double rateRemainValue;
	private double rateSrcOffset;
	// The graph's sound at its speed (the clip's, and the play speed at the root), at the output
	// rate, with its volume: the Volume parameter ramped over the packet, and the user's volume at
	// the root.
	private unsafe AudioPacket ProcessAudio(AudioPacket packet, DrawSchedule info)
	{
		if (packet.needReset)
		{
			this.speedRemainValue = this.speedSrcOffset = this.rateRemainValue = this.rateSrcOffset = 0.0;
		}
		if (packet.sampleCount <= 0)
		{
			return packet;
		}
		double speed = this.srcSpeed * (info.isRootElement ? this.playSpeedValue : 1.0);
		double remain = this.speedRemainValue, offset = this.speedSrcOffset;
		AudioPacket result = packet.convertSpeed(speed, &remain, &offset);
		this.speedRemainValue = remain;
		this.speedSrcOffset = offset;
		int rate = this.lastAudioSetting.samplesPerSec;
		if (rate > 0 && rate != result.samplesPerSec)
		{
			remain = this.rateRemainValue;
			offset = this.rateSrcOffset;
			AudioPacket converted = result.convertSamplingRate(rate, &remain, &offset);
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
