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
		return layer.source.renderAudio(sourceSchedule);
	}
	private AudioPacket RenderTimelineAudio(DrawSchedule info)
	{
		return null;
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
