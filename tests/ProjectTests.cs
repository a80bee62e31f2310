/*
 * Tests the project side that needs no WPF: the XML project writer, reading a saved timeline back
 * through the open start command, Bezier and linear keyframes with their easing, and animated
 * parameters that add, record, shift and freeze keyframes. Write runs a body against a
 * ProjectFileWriter on a temp file and returns the file's text. Reload feeds that text into an
 * empty keyframe, so each keyframe's save and load are checked against each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using AudioPlayback;
using Xunit;

namespace Tests
{
	// Parameters, keyframes, easing and the project writer: what of them names no WPF type.
	[Collection("Drawing")]
	public class ProjectTests
	{
		static string Write(Action<ProjectWriter> body)
		{
			string path = Path.GetTempFileName();
			try
			{
				// The writer is disposed before the file is read, so the text is complete; the
				// finally deletes the temp file even if the body throws.
				using (var writer = new ProjectFileWriter(path, "tests", Path.GetTempPath()))
					body(writer);
				return File.ReadAllText(path);
			}
			finally { File.Delete(path); }
		}

		// loads the first node under <Project> into an empty keyframe
		static IParamKeyframe<T> Reload<T>(IParamKeyframe<T> saved, IParamKeyframe<T> empty)
		{
			XmlReader reader = XmlReader.Create(new StringReader(Write(saved.save)));
			reader.MoveToContent();
			// After MoveToContent the reader sits on Project; the loop stops on the next element,
			// the keyframe's own node, where load starts reading.
			while (reader.Read() && reader.NodeType != XmlNodeType.Element) { }
			empty.load(reader);
			return empty;
		}

		static List<long> Times<T>(ParamBase<T> param)
		{
			return param.KeyframeList.Select(k => k.Time).ToList();
		}

		[Fact]
		public void ProjectFileWriterNestsNodesUnderProject()
		{
			var doc = new XmlDocument();
			doc.LoadXml(Write(w => { w.beginNode("Graph"); w.writeAttribute("Name", "t"); w.beginNode("Layer"); w.endNode(); w.endNode(); }));
			// The root carries Version 2.0.0 and the Release passed to the writer; nested
			// beginNode and endNode pairs become nested elements.
			Assert.Equal("2.0.0", doc.DocumentElement.GetAttribute("Version"));
			Assert.Equal("tests", doc.DocumentElement.GetAttribute("Release"));
			Assert.NotNull(doc.SelectSingleNode("/Project/Graph[@Name='t']/Layer"));
		}

		// a graph node's attributes as Graph.saveImpl writes them
		static void BeginGraph(ProjectWriter w, bool simple, int width, int height, long inPoint, long outPoint)
		{
			// The Graph node is left open; callers add layers and close it.
			w.beginNode("Graph");
			w.writeAttribute("IsSimpleGraph", simple.ToString());
			w.writeAttribute("Width", width.ToString());
			w.writeAttribute("Height", height.ToString());
			w.writeAttribute("FrameRate", "25");
			w.writeAttribute("InPoint", inPoint.ToString());
			w.writeAttribute("OutPoint", outPoint.ToString());
		}

		[Fact]
		public void OpenReadsBackTheTimelinesFrameRateAndItsClipsInAndOutPoints()
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllText(path, Write(w =>
				{
					BeginGraph(w, false, 1280, 720, 0, 2960000000);
					// Times are in nanoseconds. Clip 0 starts at 0 and runs from 0 to
					// 1,999,999,999, reported as 2.000 s; clip 1 starts at 2 s and runs from 0.5 s
					// to 1,499,999,999, reported as 1.000 s, so a length is out minus in plus one.
					foreach (long[] clip in new[] { new long[] { 0, 640, 480, 0, 1999999999 }, new long[] { 2000000000, 320, 240, 500000000, 1499999999 } })
					{
						w.beginNode("Layer");
						w.writeAttribute("StartPoint", clip[0].ToString());
						BeginGraph(w, true, (int)clip[1], (int)clip[2], clip[3], clip[4]);
						w.beginNode("Layer");
						w.beginNode("File");
						w.writeAttribute("Uri", "clip.mp4");
						w.writeAttribute("InPoint", clip[3].ToString());
						w.writeAttribute("OutPoint", clip[4].ToString());
						// These close File, the inner Layer, the clip's Graph and the outer Layer.
						w.endNode(); w.endNode(); w.endNode(); w.endNode();
					}
					w.endNode();
				}));
				// After listing the timeline and clips, open still reports that WPF is missing.
				Assert.StartsWith(String.Join(Environment.NewLine, "timeline: 1280x720 at 25 fps", "clip 0: 640x480, 2.000 s from 0.000 s",
					"clip 1: 320x240, 1.000 s from 2.000 s", "open: the engine needs WPF"), StartTests.Run(1, "open", path));
			}
			finally { File.Delete(path); }
		}

		[Fact]
		public void BezierKeyframesReadBackWhatTheyWrite()
		{
			var d = Reload<double>(new BezierDoubleKeyframe { Time = 5, Value = 2.5, RoleID = KeyframeRoleID.GroupStart, InterpolationType = InterpolationTypes.EaseOutS }, new BezierDoubleKeyframe());
			Assert.Equal(new object[] { 5L, 2.5, KeyframeRoleID.GroupStart, InterpolationTypes.EaseOutS }, new object[] { d.Time, d.Value, d.RoleID, d.InterpolationType });
			var v = Reload<Vector2>(new BezierVector2Keyframe { Time = 7, Value = new Vector2(1.5f, -2f), InterpolationType = InterpolationTypes.General }, new BezierVector2Keyframe());
			// A General interpolation type comes back as EaseInW, and is also written that way.
			Assert.Equal(new object[] { 7L, 1.5f, -2f, InterpolationTypes.EaseInW }, new object[] { v.Time, v.Value.x, v.Value.y, v.InterpolationType });
			Assert.Contains("InterpolationType=\"EaseInW\"", Write(new BezierDoubleKeyframe { InterpolationType = InterpolationTypes.General }.save));
		}

		[Fact]
		public void BezierCurveClampsItsPointsAndProgress()
		{
			// With control x at 0.35 and 0.65 and y at -1 and 2, the curve maps 0.5 to about 0.5
			// and 0.25 below 0.25; progress outside 0..1 clamps to 0 and 1.
			BezierInterpolateHelper.SetB(0.35, -1.0);
			BezierInterpolateHelper.SetC(0.65, 2.0);
			Assert.Equal(0.5, BezierInterpolateHelper.GetInterpolationRate(0.5), 3);
			Assert.True(BezierInterpolateHelper.GetInterpolationRate(0.25) < 0.25);
			Assert.Equal(0.0, BezierInterpolateHelper.GetInterpolationRate(-1.0));
			Assert.Equal(1.0, BezierInterpolateHelper.GetInterpolationRate(2.0));
		}

		[Fact]
		public void EasingBendsProgressAndLinearKeepsIt()
		{
			Assert.True(EasingFunctions.ApplyEasing(InterpolationTypes.EaseInS, 0.3) < 0.3);
			Assert.True(EasingFunctions.ApplyEasing(InterpolationTypes.EaseOutS, 0.3) > 0.3);
			Assert.Equal(0.3, EasingFunctions.ApplyEasing(InterpolationTypes.Linear, 0.3), 3);
		}

		[Fact]
		public void KeyframeComparerOrdersByTime()
		{
			var comparer = new ParamKeyframeComparer<bool>();
			IParamKeyframe<bool> a = new BoolKeyframe { Time = 1 }, b = new BoolKeyframe { Time = 2 };
			// Equal times give 0, and a null sorts before any keyframe.
			Assert.Equal(new[] { 0, -1, 1, -1 }, new[] { comparer.Compare(a, a), comparer.Compare(a, b), comparer.Compare(b, a), comparer.Compare(null, a) });
		}

		[Fact]
		public void KeyframesInterpolateByTheirKind()
		{
			// Linear from 0 to 4 at 0.25 gives 1; the General Bezier key follows EaseInW scaled by
			// the value.
			Assert.Equal(1.0, new LinearDoubleKeyframe { Value = 4 }.InterpolateValue(0, 0.25));
			Assert.Equal(EasingFunctions.ApplyEasing(InterpolationTypes.EaseInW, 0.25) * 4, new BezierDoubleKeyframe { Value = 4, InterpolationType = InterpolationTypes.General }.InterpolateValue(0, 0.25), 6);
			// Strings and bools keep the start value until progress reaches 1.
			Assert.Equal(new object[] { "a", "b", false, true }, new object[] {
				new StringKeyframe { Value = "b" }.InterpolateValue("a", 0.99), new StringKeyframe { Value = "b" }.InterpolateValue("a", 1),
				new BoolKeyframe { Value = true }.InterpolateValue(false, 0.99), new BoolKeyframe { Value = true }.InterpolateValue(false, 1) });
			var key = new LinearVector2Keyframe { Value = new Vector2(2, 4) };
			// deepCopy copies the Vector2 as well, so changing the copy leaves the original's x at
			// 2; halfway from (0, 0) to (2, 4) is (1, 2).
			var copy = (LinearVector2Keyframe)key.deepCopy();
			copy.Value.x = 9;
			Assert.Equal(new[] { 1f, 2f, 2f }, new[] { key.InterpolateValue(new Vector2(0, 0), 0.5).x, key.InterpolateValue(new Vector2(0, 0), 0.5).y, key.Value.x });
		}

		[Fact]
		public void ParamValueFollowsItsKeyframes()
		{
			var p = new ParamVector2("p", "P", 7, 7) { Animated = true };
			p.AddKeyframe(new LinearVector2Keyframe { Time = 20, Value = new Vector2(10, 20) });
			p.AddKeyframe(new LinearVector2Keyframe { Time = 10, Value = new Vector2(0, 0) });
			// Keys added out of order come back sorted by time; at 15, halfway between 10 and 20,
			// the value is (5, 10), before the first key it is 0, and after the last it is 20.
			Assert.Equal(new long[] { 10, 20 }, Times(p));
			Assert.Equal(new[] { 0f, 5f, 10f, 20f }, new[] { p.GetValue(5).x, p.GetValue(15).x, p.GetValue(15).y, p.GetValue(30).y });
			p.Animated = false;
			// With animation off, y is 20, not the 7 passed to the constructor.
			Assert.Equal(20f, p.GetValue(15).y);
		}

		[Fact]
		public void RecordingReadsTheTakeAndMergesIt()
		{
			var p = new ParamString("p", "P", "") { Animated = true };
			p.AddKeyframe(new StringKeyframe { Time = 0, Value = "a" });
			p.BeginRecord(new StringKeyframe { Time = 10, Value = "b" });
			// Recording forward to 20 returns null; a take at 15, earlier than the last, returns a
			// non-null result. While recording, the value at 25 is already "c" and the key at 0 is
			// untouched.
			Assert.Null(p.Record(new StringKeyframe { Time = 20, Value = "c" }));
			Assert.NotNull(p.Record(new StringKeyframe { Time = 15, Value = "x" }));
			Assert.Equal(new object[] { true, "c", "a" }, new object[] { p.IsRecording, p.GetValue(25), p.KeyframeList[0].Value });
			p.FinishRecord(null);
			// After FinishRecord the times are 0, 10 and 20, with no key at 15; the recorded key
			// at 10 becomes GroupStart, and the temporary list is empty.
			Assert.Equal(new long[] { 0, 10, 20 }, Times(p));
			Assert.Equal(new object[] { false, KeyframeRoleID.GroupStart, "c", 0 }, new object[] { p.IsRecording, p.KeyframeList[1].RoleID, p.GetValue(25), p.TempKeyframeList.Count });
		}

		[Fact]
		public void ShiftMovesKeyframesUnlessOneLandsOnAnotherOrInAGroup()
		{
			var p = new ParamCheckBox("p", "P", false, "") { Animated = true };
			foreach (long t in new long[] { 0, 10, 20, 30 })
				p.AddKeyframe(new BoolKeyframe { Time = t, Value = t == 10, RoleID = t < 30 ? KeyframeRoleID.GroupStart : KeyframeRoleID.None });
			// The keys at 0, 10 and 20 start groups and the key at 30 does not. Shifting 10 by 5
			// is allowed; by 10 it lands on 20, and by 15 it lands at 25, inside the group 20
			// starts, so both are refused.
			Assert.Equal(new[] { true, false, false }, new[] { 5, 10, 15 }.Select(shift => p.CanShiftKeyframe(new List<long> { 10 }, shift)));
			Assert.True(p.ShiftKeyframe(new List<long> { 10 }, 5));
			Assert.False(p.ShiftKeyframe(99, 1));
			Assert.False(p.ShiftKeyframe(new List<long> { 15 }, 5));
			Assert.False(p.ShiftKeyframe(new List<long> { 0, 99 }, 1));
			// In the end the times are 0, 20 and 30, and the key holding true sits at 20.
			Assert.Equal(new long[] { 0, 20, 30 }, Times(p));
			Assert.True(p.KeyframeList[1].Value);
		}

		[Fact]
		public void FreezeKeepsTheValueAtThatTimeAndSetValueCopiesKeyframes()
		{
			var p = new ParamString("p", "P", "") { Animated = true };
			p.AddKeyframe(new StringKeyframe { Time = 0, Value = "a" });
			p.AddKeyframe(new StringKeyframe { Time = 10, Value = "b" });
			var copy = new ParamString();
			// setValue copies the keyframes, so freezing p later leaves the copy with its two keys
			// while p keeps "a", its value at 5, turns animation off and has no keys left.
			copy.setValue(p);
			Assert.True(copy.HasSameValue(p));
			p.Freeze(5);
			Assert.Equal(new object[] { "a", false, 0, 2 }, new object[] { p.ValueNotAnimated, p.Animated, p.KeyframeList.Count, copy.KeyframeList.Count });
		}
	}
}
