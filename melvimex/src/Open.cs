/*
 * The open command: the host's part of opening a project file. It reads <Project> and, graph by
 * graph and layer by layer, calls the engine's load helpers (parameter lists with their keyframes,
 * effect lists, layer transform, optional data, sub-elements, the file's URIs) and hands what they
 * return to the graphs and sources it creates (each file opened as the render command opens it),
 * and gives the timeline its frame rate, size, kinds of content and length from what it holds;
 * then it renders the timeline as the render command does. The file is read through first, before
 * the engine starts: a missing or malformed one is told in one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Xml;
using AudioPlayback;

namespace melvimex
{
	static class Open
	{
		public const string Usage =
			"  open     <project>\n" +
			"           open a project file (as save writes it) and render it frame by frame (needs WPF)";

		// what an element's node holds besides its layers, read by the engine's load helpers
		sealed class Parts
		{
			List<IParam> parameters;
			List<EffectElement> effects;
			TransformParam transform;
			Dictionary<string, string> optional;
			List<SubElement> subElements;

			public void Read(XmlReader reader)
			{
				switch (reader.Name)
				{
					case "ParamList": parameters = Element.loadParameterList(reader); break;
					case "EffectList": effects = SourceElement.loadEffectList(reader); break;
					case "LayerTransform": transform = SourceElement.loadLayerTransform(reader); break;
					case "Optional": optional = Element.loadOptionalData(reader); break;
					default:
						if (reader.Name == SourceElement.SubElementListName) subElements = SourceElement.loadSubElementList(reader);
						break;
				}
			}

			public void ApplyTo(SourceElement element)
			{
				element.setParameter(parameters);
				if (effects != null) element.setEffect(effects);
				if (transform != null) element.setTransform(transform);
				if (optional != null) element.setOptionalData(optional);
				element.setSubElement(subElements);
			}
		}

		// calls child for each element directly under the reader's element; leaves the reader on its end
		static void Children(XmlReader reader, Action<XmlReader> child)
		{
			if (reader.IsEmptyElement) return;
			int depth = reader.Depth;
			while (reader.Read() && reader.Depth > depth)
				if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
					child(reader);
		}

		internal static Graph Load(string path)
		{
			using (XmlReader reader = XmlReader.Create(path))
			{
				if (reader.MoveToContent() != XmlNodeType.Element || reader.Name != "Project")
					throw new InvalidDataException(path + " is not a project file");
				Graph graph = null;
				Children(reader, r => { if (r.Name == "Graph" && graph == null) graph = LoadGraph(r, Path.GetDirectoryName(path)); });
				if (graph == null) throw new InvalidDataException(path + " holds no graph");
				return graph;
			}
		}

		// a <Graph>: the timeline, whose layers hold simple graphs, or a simple graph of one source
		// (null when it holds none)
		static Graph LoadGraph(XmlReader reader, string folder)
		{
			bool simple = bool.Parse(reader.GetAttribute("IsSimpleGraph"));
			long inPoint = long.Parse(reader.GetAttribute("InPoint"));
			long outPoint = long.Parse(reader.GetAttribute("OutPoint"));
			Graph graph = null;
			if (!simple)
			{
				graph = Graph.createTimelineGraph();
				graph.Width = int.Parse(reader.GetAttribute("Width"));
				graph.Height = int.Parse(reader.GetAttribute("Height"));
				graph.pixelWidth = graph.Width;
				graph.pixelHeight = graph.Height;
				graph.FrameRate = double.Parse(reader.GetAttribute("FrameRate"), CultureInfo.InvariantCulture);
			}
			long end = 0;
			var parts = new Parts();
			Children(reader, r =>
			{
				if (r.Name != "Layer") { parts.Read(r); return; }
				long start = long.Parse(r.GetAttribute("StartPoint"));
				double priority = double.Parse(r.GetAttribute("Priority"));
				Children(r, source =>
				{
					Graph loaded = LoadSource(source, folder);
					if (simple) graph = loaded;
					else if (loaded != null)
					{
						graph.AddInput(loaded, start, priority);
						graph.hasVisual |= loaded.hasVisual;
						graph.hasAudio |= loaded.hasAudio;
						end = Math.Max(end, start + loaded.ActualDuration);
					}
				});
			});
			if (graph == null) return null; // its file was missing when it was saved
			parts.ApplyTo(graph);
			if (!simple)
			{
				// a timeline lasts to the end of its last clip, as the render command builds it
				graph.StartTime = 0;
				graph.Duration = end;
			}
			graph.setInOutPoint(inPoint, outPoint);
			return graph;
		}

		// a layer's source: a nested graph, or a file or text source wrapped in its simple graph
		static Graph LoadSource(XmlReader reader, string folder)
		{
			if (reader.Name == "Graph") return LoadGraph(reader, folder);
			if (reader.Name == "File")
			{
				string uri = FileSourceElement.loadFileUri(reader);
				string relative = FileSourceElement.loadFileRelativeUri(reader);
				if (!File.Exists(uri) && relative != null && File.Exists(Path.Combine(folder, relative)))
					uri = Path.GetFullPath(Path.Combine(folder, relative));
				long inPoint = long.Parse(reader.GetAttribute("InPoint"));
				long outPoint = long.Parse(reader.GetAttribute("OutPoint"));
				var parts = new Parts();
				Children(reader, parts.Read);
				Graph graph = Render.OpenClip(uri);
				SourceElement source = graph.GetInput(0);
				source.setInOutPoint(inPoint, outPoint);
				parts.ApplyTo(source);
				return graph;
			}
			if (reader.Name == TextSourceElement.SaveDataNode)
			{
				var property = new Dictionary<string, object>();
				while (reader.MoveToNextAttribute())
					property[reader.Name] = TextValue(reader.Name, reader.Value);
				reader.MoveToElement();
				var info = new PluginInfo { Name = (string)property[TextSourceElement.IDName], CharCode = (string)property[TextSourceElement.IDCharCode] };
				string[] version = ((string)property[TextSourceElement.IDVersion]).Split('.');
				info.MajorVersion = uint.Parse(version[0]);
				info.MinorVersion = uint.Parse(version[1]);
				info.BuildVersion = uint.Parse(version[2]);
				property[TextSourceElement.IDInfo] = info;
				Children(reader, r => { if (r.Name == "ParamList") property["ParamList"] = Element.loadParameterList(r); });
				Graph text = Graph.createSimpleTextSourceGraph(property);
				text.initMediaInfo(true);
				return text;
			}
			throw new InvalidDataException("unknown layer source " + reader.Name);
		}

		// a <Text> attribute as BaseTextProperty.setLoadedTextProperty and TextSourceElement take it
		static object TextValue(string name, string value)
		{
			switch (name)
			{
				case "ResolutionWidth": case "ResolutionHeight": case "Width": case "Height": return int.Parse(value);
				case "InPoint": case "OutPoint": case "StopwatchStartTime": case "StopwatchEndTime": return long.Parse(value);
				case "IsVertical": case "IsStaffRollMode": return bool.Parse(value);
				case "Document": return FlowDocumentHelper.ParseXamlReaderFormat(value);
				case "DropShadowColor": case "CurbingInsideColor": case "CurbingOutsideColor": case "BackgroundColor": return ColorConverter.ConvertFromString(value);
				case "DropShadowType": return Enum.Parse(typeof(BaseTextProperty.DropShadowType), value);
				case "CurbingType": return Enum.Parse(typeof(BaseTextProperty.CurbingType), value);
				case "TextType": return Enum.Parse(typeof(BaseTextProperty.TextType), value);
				case "StopwatchCountDirection": return Enum.Parse(typeof(BaseTextProperty.StopwatchCountDirection), value);
				case "StopwatchTextType": return Enum.Parse(typeof(BaseTextProperty.StopwatchTextType), value);
				default: return value;
			}
		}

		// Reads the whole file before the engine starts and prints its timeline as save built it: its
		// size and frame rate, and each clip's size and length (its in to its out point) from its start.
		static void Check(string path)
		{
			var doc = new XmlDocument();
			doc.Load(path);
			XmlElement timeline = doc.DocumentElement.Name == "Project" ? doc.DocumentElement["Graph"] : null;
			if (timeline == null) throw new InvalidDataException(path + " is not a project file with a graph");
			Console.WriteLine("timeline: {0}x{1} at {2:0.###} fps", timeline.GetAttribute("Width"), timeline.GetAttribute("Height"),
				double.Parse(timeline.GetAttribute("FrameRate"), CultureInfo.InvariantCulture));
			int i = 0;
			foreach (XmlElement clip in timeline.SelectNodes("Layer/Graph"))
				Console.WriteLine("clip {0}: {1}x{2}, {3:0.000} s from {4:0.000} s", i++, clip.GetAttribute("Width"), clip.GetAttribute("Height"),
					(long.Parse(clip.GetAttribute("OutPoint")) + 1 - long.Parse(clip.GetAttribute("InPoint"))) / 1e9,
					long.Parse(((XmlElement)clip.ParentNode).GetAttribute("StartPoint")) / 1e9);
		}

		public static int Run(string[] args)
		{
			if (args.Length < 2) { Console.WriteLine("usage: melvimex\n" + Usage); return 2; }
			string path = Path.GetFullPath(args[1]);
			try { Check(path); }
			catch (Exception exc) when (exc is IOException || exc is XmlException || exc is InvalidDataException || exc is FormatException || exc is ArgumentException)
			{
				Console.WriteLine("open: {0}", exc.Message);
				return 1;
			}
			return Plugins.WithEngine("open", () => Save.OnWpfThread(() =>
			{
				Graph timeline = Render.FromProgramFolder(() => Load(path));	// its effects load their files from there
				for (int i = 0; i < timeline.GetInputCount(); i++)
				{
					GraphLayer layer = timeline.GetInputLayer(i);
					Console.WriteLine("layer {0}: start {1}, {2} parameter(s), {3} effect(s)", i, layer.StartPoint, layer.source.ParamList.Count, layer.source.EffectList.Count);
				}
				// the whole timeline, at its own size and frame rate
				var t = new Render.Timeline { Width = timeline.Width, Height = timeline.Height, FrameRate = timeline.FrameRate, Frames = int.MaxValue };
				return Render.RenderFrames(timeline, t);
			}));
		}
	}
}
