/*
 * Tests the particle system behind the pen's stamps, along with its easing curves and keyframe
 * tracks. The two drawing tests register two particle kinds in a factory: a generator that emits
 * one sprite particle, and a stamp that uses the generator. Each then steps a Particles system
 * frame by frame through Step, draws into a target, and reads back what the device recorded. Both
 * bring up the drawing device themselves and release it in finally. The remaining tests check
 * C_Easing and the float, vector and string tracks on their own.
 */
using System;
using System.Collections.Generic;
using AudioPlayback;
using Xunit;

namespace Tests
{
	[Collection("Drawing")]
	public class ParticleTests
	{
		/// <summary>
		/// Times are in nanoseconds; Frame is one 30 fps frame, 33,333,333 ns after integer
		/// division.
		/// </summary>
		const long Second = 1000000000L;
		const long Frame = Second / 30;

		/// <summary>
		/// Exposes the protected root particle list and fixes an orthographic 640 by 360 system,
		/// passing Frame to the base.
		/// </summary>
		class Particles : C_ParticleSystem
		{
			public Particles(C_Factory f) : base(PROJECTION_TYPE.ORTHO, 640, 360, Frame, f) { }
			public List<C_Particle> Roots { get { return particles; } }
		}

		static void Step(C_ParticleSystem system, DrawSchedule schedule, long from, long to)
		{
			// Calls Proc once per frame from "from" to "to" inclusive, e.g. 3 * Frame to 17 *
			// Frame is 15 calls, and leaves renderTime one frame past "to".
			for (schedule.renderTime = from; schedule.renderTime <= to; schedule.renderTime += Frame)
				system.Proc(schedule);
		}

		// A stamp made as the pen makes its own anime stamps (a sprite cut from the stamp texture, which
		// the test runner's folder holds as the program's does; a generator that emits one sprite that
		// follows the pen and spins, and shrinks away once the stroke dies), stepped at 30 fps frame times
		// and drawn.
		[Fact]
		public unsafe void StampEmitsOneParticleThatFollowsSpinsScalesFlipsAndDies()
		{
			Drawing.initialize(EngineTests.Window, 640, 360);
			try
			{
				var res = new ParticleEffectElementResource { Factory = new C_Factory() };
				res.AddTexture("ParticleEffectElement\\EffectPen_Star_Point.png");
				res.AddSpriteSequences("SEQ", "ParticleEffectElement\\EffectPen_Star_Point.png", 1, 256);
				C_Factory factory = res.Factory;
				// The emitted particle shows frame 0 of SEQ, turns once every 2 s and follows the
				// pen; its SwapCommandsCom holds a scale track running linearly from 1 at 0 to 0
				// at one second, where the Rigid key holds it.
				var emitted = new C_Particle { DyingTime = Second };
				emitted.Commands.Add(new FlipCom("SEQ", 0));
				emitted.Commands.Add(new CycleRotateCom(2 * Second));
				var dying = new SwapCommandsCom(-1);
				dying.Add(new ScaleCom(new C_ParamFloat { { 0, new C_KeyFloat(1, "Linear") }, { Second, new C_KeyFloat(0, "Rigid") } }));
				emitted.Commands.Add(dying);
				emitted.Commands.Add(new AttachRefPosCom());
				factory.AddParticle("EMT", emitted);
				var generator = new C_Particle { DyingTime = Second };
				generator.Commands.Add(new GenerateCom("EMT", 0));
				generator.ForceFields.Add(new C_ForceField());
				factory.AddParticle("GEN", generator);
				factory.AddStamp("1_Stamps", "Star", "GEN", "star.png", false, 0.5);

				var system = new Particles(factory);
				C_InstanceInfo pen = system.InstanceInfo;
				pen.RefPos.x = 100;
				pen.RefPos.y = 50;
				pen.Size = 2;
				pen.VerticalFlip = true;
				var schedule = new DrawSchedule();
				// The stamp starts at frame 3 and is stepped to frame 17; the pen then moves to x
				// 300, and one step at frame 18 brings the particle along.
				system.AddStamp("Star", 3 * Frame);
				C_Particle root = system.Roots[0];
				Step(system, schedule, 3 * Frame, 17 * Frame);
				pen.RefPos.x = 300;
				Step(system, schedule, 18 * Frame, 18 * Frame);

				C_Particle p = Assert.Single(root.Childs);
				Assert.Equal(300f, p.Translation.x);
				Assert.Equal(50f, p.Translation.y);
				// the 256 px sprite scaled to the 128 px standard; the pen size doubles it in the matrix
				Assert.Equal(0.5f, p.Scale.x);
				// 0.5 scale times the pen's 2 gives the unit column length checked below.
				Assert.Equal(2f, p.SclOfst);
				// a turn every 2 s, at the last step before 0.6 s
				Assert.Equal(0.3 * 2 * Math.PI, p.Rot.z, 4);
				using (var x = p.Matrix[0])
				using (var y = p.Matrix[1])
				using (var t = p.Matrix[3])
				{
					// The negative determinant shows the vertical flip mirrors the sprite, and the
					// local point (128, 128), the centre of the 256-pixel sprite, lands on the pen
					// at (300, 50).
					Assert.True(x.x * y.y - x.y * y.x < 0);
					Assert.Equal(1.0, Math.Sqrt(x.x * x.x + x.y * x.y), 4);
					Assert.Equal(300f, 128 * (x.x + y.x) + t.x, 2);
					Assert.Equal(50f, 128 * (x.y + y.y) + t.y, 2);
				}
				D3D9.Device device = D3D9.Dev(Drawing.D3D9_GetDevice());
				int drawn = device.DrawCount;
				// Drawing adds exactly one draw call, made with the star texture.
				system.Draw(new DrawArg { RenderingTarget = new TargetTexture(640, 360, 640, 360, ColorFmt.A8R8G8B8) }, false);
				Assert.Equal(drawn + 1, device.DrawCount);
				Assert.EndsWith("EffectPen_Star_Point.png", device.LastDraw.Textures[0].SourceFile);

				// the stroke dies over 1 s: the particle stops following the pen and shrinks away
				system.Die(18 * Frame, Second);
				Step(system, schedule, 19 * Frame, 19 * Frame);
				pen.RefPos.x = 500;
				Step(system, schedule, 20 * Frame, 33 * Frame);
				Assert.Equal(300f, p.Translation.x);
				Assert.InRange(p.Scale.x, 0.2f, 0.3f);
				Assert.False(system.IsReadyToDie());
				// By frame 49 the child is gone and the system reports that it is ready to die.
				Step(system, schedule, 34 * Frame, 49 * Frame);
				Assert.Empty(root.Childs);
				Assert.True(system.IsReadyToDie());
				// After Reset the generator template still has exactly one force field and one
				// command.
				system.Reset();
				Assert.Single(generator.ForceFields);
				Assert.Single(generator.Commands);
			}
			finally
			{
				Drawing.uninitialize();
			}
		}

		// The pen hands a stroke point (x, y) on the 640x360 frame to the stamp's system as
		// (x, 360 - y); the sprite drawn on the Direct3D stand-in (its vertices through the device's
		// world, view and projection, to target pixels) is centred at (x, y), the texture's top row up.
		[Fact]
		public unsafe void StrokePointDrawsTheStampSpriteCentredThereAndUpright()
		{
			Drawing.initialize(EngineTests.Window, 640, 360);
			try
			{
				var res = new ParticleEffectElementResource { Factory = new C_Factory() };
				res.AddTexture("ParticleEffectElement\\EffectPen_Star_Point.png");
				res.AddSpriteSequences("SEQ", "ParticleEffectElement\\EffectPen_Star_Point.png", 1, 256);
				var emitted = new C_Particle();
				emitted.Commands.Add(new FlipCom("SEQ", 0));
				emitted.Commands.Add(new AttachRefPosCom());
				res.Factory.AddParticle("EMT", emitted);
				var generator = new C_Particle();
				generator.Commands.Add(new GenerateCom("EMT", 0));
				res.Factory.AddParticle("GEN", generator);
				res.Factory.AddStamp("1_Stamps", "Star", "GEN", "star.png", false, 0.5);
				var system = new Particles(res.Factory);
				system.InstanceInfo.RefPos.x = 100;
				system.InstanceInfo.RefPos.y = 360 - 50;
				system.AddStamp("Star", 0);
				// Three Proc calls, at frames 0, 1 and 2.
				Step(system, new DrawSchedule(), 0, 2 * Frame);
				system.Draw(new DrawArg { RenderingTarget = new TargetTexture(640, 360, 640, 360, ColorFmt.A8R8G8B8) }, false);

				D3D9.Device device = D3D9.Dev(Drawing.D3D9_GetDevice());
				var top = new List<float[]>();
				var bottom = new List<float[]>();
				fixed (byte* data = device.StreamSource.Data)
				{
					for (int i = 0; i < 4; i++)
					{
						// Each of the four vertices starts with x, y, z; it goes through world,
						// view and projection as a row vector, component c summing p[r] × m[4r +
						// c]. The result is divided by w and mapped from -1..1 to 0..640 across
						// and 360..0 down; a fifth float of 0 marks the vertices of the texture's
						// top row.
						float* v = (float*)(data + i * device.StreamStride);
						float[] p = { v[0], v[1], v[2], 1 };
						foreach (D3D9.TransformType t in new[] { D3D9.TransformType.World, D3D9.TransformType.View, D3D9.TransformType.Projection })
						{
							NativeMatrix m = device.Transforms[t];
							var q = new float[4];
							for (int c = 0; c < 4; c++)
								q[c] = p[0] * m.m[c] + p[1] * m.m[4 + c] + p[2] * m.m[8 + c] + p[3] * m.m[12 + c];
							p = q;
						}
						(v[4] == 0 ? top : bottom).Add(new[] { (p[0] / p[3] + 1) * 320, (1 - p[1] / p[3]) * 180 });
					}
				}
				// The mean of the four corners is the sprite's centre, and the top row having the
				// smaller y means the sprite is upright.
				Assert.Equal(100f, (top[0][0] + top[1][0] + bottom[0][0] + bottom[1][0]) / 4, 2);
				Assert.Equal(50f, (top[0][1] + top[1][1] + bottom[0][1] + bottom[1][1]) / 4, 2);
				Assert.True(top[0][1] < bottom[0][1]);
			}
			finally
			{
				Drawing.uninitialize();
			}
		}

		[Fact]
		public void EasingCurves()
		{
			// At t = 0.5, Rigid gives 0, and so does an unknown name; Linear gives 0.5, Fast_Slow
			// 0.75, Slow_Fast 0.25 and Slow_Slow 0.5625.
			Assert.Equal(0f, new C_Easing("Rigid").Calc(0.5f));
			Assert.Equal(0f, new C_Easing("no such curve").Calc(0.5f));
			Assert.Equal(0.5f, new C_Easing("Linear").Calc(0.5f));
			Assert.Equal(0.75f, new C_Easing("Fast_Slow").Calc(0.5f));
			Assert.Equal(0.25f, new C_Easing("Slow_Fast").Calc(0.5f));
			Assert.Equal(0.5625f, new C_Easing("Slow_Slow").Calc(0.5f));
		}

		[Fact]
		public void KeyframeTracksHoldTheirEndsAndEaseBetween()
		{
			// Outside its keys the track holds its ends: 1 before 0 and 4 after 2 s. 1000 ns
			// barely moves the Slow_Fast segment off 1; halfway to 1 s it gives 1 + (0 − 1) × 0.25
			// = 0.75; the Rigid key holds 0 until 2 s.
			var f = new C_ParamFloat { { 0, new C_KeyFloat(1, "Slow_Fast") }, { Second, new C_KeyFloat(0, "Rigid") }, { 2 * Second, new C_KeyFloat(4, "Linear") } };
			Assert.Equal(1f, f.Calc(-1));
			Assert.Equal(1f, f.Calc(1000));
			Assert.Equal(0.75f, f.Calc(Second / 2));
			Assert.Equal(0f, f.Calc(Second + Second / 2));
			Assert.Equal(4f, f.Calc(3 * Second));

			var v = new C_ParamVector3();
			v.Add(0, new C_KeyVector3("Linear") { value = new Vector3(0, 0, 0) });
			v.Add(100, new C_KeyVector3("Rigid") { value = new Vector3(10, 20, 30) });
			v.Add(200, new C_KeyVector3("Linear") { value = new Vector3(0, 0, 0) });
			// Halfway along the Linear segment to (10, 20, 30) gives (5, 10, 15), and the Rigid
			// key at 100 holds (10, 20, 30) at 150.
			Vector3 half = v.Calc(50), held = v.Calc(150);
			Assert.Equal(new[] { 5f, 10f, 15f }, new[] { half.x, half.y, half.z });
			Assert.Equal(new[] { 10f, 20f, 30f }, new[] { held.x, held.y, held.z });

			// Strings hold the earlier key until the next key's exact time: "a" before 0 and at
			// 99, "b" from 100.
			var s = new C_ParamString { { 0, new C_KeyString("Linear") { value = "a" } }, { 100, new C_KeyString("Linear") { value = "b" } } };
			Assert.Equal("a", s.Calc(-1));
			Assert.Equal("a", s.Calc(99));
			Assert.Equal("b", s.Calc(100));
		}
	}
}
