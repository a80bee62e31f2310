/*
 * Shifts the hue and saturation of the source frame with an HLSL shader loaded from
 * ColorChange.fx. CreatePluginResource builds the shader once, and SetPluginResource shares it
 * with every instance and deep copy. Each instance keeps its own rectangle vertex that matches the
 * source size and is rebuilt on resize. At draw time the two animated parameters are sampled,
 * written into the shader together with a fixed value of zero, and the input is drawn into the
 * output.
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
	/// <summary>
	/// Every holder of this object uses the same shader, so its float values are whatever the most
	/// recent OnDraw wrote.
	/// </summary>
	public sealed class ColorChangeEffectResource : ParticleEffectElementResource
	{
		public PixelShaderHLSL ColorShader;

		public ColorChangeEffectResource() { }
	}

	[EffectElementCategoryAttribute(EffectElementCategoryKey.Color)]
	[EffectElementPriorityAttribute(101.0)]
	public sealed class ColorChangeEffect : SimpleParticleEffectElement
	{
		private ColorChangeEffectResource resource_;
		/// <summary>
		/// Created in OnCreateInstanceResource, replaced in onSourceResized and disposed in
		/// OnClearInstanceResource; null outside that span.
		/// </summary>
		private Vertex drawingVertex_ = null;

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
		/// OnDraw reads Hue as ParamList[0] and Saturation as ParamList[1] by position, so these
		/// two must stay first and in this order.
		/// </summary>
		public ColorChangeEffect() : base()
		{
			try
			{
				Info.Name = MessageTable.get("textColorChangeEffectTitle");
				Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "ColorChange Effect Plugin";
				Info.CharCode = "DravoNia.ColorChange";
				Info.MajorVersion = 1U;
				Info.MinorVersion = 0U;
				Info.BuildVersion = 0U;
				Info.GroupName = MessageTable.get("textMenuEffect");

				ParamDouble param1 = new ParamDouble(MessageTable.get("textColorChangeEffectHue"), "Hue", 1.0,  0.0, 0.0);
				param1.AnimationIsEnable = true;
				ParamList.Add(param1);

				ParamDouble param2 = new ParamDouble(MessageTable.get("textColorChangeEffectSaturation"), "Saturation", 1.0,  -1.0, 0.0);
				param2.AnimationIsEnable = true;
				ParamList.Add(param2);

				initialize();
			}
			catch
			{
				// Base resources are released before the exception is rethrown, so a failed
				// constructor leaves nothing held.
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
		/// The copy shares this instance's shader resource instead of loading the file again, and
		/// takes the parameter list returned by paramDeepCopy.
		/// </summary>
		public sealed override object deepCopy()
		{
		
			ColorChangeEffect newEffect = new ColorChangeEffect();
			newEffect.SetPluginResource(resource_);
			newEffect.ParamList = paramDeepCopy();
			
			return (object)newEffect;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
			DrawArg da = new DrawArg();

			// Read by index rather than by name.
			ParamDouble param1 = ((ParamDouble)ParamList[0]);
			ParamDouble param2 = ((ParamDouble)ParamList[1]);

			// param to float
			float vH = (float)param1.GetValue(info.renderTime);
			float vSat = (float)param2.GetValue(info.renderTime);

			resource_.ColorShader.SetFloat("hue", vH);
			resource_.ColorShader.SetFloat("saturation", vSat);
			// The value term is always 0; only hue and saturation come from parameters.
			resource_.ColorShader.SetFloat("value", 0.0f);

			da.Vertex = drawingVertex_;
			da.RenderingTarget = output;
			da.Texture0 = input;
			da.PixelShader = resource_.ColorShader;
			
			Drawing.Draw(da);
			return true;			
		}

		
		public sealed override PluginResource CreatePluginResource()
		{
			ColorChangeEffectResource res = new ColorChangeEffectResource();

			// ColorChange.fx is given as a relative path, so the current directory is reset before
			// the shader is loaded.
			Engine.resetCurrentDir();
			res.ColorShader = new PixelShaderHLSL("plugins\\ColorChange.fx");

			createParticleEffectPluginResource(res);
			return (PluginResource) res;				
		}

		public sealed override void SetPluginResource(PluginResource res) 
		{
			ColorChangeEffectResource bres = (ColorChangeEffectResource) res;
			resource_ = bres;
			
			base.SetPluginResource(bres);		
		}
        /// <summary>
        /// The vertex is sized to the source element before the base class creates its resources,
        /// and the state is marked created after that.
        /// </summary>
        public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
		{
			createDrawingRelatedManagedResources(SourceElement.Width, SourceElement.Height);

			base.OnCreateInstanceResource(schd, setting);
			InstanceResourceState = ResourceState.Created;
		}
		
		/// <summary>
		/// Teardown mirrors creation: the vertex first, then the base resources, then the state.
		/// </summary>
		public sealed override void OnClearInstanceResource()
		{
			releaseDrawingRelatedManagedResources();
			
			base.OnClearInstanceResource();
			InstanceResourceState = ResourceState.Released;
		}

		/// <summary>
		/// Builds the icon from the embedded ColorChange.xaml and, if it has an element named
		/// "image", fills it with the embedded color_change.png; failures are logged, asserted and
		/// rethrown.
		/// </summary>
		public sealed override System.Windows.UIElement CreateIcon()
		{
			try
			{
				Assembly	assembly;
				StreamReader sr;
				FrameworkElement elm;
				
				assembly = Assembly.GetExecutingAssembly();
				using (sr = new StreamReader(assembly.GetManifestResourceStream("ColorChange.xaml"), Encoding.UTF8))
				{
					elm = (FrameworkElement) XamlReader.Load(sr.BaseStream);
				}

				Image image = (Image) elm.FindName("image");
				if(image != null)
				{
					using (Stream pngStream = assembly.GetManifestResourceStream("color_change.png"))
					{
						BitmapFrame mFrame = BitmapFrame.Create(pngStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
						image.Source = (ImageSource)mFrame;
					}
				}

				return (UIElement) elm;
			}
			catch (Exception ex)
			{
				Debug.Log("Error accessing resources!" + ex.Message);
				Debug.DebugAssert(false);
				throw;
			}
		}

		/// <summary>
		/// Each branch runs its local cleanup, then base.Dispose in a finally block so the base
		/// cleanup runs even if that step throws.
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
