/*
 * Adjusts brightness and contrast by running one HLSL pixel shader over the source frame, drawn
 * onto a rectangle vertex the size of the source. CreatePluginResource builds the shader once, and
 * SetPluginResource hands that resource to every instance and deep copy. Each instance owns its
 * own vertex: OnCreateInstanceResource creates it, onSourceResized rebuilds it and
 * OnClearInstanceResource releases it. OnDraw samples the two animated parameters at the render
 * time, writes them into the shared shader and draws input into output.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BlindEffects
{ 
	[EffectElementPriorityAttribute(102.0)]
	[EffectElementCategoryAttribute(EffectElementCategoryKey.Color)]
	public sealed class BrightnessEffect : SimpleParticleEffectElement
	{
		/// <summary>
		/// OnDraw dereferences this without a check, so SetPluginResource must run before any draw.
		/// </summary>
		private BrightnessEffectResource resource_;
		/// <summary>
		/// Null until OnCreateInstanceResource runs and null again after OnClearInstanceResource;
		/// OnDraw passes it to the draw as it is.
		/// </summary>
		private Vertex drawingVertex_ = null;

		/// <summary>
		/// The old vertex is disposed before the new one is built, so repeated resizes never hold
		/// two rectangles.
		/// </summary>
		protected sealed override void onSourceResized(int width, int height)
        {
			releaseDrawingRelatedManagedResources();
			createDrawingRelatedManagedResources(width, height);
			base.onSourceResized(width, height);
		}

		private void createDrawingRelatedManagedResources(int width, int height)
        {
			drawingVertex_ = Drawing.CreateRectVertex(VertexType.RgbaPlusUv, width, height);
        }

		private void releaseDrawingRelatedManagedResources()
        {
			if (drawingVertex_ != null)
            {
				drawingVertex_.Dispose();
				drawingVertex_ = null;
            }
        }

		/// <summary>
		/// The order of the adds fixes the indices: OnDraw reads contrast as ParamList[0] and
		/// brightness as ParamList[1], so inserting a parameter ahead of them changes what the
		/// shader receives.
		/// </summary>
		public BrightnessEffect() : base()
		{
			try
			{
				Info.Name = MessageTable.get("textBrightnessEffectTitle");
				Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "Brightness Effect Plugin";
				Info.CharCode = "DravoNia.Brightness";
				Info.MajorVersion = 1U;
				Info.MinorVersion = 0U;
				Info.BuildVersion = 0U;
				Info.GroupName = MessageTable.get("textMenuEffect");

				ParamDouble paramContrast = new ParamDouble(MessageTable.get("textBrightnessEffectContrast"), "Contrast", 0.5, -0.5, 0.0);
				paramContrast.AnimationIsEnable = true;
				paramContrast.isPercentValue = true;
				ParamList.Add(paramContrast);

				ParamDouble paramBrighness = new ParamDouble(MessageTable.get("textBrightnessEffectTitle"), "Brightness", 3, 0.0, 1.0);
				paramBrighness.AnimationIsEnable = true;
				paramBrighness.isPercentValue = true;
				ParamList.Add(paramBrighness);

				initialize();
			}
			catch
			{
				// Releases whatever the base constructor and initialize acquired, then rethrows,
				// so a failed construction leaves nothing allocated.
				base.Dispose(true);
				throw;
			}
		}

		private void releaseManagedObjectResource()
        {
		
        }
		
		private void releaseUnmanagedObjectResource()
        {
		
        }

		/// <summary>
		/// The new instance runs the full constructor, then takes this instance's resource object
		/// instead of building its own shader, and swaps in the list returned by paramDeepCopy.
		/// </summary>
		public sealed override object deepCopy()
		{
		
			BrightnessEffect newEffect = new BrightnessEffect();
			newEffect.SetPluginResource(resource_);
			newEffect.ParamList = paramDeepCopy();
			
			return (object)newEffect;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
			
			DrawArg da = new DrawArg();
			
			// The values are written just before Draw because the shader object is shared, and
			// other instances overwrite them during their own draws.
			float contrast = (float) ((ParamDouble) ParamList[0]).GetValue(info.renderTime);			
			resource_.ColorShader.SetFloat("contrast", contrast);
			
			// The brightness parameter reaches the shader under the name "bias".
			float bias = (float) ((ParamDouble) ParamList[1]).GetValue(info.renderTime);			
			resource_.ColorShader.SetFloat("bias", bias);	
			
			da.Vertex = drawingVertex_;
			da.RenderingTarget = output;
			da.Texture0 = input;
			da.PixelShader = resource_.ColorShader;

			Drawing.Draw(da);
			return true;			
		}


		public sealed override PluginResource CreatePluginResource()
		{
			BrightnessEffectResource res = new BrightnessEffectResource();
			
			// The shader path is relative, so it depends on the current directory, which is reset
			// first.
			Engine.resetCurrentDir();
			res.ColorShader = new PixelShaderHLSL("plugins\\Brightness.fx");
			
			createParticleEffectPluginResource(res);
			return (PluginResource) res;		
		}

		public sealed override void SetPluginResource(PluginResource res) 
		{
			BrightnessEffectResource bres = (BrightnessEffectResource) res;
			resource_ = bres;
			
			base.SetPluginResource(bres);		
		}
		
		/// <summary>
		/// The vertex is built from the source element's current size before the base class creates
		/// its own instance resources.
		/// </summary>
		public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
		{
			createDrawingRelatedManagedResources(SourceElement.Width, SourceElement.Height);

			base.OnCreateInstanceResource(schd, setting);
			InstanceResourceState = ResourceState.Created;
		}
		
		public sealed override void OnClearInstanceResource()
		{
			releaseDrawingRelatedManagedResources();
			
			base.OnClearInstanceResource();
			InstanceResourceState = ResourceState.Released;
		}

		/// <summary>
		/// The menu icon is an embedded XAML layout; if the layout has an element named "image", an
		/// embedded PNG becomes its source, otherwise the layout is returned without a picture.
		/// </summary>
		public sealed override System.Windows.UIElement CreateIcon()
		{
			try
			{
				Assembly	assembly;
				StreamReader sr;
				FrameworkElement elm;
				
				assembly = Assembly.GetExecutingAssembly();
				using (sr = new StreamReader(assembly.GetManifestResourceStream("Brightness.xaml"), Encoding.UTF8))
				{
					elm = (FrameworkElement) XamlReader.Load(sr.BaseStream);
				}

				Image image = (Image) elm.FindName("image");
				if(image != null)
				{
					using (Stream pngStream = assembly.GetManifestResourceStream("brightness.png"))
					{
						BitmapFrame mFrame = BitmapFrame.Create(pngStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
						image.Source = (ImageSource)mFrame;
					}
				}

				return (UIElement) elm;
			}
			catch (Exception ex)
			{
				// A failure such as a missing manifest resource is logged and asserted, then
				// rethrown to the caller.
				Debug.Log("Error accessing resources!" + ex.Message);
				Debug.DebugAssert(false);
				throw;
			}
		}

		/// <summary>
		/// Each branch runs its local cleanup, then calls base.Dispose in a finally block so the
		/// base cleanup runs even when the local step throws.
		/// </summary>
		protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
			if (disposing)
			{
				try
				{
					releaseManagedObjectResource();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
			else
			{
				try
				{
					releaseUnmanagedObjectResource();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
        }
	}
}
