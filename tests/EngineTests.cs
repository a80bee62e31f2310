/*
 * Exercises the playback engine against a Direct3D 9 device whose recorded state the tests read
 * back: start-up and shutdown, device loss and reset, drawing, texture upload and read-back in
 * RGB, YV12 and NV12, export through two encoders, path and cache-file helpers, factory ordering,
 * GPU screening and cut lists. Tests that need the engine run inside WithEngine, and tests that
 * need only the device run inside OnDevice; both tear down in finally, so each test starts with no
 * device. The enc alias reaches the encoder types of a separately referenced assembly. The
 * "Drawing" collection makes xUnit run these tests one at a time, never alongside another test of
 * that collection, because they share the process-wide device and the engine's static state.
 */
extern alias enc;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using AudioPlayback;
using Xunit;

namespace Tests
{
	[Collection("Drawing")]
	public class EngineTests
	{
		// the device's and the sound output's window, as the host gives one: hidden, the tests' own
		internal static readonly IntPtr Window = new System.Windows.Forms.Form().Handle;

		// starts the engine as far as Mono goes (its plug-in scan meets the engine's WPF types)
		internal static void WithEngine(Action test)
		{
			// Only this exception is swallowed, so any other start-up failure still fails the
			// test.
			try { Engine.initialize(Window); }
			catch (ReflectionTypeLoadException) { }
			// The finally runs uninitialize even when the test throws;
			// StartUpMakesDeviceResourcesSoundOutAndFallBackTypes checks that the device pointer
			// is zero afterwards.
			try { test(); }
			finally { Engine.uninitialize(); }
		}

		/// <summary>
		/// Brings up the drawing device alone, 64 by 48, without Engine.initialize, and releases it
		/// whatever the test does.
		/// </summary>
		static void OnDevice(Action test)
		{
			Drawing.initialize(Window, 64, 48);
			try { test(); }
			finally { Drawing.uninitialize(); }
		}

		/// <summary>
		/// Each helper wraps whatever native pointer the engine holds at the moment of the call, so
		/// calling again after a device reset yields the new object.
		/// </summary>
		static unsafe D3D9.Device Device { get { return D3D9.Dev(Drawing.D3D9_GetDevice()); } }
		static unsafe D3D9.Surface Pixels(IRenderTarget target) { return D3D9.Get<D3D9.Surface>(target.D3D9_GetSurface()); }
		static unsafe D3D9.Texture Native(Texture texture) { return D3D9.Get<D3D9.Texture>(texture.D3D9_GetTexture()); }

		/// <summary>
		/// The 0xFF prefill makes every byte that copySurface writes as 0 stand out from one it
		/// left alone; callers pass 16 × 8 × 4 = 512 bytes for A8R8G8B8 and 16 × 8 × 1.5 = 192 for
		/// the twelve-bit YV12 and NV12.
		/// </summary>
		static unsafe byte[] Copy(SystemMemorySurface surface, int size)
		{
			byte[] buffer = Enumerable.Repeat((byte)0xFF, size).ToArray();
			fixed (byte* p = buffer) { surface.copySurface(p, size); }
			return buffer;
		}

		[Fact]
		public void StartCommandsReportTheWpfLoadFailure()
		{
			// With no engine started, each start command's reply begins with its own first
			// argument followed by the WPF message.
			foreach (string[] args in new[] { new[] { "plugins" }, new[] { "render", "clip.mp4" }, new[] { "play", "1", "clip.mp4" } })
				Assert.StartsWith(args[0] + ": the engine needs WPF, which does not load here: ", StartTests.Run(1, args));
			// None of the three commands leaves a device behind.
			Assert.Equal(IntPtr.Zero, Drawing.D3D9_GetDeviceIntPtr());
		}

		[Fact]
		public void StartUpMakesDeviceResourcesSoundOutAndFallBackTypes()
		{
			WithEngine(() =>
			{
				Assert.NotEqual(IntPtr.Zero, Drawing.D3D9_GetDeviceIntPtr());
				Assert.NotNull(Engine.resource.psRGBtoY);
				Assert.Equal(32, Engine.getSoundOutAudioSetting().bitPerSample);
				// Fall-back types match by extension whatever the case: .MOV, .m4v and .M4A are
				// fall-back types, .mp4 is not, and no type is forced until
				// setForceFallBackFileType adds one.
				Assert.True(Engine.isFallBackVideoFileType("a.MOV") && Engine.isFallBackVideoFileType("a.m4v") && Engine.isFallBackAudioFileType("a.M4A"));
				Assert.False(Engine.isFallBackVideoFileType("a.mp4") || Engine.isForceFallBackFileType("a.mov"));
				// Adding .MOV and then .mov, then removing .Mov only once, leaves .mov unforced,
				// so case variants are one entry and are not counted twice.
				Engine.setForceFallBackFileType(".MOV", true);
				Engine.setForceFallBackFileType(".mov", true);
				Assert.True(Engine.isForceFallBackFileType("clip.Mov"));
				Engine.setForceFallBackFileType(".Mov", false);
				Assert.False(Engine.isForceFallBackFileType("clip.mov"));
			});
			// Once WithEngine returns, the device is gone again.
			Assert.Equal(IntPtr.Zero, Drawing.D3D9_GetDeviceIntPtr());
		}

		// The start loads FXFile/AlphaMode.fxo and the logos; it makes the transitions (each kept once
		// made; the ones made before are forgotten here) from the program's folder, where their relative
		// paths lead, whatever the user's, and goes back to the user's. The graph's level correction
		// (Graph needs WPF, so its path is named here) loads its file from there too.
		[Fact]
		public void StartMakesEveryTransitionFromTheProgramFolder()
		{
			WithEngine(() =>
			{
				string user = Environment.CurrentDirectory, elsewhere = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvimex-user")).FullName;
				Environment.CurrentDirectory = elsewhere;
				try
				{
					foreach (TransitionData data in TransitionData.In.Concat(TransitionData.Out))
					{
						// Takes the target of each TransitionData's private _transition delegate,
						// whose base class keeps made transitions in private ITransition fields;
						// nulling those fields makes LoadEngineEffects build every transition anew
						// instead of returning one that an earlier test cached.
						object provider = ((Func<ITransition>)typeof(TransitionData).GetField("_transition", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(data)).Target;
						foreach (FieldInfo kept in provider.GetType().BaseType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(ITransition)))
							kept.SetValue(provider, null);
					}
					melvimex.Plugins.LoadEngineEffects();
					// The current directory must be back at the temporary one the test chose, not
					// the program folder the transitions were loaded from.
					Assert.Equal(elsewhere, Environment.CurrentDirectory);
					foreach (TransitionData data in TransitionData.In.Concat(TransitionData.Out))
						Assert.NotNull(data.Transition);
				}
				finally { Environment.CurrentDirectory = user; }
				// It runs after the user's directory is restored, with an absolute path; disposing
				// it at once shows that only a successful load matters.
				new DrawingEffect(Path.Combine(Engine.getExeDirPath(), "FXFile", "LevelCorrection.fxo")).Dispose();
			});
		}

		[Fact]
		public void LostDeviceIsResetAndItsResourcesMadeAgain()
		{
			WithEngine(() =>
			{
				using (TargetTexture texture = new TargetTexture(8, 8, 8, 8))
				{
					D3D9.Surface before = Pixels(texture);
					// LoseDevice puts the device into the lost state; verifyDevice then resets it
					// and remakes the texture's surface, which is why Pixels returns a different
					// object that keeps the 8-pixel width.
					unsafe { D3D9.LoseDevice(Drawing.D3D9_GetDevice()); }
					Assert.True(Engine.isDeviceLost());
					Assert.True(Engine.verifyDevice());
					Assert.False(Engine.isDeviceLost());
					Assert.NotSame(before, Pixels(texture));
					Assert.Equal(8, Pixels(texture).Width);
				}
			});
		}

		[Fact]
		public void PathHelpersAndCacheFileNames()
		{
			// The plug-in path is the exe folder's plugins subfolder with a trailing separator.
			Assert.Equal(Path.Combine(Engine.getExeDirPath(), "plugins") + Path.DirectorySeparatorChar, Engine.getPluginDirPath());
			string path = Environment.GetEnvironmentVariable("PATH");
			try
			{
				// SetDllDir puts the codec folder and then the plug-in folder at the front of
				// PATH; the finally restores the process PATH for later tests.
				Engine.SetDllDir();
				Assert.Equal(new[] { Engine.getCodecDirPath(), Engine.getPluginDirPath() },
					Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Take(2));
			}
			finally { Environment.SetEnvironmentVariable("PATH", path); }

			string dir = Path.Combine(Path.GetTempPath(), "melvimex-cache-test");
			Directory.CreateDirectory(dir);
			Engine.setCashDir(dir);
			string photo = Path.Combine(dir, "Photo.JPEG");
			File.WriteAllText(photo, "abc");
			// The cache name sits in the cache folder and is 32 lowercase hex digits, then
			// .dravonia, then an extension picked from the picture type: .jpg for a .JPEG source,
			// .png for a .bmp one.
			string name = Engine.getCashFilePath(photo);
			Assert.Equal(dir, Path.GetDirectoryName(name));
			Assert.Matches("^[0-9a-f]{32}\\.dravonia\\.jpg$", Path.GetFileName(name));
			// Asking twice gives the same name, but appending one byte changes it, so the name
			// follows something the append alters, such as size or content, and not the path
			// alone.
			Assert.Equal(name, Engine.getCashFilePath(photo));
			File.AppendAllText(photo, "d");
			Assert.NotEqual(name, Engine.getCashFilePath(photo));
			string bitmap = Path.Combine(dir, "a.bmp");
			File.WriteAllText(bitmap, "abc");
			Assert.EndsWith(".dravonia.png", Engine.getCashFilePath(bitmap));
			// two pictures of one size named in letters outside ASCII
			string[] named = { Path.Combine(dir, "写真.png"), Path.Combine(dir, "画像.png") };
			// Both files hold the same three bytes, so distinct cache names can come only from the
			// non-ASCII file names.
			foreach (string picture in named) File.WriteAllText(picture, "abc");
			Assert.NotEqual(Engine.getCashFilePath(named[0]), Engine.getCashFilePath(named[1]));
		}

		[Fact]
		public unsafe void DrawArgGoesToTheDeviceAndOnlyReplacingDrawsClear()
		{
			OnDevice(() =>
			{
				using (TargetTexture target = new TargetTexture(4, 4, 4, 4))
				using (TargetTexture a = new TargetTexture(4, 4, 4, 4))
				using (TargetTexture b = new TargetTexture(4, 4, 4, 4))
				using (Vertex vertex = Drawing.CreateRectVertex(1, 4, 4))
				{
					// In memory the first byte of 0xFF102030 is its lowest, 0x30, which the
					// asserts below read.
					Drawing.clearRenderTarget(target, 0xFF102030);
					// Texture0 fills sampler 0 and Textures[1] fills sampler 1; the null at index
					// 0 of Textures does not displace Texture0, as the stage 0 assert shows.
					DrawArg arg = new DrawArg { RenderingTarget = target, Vertex = vertex, Texture0 = a, Textures = new List<Texture> { null, b },
						TextureFilter = TextureFiltering.Linear, destColorOp = DrawArg.DestColorOp.PreMulAlpha };
					Drawing.Draw(arg);
					// A PreMulAlpha draw blends onto the target without clearing it, so the
					// cleared 0x30 stays; it also sets the destination blend state to 6 and
					// sampler 1's magnification filter to 2 for Linear.
					Assert.Equal(0x30, Pixels(target).Bits[0]);
					Assert.Same(Native(a), Device.LastDraw.Textures[0]);
					Assert.Same(Native(b), Device.LastDraw.Textures[1]);
					Assert.Equal(6u, D3D9.GetRenderState(Drawing.D3D9_GetDevice(), D3D9.RenderState.DestBlend));
					Assert.Equal(2u, D3D9.GetSamplerState(Drawing.D3D9_GetDevice(), 1, D3D9.SamplerState.MagFilter));
					// With DestColorOp.None the draw replaces the target, clearing it first, so
					// the first byte drops to 0.
					arg.destColorOp = DrawArg.DestColorOp.None;
					Drawing.Draw(arg);
					Assert.Equal(0, Pixels(target).Bits[0]);
				}
			});
		}

		[Fact]
		public void CycleTargetTradesItsTwoTextures()
		{
			OnDevice(() =>
			{
				TargetTexture first, second;
				using (CycleTarget cycle = new CycleTarget(4, 4))
				{
					first = cycle.GetTargetTexture();
					second = cycle.GetRefTexture();
					Assert.NotSame(first, second);
					// Cycle swaps the target and reference textures; Reset puts them back in the
					// order they had after construction.
					cycle.Cycle();
					Assert.Same(second, cycle.GetTargetTexture());
					Assert.Same(first, cycle.GetRefTexture());
					cycle.Reset();
					Assert.Same(first, cycle.GetTargetTexture());
				}
				// Disposing the CycleTarget released the first texture's surface as well.
				Assert.Equal(IntPtr.Zero, first.D3D9_GetSurfaceIntPtr());
			});
		}

		[Fact]
		public unsafe void TexturesUploadAndReadBackAsRgbYv12AndNv12()
		{
			WithEngine(() =>
			{
				using (DynamicTexture upload = new DynamicTexture(2, 2, ColorFmt.A8R8G8B8))
				{
					// Bytes 0 to 23 go in with a 12-byte source pitch and 2 rows; the 2-pixel-wide
					// texture's rows are 8 bytes, so byte 8 starts its second row and holds source
					// byte 12, not 8.
					sbyte[] rows = Enumerable.Range(0, 24).Select(i => (sbyte)i).ToArray();
					fixed (sbyte* p = rows) { upload.Transfer(p, 12, 2); }
					Assert.Equal(12, Native(upload).Level0.Bits[8]);
				}
				using (TargetTexture target = new TargetTexture(16, 8, 16, 8))
				{
					Drawing.clearRenderTarget(target, 0x80402010);
					// 0x80402010 reads back in memory order as 10 20 40 80, lowest byte first.
					Assert.Equal(new byte[] { 0x10, 0x20, 0x40, 0x80 }, Copy(target.GetResultSysSurface(null, ColorFmt.A8R8G8B8), 512).Take(4));

					SystemMemorySurface yv12 = target.GetResultSysSurface(null, ColorFmt.YV12);
					Assert.IsType<SystemMemorySurfaceYV12>(yv12);
					// Passing a YV12 surface back in returns that same object, so one read-back
					// surface can serve every frame.
					Assert.Same(yv12, target.GetResultSysSurface(yv12, ColorFmt.YV12));
					// All 192 bytes were overwritten with 0, replacing Copy's 0xFF prefill, so the
					// surface spans the Y, U and V data.
					Assert.All(Copy(yv12, 192), value => Assert.Equal(0, value));
					// The conversion draw's first shader constant is -3/16 for the 16-pixel width,
					// and constants 16 to 18 hold 0.439, -0.368 and -0.071.
					Assert.Equal(new[] { -3f / 16, 0f, 0f, 0f }, Device.LastDraw.PixelShaderConstants.Take(4));
					Assert.Equal(new[] { 0.439f, -0.368f, -0.071f }, Device.LastDraw.PixelShaderConstants.Skip(16).Take(3));

					// Asking for NV12 while handing over a YV12 surface yields a new NV12 surface
					// rather than reusing the one of the other format.
					SystemMemorySurface nv12 = target.GetResultSysSurface(yv12, ColorFmt.NV12);
					Assert.IsType<SystemMemorySurfaceNV12>(nv12);
					Assert.All(Copy(nv12, 192), value => Assert.Equal(0, value));
					Assert.Equal(128f / 255f, Device.LastDraw.PixelShaderConstants[11]);
				}
			});
		}

		/// <summary>
		/// Export's encoder side: the rendered picture reaches the NV encoder as YUY2 and the Intel
		/// ones as UYVY, two bytes a pixel, from the Y and the U, V planes converted on the device
		/// (U, V pairs for each row: the plane has the picture's height; the stand-in draws nothing,
		/// so the planes hold 0, not the picture's RGB).
		/// </summary>
		[Fact]
		public unsafe void ExportReadsThePictureBackAsYuy2AndUyvy()
		{
			// Each encoder is configured before use; the number paired with it is how many
			// newline-ended header lines precede the samples in the file its writer produces.
			var nv = new enc::MediaEncoders.DShowNvEncoder();
			nv.setProfile(true, true, enc::MediaEncoders.NvCodecType.H264);
			var intel = new enc::MediaEncoders.DShowIntelMSDKMP4Encoder();
			intel.configure(1, 4000, 6000, 2, true);
			foreach (var (encoder, headerLines) in new (IEncoder, int)[] { (nv, 2), (intel, 1) })
			{
				string path = Path.GetTempFileName();
				// Each encoder gets a fresh engine and its own temp file; the feed is disposed
				// inside WithEngine, before the engine stops, so the file is complete when it is
				// read below.
				WithEngine(() =>
				{
					using (TargetTexture target = new TargetTexture(16, 8, 16, 8))
					using (var feed = new melvimex.EncoderFeed(encoder, path, 16, 8, 30, 2, 48000))
					{
						Drawing.clearRenderTarget(target, 0xFF336699);
						feed.Write(true, target, false, null);
						feed.Write(true, target, false, null);
						// Two frames are written, and the last conversion draw targets the
						// picture's 8 rows.
						Assert.Equal(8, Device.LastDraw.RenderTarget.Height);
					}
				});
				// the File Writer's samples after the header lines: stream, start, stop, length, bytes
				using (var reader = new BinaryReader(File.OpenRead(path)))
				{
					// Counts newline bytes until headerLines of them have passed; the samples
					// begin right after.
					for (int n = 0; n < headerLines; ) if (reader.ReadByte() == '\n') n++;
					// Skips the 20 bytes before each Int32 length and reads that many bytes; each
					// of the two frames must be 16 × 8 × 2 = 256 zero bytes.
					byte[][] frames = Enumerable.Range(0, 2).Select(_ => { reader.ReadBytes(20); return reader.ReadBytes(reader.ReadInt32()); }).ToArray();
					Assert.All(frames, frame => Assert.Equal(Enumerable.Repeat((byte)0, 16 * 8 * 2), frame));
				}
				File.Delete(path);
			}
		}

		[Fact]
		public void FactoryComparerPutsTheHigherPriorityFirst()
		{
			// the factories' constructors make a plug-in instance (WPF); their priorities are set here
			Func<int, int, FileSourcePluginFactory> factory = (priority, integrated) =>
			{
				// GetUninitializedObject skips the constructor, so no plug-in instance is made and
				// every field other than the two set here keeps its default.
				var f = (FileSourcePluginFactory)FormatterServices.GetUninitializedObject(typeof(FileSourcePluginFactory));
				f.priority = priority;
				f.integratedCodecPriority = integrated;
				return f;
			};
			var list = new List<FileSourcePluginFactory> { factory(1, 5), factory(3, 0), factory(2, 9) };
			// With false the comparer orders by priority, highest first (3, 2, 1); with true it
			// orders by integratedCodecPriority, highest first (9, 5, 0).
			list.Sort(new FileSourcePluginFactoryComparer(false));
			Assert.Equal(new[] { 3, 2, 1 }, list.Select(f => f.priority));
			list.Sort(new FileSourcePluginFactoryComparer(true));
			Assert.Equal(new[] { 9, 5, 0 }, list.Select(f => f.integratedCodecPriority));
		}

		[Fact]
		public void GpuBlacklistTakesListedDevicesAndUnknownVendors()
		{
			// Before any description is set, the GPU is not poor. Once described, device 0x2a42
			// under vendor 0x8086 is poor and 0x0166 is not; under 0x10de, 0x0166 passes and 0x7e1
			// is poor; the unlisted vendor 0x1234 is poor whatever the device.
			DrawingGPUInfo gpu = new DrawingGPUInfo { vendorId = 0x8086, deviceId = 0x2a42 };
			Assert.False(gpu.isPoorGPU);
			gpu.description = "GPU";
			Assert.True(gpu.isPoorGPU);
			gpu.deviceId = 0x0166;
			Assert.False(gpu.isPoorGPU);
			gpu.vendorId = 0x10de;
			Assert.False(gpu.isPoorGPU);
			gpu.deviceId = 0x7e1;
			Assert.True(gpu.isPoorGPU);
			gpu.vendorId = 0x1234;
			Assert.True(gpu.isPoorGPU);
		}

		[Fact]
		public void CutListInsertsMergesCutsAndMovesPoints()
		{
			CutList cuts = new CutList();
			// Two play ranges, 100 to 200 and 300 to 400: 150 plays, while 50 and 250 do not.
			cuts.insertCut(100, 200, true);
			cuts.insertCut(300, 400, true);
			Assert.True(cuts.isPlayTime(150));
			Assert.False(cuts.isPlayTime(250) || cuts.isPlayTime(50));
			// 150 to 350 overlaps both ranges and merges them into one, 100 to 400, so two points
			// remain; the indexer reads out points and get_inPoint reads in points.
			cuts.insertCut(150, 350, true);
			Assert.Equal(new long[] { 2, 100, 400 }, new[] { cuts.countPoint, cuts.get_inPoint(0), cuts[0] });
			// Inserting with false cuts 200 to 300 back out, leaving 100 to 200 and 300 to 400,
			// four points.
			cuts.insertCut(200, 300, false);
			Assert.Equal(new long[] { 4, 300, 400 }, new[] { cuts.countPoint, cuts.get_inPoint(1), cuts[1] });
			// After the moves the ranges are 100 to 180 and 250 to 400; removing the first leaves
			// 250 as the first in point.
			cuts.moveInPoint(1, 250);
			cuts.moveOutPoint(0, 180);
			Assert.Equal(new long[] { 180, 250 }, new[] { cuts[0], cuts.get_inPoint(1) });
			cuts.removeCut(0);
			Assert.Equal(250, cuts.firstIn);
		}
	}
}
