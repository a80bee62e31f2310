/*
 * The render command: starts the engine, builds a timeline from the clips named (each file made a
 * simple graph by the plug-in the engine picks for it, its media information read, the clips laid
 * end to end, overlapping where a transition joins two, the clip whose transition it is above the
 * other), and renders its first frames through Graph in strict mode at the timeline's size,
 * printing each frame as the render loop hands it on.
 *
 * Options are one table: each entry names an option and what it does with its argument to the
 * timeline being built. An option that makes a clip adds it (Add); one that sets up a clip applies
 * to the last clip named before it (Last). A new option is one more entry.
 *
 * Clip options: an in and an out transition and a preset animation (by their codes); effects by
 * CharCode with parameter values, added to the clip's graph (whose onPreDraw reaches its effects);
 * a pen (an effect drawn along strokes) with its strokes from a file or from the command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using AudioPlayback;

namespace melvimex
{
	static class Render
	{
		public static readonly string Usage =
			"  render   [--size WxH] [--fps F] [--frames N] <file> [clip options] <file>...\n" +
			"           build a timeline of the files (movies, sound, pictures) end to end and render its first N frames (needs WPF)\n" +
			"           clip options, for the file before them:\n" +
			"           --in <code>, --out <code>  transition into, out of the clip: " +
			String.Join(" ", TransitionData.In.Concat(TransitionData.Out).Select(d => d.CharCode).Distinct()) + "\n" +
			"           --preset <code>  preset animation: " + String.Join(" ", PresetAnimationData.All.Select(d => d.CharCode)) + "\n" +
			"           --effect <CharCode>[:Code=value,...]  an effect (CharCodes as plugins lists them), its parameters\n" +
			"           --pen <CharCode>[:Code=value,...]  the same, as a pen; then its strokes, from a file or recorded:\n" +
			"           --strokes <file.xml>  a <ParamStrokeCollection> element as a project holds it\n" +
			"           --stroke x,y,t;x,y,t...  one stroke through the points (t in seconds)\n" +
			"           --text TEXT  a text clip of the timeline's size (in place of a file)\n";

		/// <summary>The timeline being built from the command line.</summary>
		internal sealed class Timeline
		{
			public int Width = 1280;
			public int Height = 720;
			public double FrameRate = 30.0;
			public int Frames = 30;
			public readonly List<Graph> Clips = new List<Graph>();

			public Graph Last
			{
				get
				{
					if (Clips.Count == 0) throw new ArgumentException("a clip option comes after the clip it sets up");
					return Clips[Clips.Count - 1];
				}
			}

			public void Add(Graph clip)
			{
				clip.initMediaInfo(true);
				Clips.Add(clip);
			}
		}

		static readonly Dictionary<string, Action<Timeline, string>> Options = new Dictionary<string, Action<Timeline, string>>
		{
			{ "--size", (t, v) => { string[] wh = v.Split('x'); t.Width = int.Parse(wh[0]); t.Height = int.Parse(wh[1]); } },
			{ "--fps", (t, v) => t.FrameRate = double.Parse(v, CultureInfo.InvariantCulture) },
			{ "--frames", (t, v) => t.Frames = int.Parse(v) },
			{ "--text", (t, v) => t.Add(Graph.createSimpleTextSourceGraph(new Dictionary<string, object> {
				{ "ResolutionWidth", t.Width }, { "ResolutionHeight", t.Height }, { "Width", t.Width }, { "Height", t.Height },
				{ "Document", new FlowDocument(new Paragraph(new Run(v))) } })) },
			{ "--in", (t, v) => t.Last.inTransition.Value = Known(TransitionHelper.getInTransition(v), "in transition " + v) },
			{ "--out", (t, v) => t.Last.outTransition.Value = Known(TransitionHelper.getOutTransition(v), "out transition " + v) },
			{ "--preset", (t, v) => t.Last.presetAnimation.Animation = Known(PresetAnimationHelper.getPresetAnimation(v), "preset animation " + v) },
			{ "--effect", (t, v) => AddEffect(t.Last, v) },
			{ "--pen", (t, v) =>
				{
					if (AddEffect(t.Last, v).findParam(CustomParticleEffectElement.SwitchCheckBoxCharCode) is ParamCheckBox pen)
						pen.ValueNotAnimated = true;
				} },
			{ "--strokes", (t, v) => ReadStrokes(LastPen(t), v) },
			{ "--stroke", (t, v) => RecordStroke(t.Last, LastPen(t), v) },
		};

		/// <summary>
		/// The file as a simple graph made by the first plug-in (in the engine's order) that reads
		/// it: one that cannot gives way to the next. A missing file, or one no plug-in reads, is a
		/// NotSupportedFileException naming it (the start prints it in one line).
		/// </summary>
		internal static Graph OpenClip(string path)
		{
			if (!File.Exists(path)) throw new NotSupportedFileException(path + ": no such file");
			for (int level = 0; ; level++)
			{
				Graph clip = null;
				try
				{
					clip = Graph.createSimpleFileSourceGraph(path, null, false, level);
					clip.initMediaInfo(true);
					return clip;
				}
				catch (NotSupportedFileException exc)
				{
					if (clip == null) throw new NotSupportedFileException(path + ": no plug-in reads it");
					Console.WriteLine("{0}: {1}; the next plug-in tries", path, exc.Message);
					clip.Dispose();
				}
			}
		}

		static T Known<T>(T found, string what) where T : class
		{
			if (found == null) throw new ArgumentException("no " + what);
			return found;
		}

		/// <summary>
		/// Makes what loads its files by relative path (plug-in resources, the engine and its transitions
		/// and effects) from the program's folder, then goes back to the user's.
		/// </summary>
		internal static T FromProgramFolder<T>(Func<T> make)
		{
			string folder = Environment.CurrentDirectory;
			try
			{
				Engine.resetCurrentDir();
				return make();
			}
			finally { Environment.CurrentDirectory = folder; }
		}

		/// <summary>
		/// Makes the effect CharCode[:Code=value,...] from the program's folder (plug-in resources load
		/// their files by relative path), sets its parameters and adds it to the clip.
		/// </summary>
		static EffectElement AddEffect(Graph clip, string spec)
		{
			string[] parts = spec.Split(new[] { ':' }, 2);
			EffectElement effect = FromProgramFolder(() => Known(Engine.CreateEffectElement(parts[0]), "effect " + parts[0]));
			foreach (string setting in parts.Length > 1 ? parts[1].Split(',') : new string[0])
			{
				string[] kv = setting.Split(new[] { '=' }, 2);
				IParam param = Known(effect.findParam(kv[0]), "parameter " + kv[0] + " in " + parts[0]);
				if (param is ParamBase<double> number) number.ValueNotAnimated = double.Parse(kv[1], CultureInfo.InvariantCulture);
				else if (param is ParamBase<string> item) item.ValueNotAnimated = kv[1];
				else if (param is ParamBase<bool> check) check.ValueNotAnimated = bool.Parse(kv[1]);
				else if (param is ParamBase<Color> color) color.ValueNotAnimated = (Color)ColorConverter.ConvertFromString(kv[1]);
				else throw new ArgumentException("parameter " + kv[0] + " in " + parts[0] + " takes no value here");
			}
			clip.AddEffect(effect);
			return effect;
		}

		/// <summary>The clip's last effect, which must be a pen (it has strokes).</summary>
		static EffectElement LastPen(Timeline t)
		{
			EffectElement pen = t.Last.EffectList.LastOrDefault();
			Known(pen == null ? null : DigitalInkPropertySetting.getParamStrokeCollectionFromParamList(pen.ParamList), "pen before the strokes");
			return pen;
		}

		static void ReadStrokes(EffectElement pen, string file)
		{
			ParamStrokeCollection strokes = new ParamStrokeCollection();
			using (XmlReader reader = XmlReader.Create(file))
			{
				if (!reader.ReadToFollowing("ParamStrokeCollection")) throw new ArgumentException("no ParamStrokeCollection in " + file);
				strokes.ReadFromXml(reader);
			}
			DigitalInkPropertySetting.getParamStrokeCollectionFromParamList(pen.ParamList).setValue(strokes);
		}

		/// <summary>One stroke of points "x,y,t;..." (t in seconds), drawn with the pen's size and stamp.</summary>
		static void RecordStroke(Graph clip, EffectElement pen, string points)
		{
			CustomStylusPointCollection stylus = new CustomStylusPointCollection();
			foreach (string point in points.Split(';'))
			{
				double[] p = point.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
				stylus.Add(new CustomStylusPoint((long)(p[2] * 1e9), new StylusPoint(p[0], p[1])));
			}
			ParticleProperty setting = (ParticleProperty)ParticlePropertySetting.getSetting(pen.ParamList, clip, 0);
			CustomStrokeCollection strokes = new CustomStrokeCollection { new CustomStroke(stylus, setting.drawingAttributes, Guid.NewGuid()) };
			ParticlePropertySetting.recordStrokeCollection(pen.ParamList, stylus[0].PlotTime, stylus[stylus.Count - 1].PlotTime, strokes, null, setting.selectedParticleInfo);
		}

		public static int Run(string[] args)
		{
			if (args.Length < 2) { Console.WriteLine("usage: melvimex\n" + Usage); return 2; }
			// the job on the host's WPF thread: a text clip takes its text property there
			return Plugins.WithEngine("render", () => Save.OnWpfThread(() =>
			{
				Timeline t = Parse(args, 1, new Timeline());
				if (t.Clips.Count == 0) { Console.WriteLine("render: no clips"); return 2; }
				using (Graph timeline = Build(t))
					return RenderFrames(timeline, t);
			}));
		}

		/// <summary>Builds up the timeline from the clips and options from args[first] on.</summary>
		internal static Timeline Parse(string[] args, int first, Timeline t)
		{
			for (int i = first; i < args.Length; i++)
			{
				Action<Timeline, string> option;
				if (!Options.TryGetValue(args[i], out option))
					t.Add(OpenClip(Path.GetFullPath(args[i])));
				else if (i + 1 < args.Length)
					option(t, args[++i]);
				else
					throw new ArgumentException(args[i] + " needs a value");
			}
			return t;
		}

		internal static Graph Build(Timeline t)
		{
			Graph timeline = Graph.createTimelineGraph();
			timeline.Width = t.Width;
			timeline.Height = t.Height;
			timeline.pixelWidth = t.Width;
			timeline.pixelHeight = t.Height;
			timeline.FrameRate = t.FrameRate;
			long start = 0;
			double priority = t.Clips.Count;
			for (int i = 0; i < t.Clips.Count; i++)
			{
				Graph clip = t.Clips[i];
				if (i > 0 && (clip.inTransition.Value != null || t.Clips[i - 1].outTransition.Value != null))
					start -= Math.Min(Graph.DefaultTransitionDuration, Math.Min(t.Clips[i - 1].ActualDuration, clip.ActualDuration) / 2);
				// at a joint the clip that carries its transition lies above (a lower priority): the earlier one only when it alone has one
				if (i > 0) priority += clip.inTransition.Value == null && t.Clips[i - 1].outTransition.Value != null ? 1 : -1;
				timeline.AddInput(clip, start, priority);
				timeline.hasVisual |= clip.hasVisual;
				timeline.hasAudio |= clip.hasAudio;
				Console.WriteLine("clip {0}: {1}x{2}, {3:0.000} s from {4:0.000} s", i, clip.Width, clip.Height, clip.ActualDuration / 1e9, start / 1e9);
				start += clip.ActualDuration;
			}
			timeline.StartTime = 0;
			timeline.Duration = start;
			timeline.setInOutPoint(0, timeline.EndTime);
			return timeline;
		}

		internal static int RenderFrames(Graph timeline, Timeline t)
		{
			long frame_time = timeline.OneFrameTime;
			int frames = (int)Math.Max(1, Math.Min(t.Frames, timeline.Duration / frame_time));
			int rendered = 0;
			var done = new ManualResetEvent(false);
			timeline.onRendered += (visual, target, audio, packet) =>
			{
				rendered++;
				Console.WriteLine("frame {0} at {1:0.000} s: {2}{3}", rendered - 1, timeline.Time / 1e9,
					visual ? target.actualWidth + "x" + target.actualHeight : "no picture",
					audio ? ", " + packet.sampleCount + " audio samples" : "");
			};
			timeline.onStrictModeFinished += () => done.Set();
			timeline.onRenderingError += (graph, exc) => { Console.WriteLine("rendering failed: {0}", exc.Message); done.Set(); };
			timeline.StartStrictMode(0, (frames - 1) * frame_time, t.Width, t.Height, frame_time, 1.0, false, false);
			int seen = -1;
			while (!done.WaitOne(60000))
			{
				if (rendered == seen) { Console.WriteLine("render: no frame for a minute; stopped"); break; }
				seen = rendered;
			}
			timeline.Stop();
			Console.WriteLine("rendered {0} of {1} frames at {2}x{3}", rendered, frames, t.Width, t.Height);
			return rendered == frames ? 0 : 1;
		}
	}
}
