using System;
using System.IO;
using System.Runtime.CompilerServices;
using AudioPlayback;
using Xunit;

namespace Tests
{
	// The effects (007) are Elements and need WPF; these check what they rest on.
	[Collection("Drawing")]
	public class EffectTests
	{
		// EffectElement.ControlInstanceResource creates an effect's resources again only in state
		// None, and draws it only in Created: the states the plug-ins leave behind must be those.
		[Fact]
		public void PluginResourceStatesLetTheEngineCreateEffectsAgain()
		{
			Assert.All(new[] { ResourceState.Nothing, ResourceState.Released, ResourceState.NEW, ResourceState.EMPTY, ResourceState.Empty, ResourceState.NotResource },
				s => Assert.Equal(ResourceState.None, s));
			Assert.All(new[] { ResourceState.Active, ResourceState.OPEN, ResourceState.READY, ResourceState.Loaded, ResourceState.Resourced },
				s => Assert.Equal(ResourceState.Created, s));
		}

		static string Here([CallerFilePath] string path = "") { return path; }

		// Brightness and ColorChange build their PixelShaderHLSL from a shader file they name.
		[Fact]
		public void HlslShaderIsReadFromTheFileTheEffectNames()
		{
			string plugins = Path.Combine(Path.GetDirectoryName(Here()), "..", "007_BlindEffects", "plugins");
			Drawing.initialize(IntPtr.Zero, 64, 48);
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
