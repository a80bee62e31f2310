using System;
using System.IO;
using System.Runtime.CompilerServices;
using AudioPlayback;
using Xunit;

namespace Tests
{
	// The effects (007) are Elements and need WPF; this checks what they rest on.
	[Collection("Drawing")]
	public class EffectTests
	{
		static string Here([CallerFilePath] string path = "") { return path; }

		// Brightness and ColorChange build their PixelShaderHLSL from a shader file they name.
		[Fact]
		public void HlslShaderIsReadFromTheFileTheEffectNames()
		{
			string plugins = Path.Combine(Path.GetDirectoryName(Here()), "..", "BlindEffects", "plugins");
			Drawing.initialize(EngineTests.Window, 64, 48);
			try
			{
				using (PixelShaderHLSL shader = new PixelShaderHLSL(Path.Combine(plugins, "Brightness.fx")))
				{
					shader.SetFloat("contrast", 0.25f);
				}
				Assert.ThrowsAny<Exception>(() => new PixelShaderHLSL(Path.Combine(plugins, "Missing.fx")));
			}
			finally { Drawing.uninitialize(); }
		}
	}
}
