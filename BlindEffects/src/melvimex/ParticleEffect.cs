/*
 * Builds a particle effect plugin: the constructor fills in the plugin's info and initializes it,
 * copies share the particle resource but get their own parameter list, drawing is handed to the
 * base class's procAndRender, and the icon is loaded from embedded XAML and PNG resources.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace melvimex
{
	sealed public partial class ParticleEffect : ParticleEffectElement
	{
		private ParticleEffectElementResource particleResource;

		public ParticleEffect() : base()
		{
			// Stays false if anything in the try throws, so the finally block disposes the base
			// before the exception propagates.
			bool initialized = false;
			try
			{
				Info.Name = ParticlePropertySetting.TextTitle;
				Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "Particle Effect Plugin";
				Info.CharCode = ParticlePropertySetting.CharCode;
				Info.MajorVersion = 1;
				Info.MinorVersion = 0;
				Info.BuildVersion = 0;
				Info.GroupName = MessageTable.get("textMenuEffect");
				initialize(false);
				initialized = true;
			}
			finally
			{
				if(!initialized)base.Dispose(true);
			}


		}

		void HookPlaceholderOne()
		{
		}
		void HookPlaceholderTwo()
		{
		}

		public override object deepCopy()
		{
			// The copy shares this instance's resource object but gets a deep copy of the
			// parameters.
			ParticleEffect newObject = new ParticleEffect();
			newObject.SetPluginResource(particleResource);
			newObject.ParamList = this.paramDeepCopy();
			return newObject;
		}

		public override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
			// Reports success whatever procAndRender did.
			this.procAndRender(input, output, info, DrawArg.DestColorOp.None, true);
			return true;
		}

		public override void SetPluginResource(PluginResource res)
		{
			// The cast throws if res is any other resource type; the field is kept so deepCopy can
			// pass the same resource on.
			ParticleEffectElementResource mth = (ParticleEffectElementResource)res;
			particleResource = mth;
			base.setParticleEffectPluginResource(mth, false);
		}
		public override System.Windows.UIElement CreateIcon()
		{
			try
			{
				System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				System.Windows.FrameworkElement myFrameworkElement;
				using(System.IO.StreamReader myIOS = new System.IO.StreamReader(myAssembly.GetManifestResourceStream("Particle.xaml"), System.Text.Encoding.UTF8))
				{
					myFrameworkElement = (System.Windows.FrameworkElement)System.Windows.Markup.XamlReader.Load(myIOS.BaseStream);
				}
				System.Windows.Controls.Image image = (System.Windows.Controls.Image)myFrameworkElement.FindName("image");
				// The PNG is set only when the XAML names an element "image"; OnLoad caching lets
				// the stream close right after.
				if(image != null)
				{
					using(System.IO.Stream pngStream = myAssembly.GetManifestResourceStream("decosta.png"))
					{
						System.Windows.Media.Imaging.BitmapFrame imageSource = System.Windows.Media.Imaging.BitmapFrame.Create(pngStream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
						image.Source = imageSource;
					}
				}
				return myFrameworkElement;

			}
			catch(Exception ex)
			{
				// Logs and asserts, then rethrows the original exception.
				Debug.Log("Error accessing resources!" + ex.Message);
				Debug.DebugAssert(false);
				throw;
			}
		}

		/// <summary>
		/// Both branches only forward the disposing flag to the base.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if(disposing)
			{
				try
				{
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

	}

}
