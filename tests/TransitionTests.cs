/*
 * Checks the shader constants that transitions leave on their effect and the matrices that preset
 * animations produce. Apply runs a transition once on 64×48 targets with an identity transform. It
 * then reads the private drawEffect field by reflection, reaching the effect whose Values hold the
 * constants; In is the shortcut for in-transitions by code. Tests that draw run inside OnDevice,
 * which initializes Drawing and always uninitializes it. Preset calls an animation's transform
 * with sec and sec/duration as progress and reads scale and translation from the matrix.
 */
using System;
using System.Reflection;
using AudioPlayback;
using Xunit;

namespace Tests
{
	[Collection("Drawing")]
	public class TransitionTests
	{
		/// <summary>
		/// Looked up once and read after apply has run, since the DrawingEffect is kept in this
		/// private field.
		/// </summary>
		static readonly FieldInfo DrawEffect = typeof(TransitionBase).GetField("drawEffect", BindingFlags.NonPublic | BindingFlags.Instance);

		// applies the transition at progress p (gradient's sign: in > 0, out < 0) and hands back
		// the constants its effect was left with
		static unsafe D3DX.Effect Apply(ITransition transition, float p, float gradient = 1f)
		{
			using (CycleTarget target = new CycleTarget(64, 48))
			using (CycleTarget input = new CycleTarget(64, 48))
			using (Matrix44 transform = new Matrix44())
			{
				transform.Identity();
				ITransition.Parameter param = new ITransition.Parameter { progress = p, progressGradient = gradient, transform = transform };
				transition.apply(target, input, param);
			}
			// The targets are already disposed here, so only the constants left on the
			// transition's effect are read.
			return D3D9.Get<D3DX.Effect>(((DrawingEffect)DrawEffect.GetValue(transition)).D3D9_GetEffect());
		}

		static float[] In(string code, float p, string constant)
		{
			return Apply(TransitionHelper.getInTransition(code).Transition, p).Values[constant];
		}

		static void OnDevice(Action test)
		{
			Drawing.initialize(EngineTests.Window, 64, 48);
			try { test(); }
			finally { Drawing.uninitialize(); }
		}

		[Fact]
		public void TransitionsSetTheirProgressConstantsOnTheRenderer()
		{
			OnDevice(() =>
			{
				// Every registered transition is applied once in each direction; only the codes
				// below are checked for values.
				foreach (TransitionData data in TransitionData.In)
				{
					Apply(data.Transition, 0.5f);
				}
				foreach (TransitionData data in TransitionData.Out)
				{
					Apply(data.Transition, 0.5f, -1f);
				}
				Assert.Equal(0.25f, In("normal_overlap", 0.25f, "alpha")[0]);
				Assert.Equal(0.75f, In("normal_overlap", 0.75f, "alpha")[0]);
				// The edge pair fits visible = 1.2p − 0.2 and invisible = 1.2p, a 0.2-wide band
				// sweeping from −0.2 to 1.2; p = 0.25 gives 0.1 and 0.3.
				Assert.Equal(new[] { 0.1f, 0.3f }, new[] { In("wipe_left", 0.25f, "visible")[0], In("wipe_left", 0.25f, "invisible")[0] }, new Near());
				Assert.Equal(new[] { 0.7f, 0.9f }, new[] { In("wipe_left", 0.75f, "visible")[0], In("wipe_left", 0.75f, "invisible")[0] }, new Near());
				Assert.Equal(new[] { 0.1f, 0.3f }, new[] { In("wipe_top", 0.25f, "visible")[0], In("wipe_top", 0.25f, "invisible")[0] }, new Near());
				// The offset is −(1 − p)², an ease-out: p = 0.25 gives −0.75² = −0.5625.
				Assert.Equal(new[] { 0f, -0.5625f }, In("move_top", 0.25f, "offset"));
				Assert.Equal(new[] { 0f, -0.0625f }, In("move_top", 0.75f, "offset"));
				// zoomParam = 0.7 + 0.3p: 0.25 gives 0.775.
				Assert.Equal(0.775f, In("zoom_in", 0.25f, "zoomParam")[0], 5);
				Assert.Equal(0.925f, In("zoom_in", 0.75f, "zoomParam")[0], 5);
			});
		}

		// the preset's matrix at sec seconds into a run of duration seconds: x scale, x and y translation
		static float[] Preset(string code, PresetAnimationConfiguration config, float sec, float duration)
		{
			IPresetAnimation.Parameter param = new IPresetAnimation.Parameter { sec = sec, progress = sec / duration };
			using (Matrix44 m = PresetAnimationHelper.getPresetAnimation(code).Animation.transform(param, config))
			using (Vector4 scale = m[0])
			using (Vector4 row = m[3])
			{
				// The values are copied out before the usings dispose the matrix and its rows.
				return new[] { scale.x, row.x, row.y };
			}
		}

		[Fact]
		public void PresetAnimationsMoveWithTime()
		{
			PresetAnimationConfiguration config = new PresetAnimationParameter("preset", "PresetAnimation").Configuration;
			foreach (PresetAnimationData data in PresetAnimationData.All)
			{
				Preset(data.CharCode, config, 1f, 4f);
			}
			// Ken Burns: zoom 2 about (0.3, 0.6) moving to 1 about (0.5, 0.5), centre kept in the middle
			Assert.Equal(new[] { 2f, -0.1f, -0.7f }, Preset("ken_burns", config, 0f, 4f), new Near());
			// Halfway through, 1/scale is 0.75 (halfway from 0.5 to 1) and the centre is (0.4,
			// 0.55), so 0.5 − 4/3·0.4 = −0.1/3.
			Assert.Equal(new[] { 4f / 3, -0.1f / 3, -0.7f / 3 }, Preset("ken_burns", config, 2f, 4f), new Near());
			// move: 0.02 a second
			Assert.Equal(new[] { 1f, 0f, 0f }, Preset("move_left", config, 0f, 4f), new Near());
			// 5 s at 0.02 a second is 0.1; the code with a capital B still yields the bottom move
			// on y.
			Assert.Equal(new[] { 1f, -0.1f, 0f }, Preset("move_left", config, 5f, 10f), new Near());
			Assert.Equal(new[] { 1f, 0f, 0.1f }, Preset("move_Bottom", config, 5f, 10f), new Near());
		}

		[Fact]
		public void EasingAndDirectionRules()
		{
			// Ken Burns' curves, seen through a centre moving from 0 to 1 at half of a 5 s run
			PresetAnimationConfiguration config = new PresetAnimationConfiguration { kenBurnsScaleStart = 1f, kenBurnsScaleEnd = 1f, kenBurnsCenterEndX = 1f };
			var curves = new[] { KenBurnsInterpolation.Linear, KenBurnsInterpolation.FastSlow, KenBurnsInterpolation.SlowFast, KenBurnsInterpolation.EaseOut, KenBurnsInterpolation.EaseIn };
			// The eased fraction at half time, in the same order: 0.5, about 0.889, about 0.111, 1
			// − 0.5² = 0.75 and 0.5² = 0.25.
			var eased = new[] { 0.5f, 0.8f + 0.4f * 0.2f / 0.9f, 0.5f * 0.2f / 0.9f, 0.75f, 0.25f };
			for (int i = 0; i < curves.Length; i++)
			{
				config.kenBurnsInterpolation = curves[i];
				// With scale fixed at 1, the x translation is 0.5 − centre, which gives 0.5 minus
				// the eased fraction.
				Assert.Equal(0.5f - eased[i], Preset("ken_burns", config, 2.5f, 5f)[1], 5);
			}
			OnDevice(() =>
			{
				// each move comes in from its side, easing out; going out it eases in
				Assert.Equal(new[] { -0.5625f, 0f }, In("move_left", 0.25f, "offset"));
				Assert.Equal(new[] { 0.5625f, 0f }, In("move_right", 0.25f, "offset"));
				Assert.Equal(new[] { 0f, 0.5625f }, In("move_bottom", 0.25f, "offset"));
				// Going out at p = 0.75 gives −(1 − 0.75²) = −0.4375, on the side the move came in
				// from.
				Assert.Equal(new[] { -0.4375f, 0f }, Apply(TransitionHelper.getOutTransition("move_left").Transition, 0.75f, -1f).Values["offset"]);
				// zoom in, going out, grows back towards 1.5 rather than 0.7
				Assert.Equal(1.25f, Apply(TransitionHelper.getOutTransition("zoom_in").Transition, 0.5f, -1f).Values["zoomParam"][0], 5);
			});
		}

		class Near : System.Collections.Generic.IEqualityComparer<float>
		{
			public bool Equals(float a, float b) { return Math.Abs(a - b) < 1e-5f; }
			public int GetHashCode(float a) { return 0; }
		}
	}
}
