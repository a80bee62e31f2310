/*
 * Uses the pen content of this element as a mask over its input. Each draw renders that content
 * with procAndRender, with no input, into a temporary texture. One of four assembly pixel shaders
 * then combines the input (t0) and the mask (t1) into the output. The InvertMask setting selects
 * the shader, and so does whether the draw is a root-element, non-strict preview. The shaders are
 * assembled once into a ClippingEffectResource shared by all copies, while each instance keeps its
 * own two-coordinate rectangle vertex that follows the source size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Reflection;

namespace BlindEffects
{
	/// <summary>
	/// CreatePluginResource fills all four fields once, and SetPluginResource shares this object
	/// with every instance and copy.
	/// </summary>
	public sealed class ClippingEffectResource : ParticleEffectElementResource
	{
		/// <summary>
		/// These scale the input by the mask's red channel plus c0; the inv variant uses one minus
		/// that sum, which swaps the inside and outside of the stroke.
		/// </summary>
		public PixelShader color2Alpha;
		public PixelShader invColor2Alpha;

		/// <summary>
		/// The preview variants blend between the full input and an input dimmed by c0, using the
		/// mask's red channel as the weight.
		/// </summary>
		public PixelShader color2AlphaPreview;
		public PixelShader invColor2AlphaPreview;

		public ClippingEffectResource() {}
	}

	[EffectElementPriorityAttribute(70.0)]
	[EffectElementCategoryAttribute(EffectElementCategoryKey.PenChange)]
	public sealed class ClippingEffect : CustomParticleEffectElement
	{
		private ClippingEffectResource resource_;
		/// <summary>
		/// The vertex carries two texture-coordinate sets because the shaders sample both t0 and
		/// t1.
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
			drawingVertex_ = Drawing.CreateRectVertex(VertexType.RgbaPlusTwoUv, width, height, true);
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
		/// Only Opacity is added here; InvertMask, which OnDraw reads by name, is not added in this
		/// constructor.
		/// </summary>
		public ClippingEffect() : base()
		{		
			try
			{
				Info.Name = MessageTable.get("textClippingEffectTitle");
				Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "Clipping Effect";
				Info.CharCode = CustomParticleEffectElement.ClippingPenCharCode;
				Info.MajorVersion = 1U;
				Info.MinorVersion = 0U;
				Info.BuildVersion = 0U;
				Info.GroupName = MessageTable.get("textMenuEffect");
				ParamDouble paramOpacity = new ParamDouble(MessageTable.get("TextEffectOpacity"), "Opacity", 1.0, 0.0, 1.0);
				paramOpacity.AnimationIsEnable = true;
				paramOpacity.isPercentValue = true;
				ParamList.Add(paramOpacity);
				initialize();
				paramEffectPenSwitch.ValueNotAnimated = true;
				isPenEffect = true;
			}
			catch
			{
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

		public sealed override object deepCopy()
		{
			ClippingEffect newEffect = new ClippingEffect();
			newEffect.SetPluginResource(resource_);
			newEffect.ParamList = paramDeepCopy();
			
			return (object)newEffect;
		}
	

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
			bool isInvert = true;
			double paramOpacity;

			// Looked up by name, so its position in ParamList does not matter.
			ParamDouble opacityParam = (ParamDouble) this.findParam("Opacity");

			// paramOpacity holds transparency rather than opacity: opacity 0.25 gives 0.75.
			// Opacity 0 gives 1, and the method then returns false without rendering the mask or
			// drawing.
			paramOpacity = 1 - (opacityParam.GetValue(info.renderTime));
			if (paramOpacity >= 1) return false;

			// Same size as the output; the pen content is rendered into it and it is then sampled
			// as Texture1, the mask.
			TargetTexture tempTexture = new TargetTexture(output.Width, output.Height, output.actualWidth, output.actualHeight, ColorFmt.A8R8G8B8);
			this.procAndRender(null, tempTexture, info, DrawArg.DestColorOp.None);
			
			DrawArg da = new DrawArg();
			da.RenderingTarget = output;
			da.Vertex = drawingVertex_;
			da.Texture0 = input;
			da.Texture1 = tempTexture;
			
			float invVal;

			// In preview the constant is lifted into the range 0.3 up to just under 1. Opacity 1
			// gives 0.3, and opacity 0.25 gives 0.75 × 0.7 + 0.3 = 0.825, so the preview shader
			// never dims a pixel below 30 percent.
			if (info.isRootElement && !info.isStrictMode)
			{
				invVal = (float) ((paramOpacity) * 0.7 + 0.3);
				if (((ParamCheckBox)this.findParam("InvertMask")).GetValue(info.renderTime) == isInvert)
				{
					da.PixelShader = resource_.invColor2AlphaPreview;
				}
				else
				{
					da.PixelShader = resource_.color2AlphaPreview;
				}
			}
			else
			{
				// Final render: with opacity 1 the constant is 0, so color2Alpha outputs input ×
				// mask red and pixels outside the stroke become 0. With opacity 0.25 they keep
				// 0.75 of their value.
				invVal = (float) paramOpacity;
				if (((ParamCheckBox)this.findParam("InvertMask")).GetValue(info.renderTime) == isInvert)
				{
					da.PixelShader = resource_.invColor2Alpha;
				}
				else
				{
					da.PixelShader = resource_.color2Alpha;
				}
			}

			// This single Vector4 is the c0 the shaders add or multiply by; its alpha is fixed at
			// 1.
			List<Vector4> param = new List<Vector4>();
			da.PixelShaderConstant = param;
			param.Add(new Vector4(invVal,invVal,invVal,1f));
			Drawing.Draw(da);

			// A new texture is allocated on every draw and is disposed only after Drawing.Draw has
			// read it.
			if (tempTexture != null) tempTexture.Dispose();

			return true;
		}


		public sealed override PluginResource CreatePluginResource()
		{
			ClippingEffectResource res = new ClippingEffectResource();
			
			// Adds c0 to the mask, then multiplies every input channel by the red value of that
			// sum.
			string psCode =
				"   ps_1_4                                          \n" +
				"                                                                        \n" +
				"                        texld       r0,  t0                                  \n" +
				"                        texld       r1,  t1                                  \n" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tadd\t\t\tr1, r1, c0\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tmul\t\t\tr0, r0, r1.r\t\t\t\t\t\t\n" +
				"                    ";
			res.color2Alpha = new PixelShader(psCode);

			// The same steps, but the input is multiplied by one minus the shifted mask red.
			string psCode2 =
				"   ps_1_4                                          \n" +
				"                                                                        \n" +
				"                        texld       r0,  t0                                  \n" +
				"                        texld       r1,  t1                                  \n" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tadd\t\t\tr1, r1, c0\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tmul\t\t\tr0, r0, 1-r1.r\t\t\t\t\t\t\n" +
				"                    ";
			res.invColor2Alpha = new PixelShader(psCode2);

			// r2 is the input scaled by c0. lrp gives the full input where mask red is 1, r2 where
			// it is 0, and a mix in between.
			string psCode3 =
				"   ps_1_4                                          \n" +
				"                                                                        \n" +
				"                        texld       r0,  t0                                  \n" +
				"                        texld       r1,  t1                                  \n" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tmul\t\t\tr2, r0, c0\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tlrp\t\t\tr0, r1.r, r0, r2\t\t\t\t\t\n" +
				"                    ";
			res.color2AlphaPreview = new PixelShader(psCode3);

			// The same blend with the weight inverted, so the full input appears outside the
			// stroke and the dimmed input inside it.
			string psCode4 =
				"   ps_1_4                                          \n" +
				"                                                                        \n" +
				"                        def\t\t\tc1, 0.3, 0.3, 0.3, 1.0              \n" +
				"                                                                        \n" +
				"                        texld       r0,  t0                                  \n" +
				"                        texld       r1,  t1                                  \n" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tmul\t\t\tr2, r0, c0\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\n" +
				"\t\t\t\t\t\tlrp\t\t\tr0, 1-r1.r, r0, r2\t\t\t\t\t\n" +
				"                    ";
			res.invColor2AlphaPreview = new PixelShader(psCode4);

            createParticleEffectPluginResource(res);	
			return (PluginResource) res;		
		}

		public sealed override void SetPluginResource(PluginResource res) 
		{
			ClippingEffectResource shres = (ClippingEffectResource) res;
			resource_ = shres;
			
			base.SetPluginResource(shres);		
		}
		
		/// <summary>
		/// Here the state is marked created before the base class creates its resources, and on
		/// clear it is marked released before the base call.
		/// </summary>
		public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
		{
			createDrawingRelatedManagedResources(SourceElement.Width, SourceElement.Height);
            InstanceResourceState = ResourceState.Created;
			
			base.OnCreateInstanceResource(schd, setting);
		}
		
		public sealed override void OnClearInstanceResource()
		{
			releaseDrawingRelatedManagedResources();
			InstanceResourceState = ResourceState.Released;

			base.OnClearInstanceResource();
		}

		/// <summary>
		/// Loads the embedded Clipping.xaml and, if it has an element named "image", sets that
		/// element's source to the embedded PNG; any failure is logged, asserted and rethrown.
		/// </summary>
		public sealed override System.Windows.UIElement CreateIcon()
		{
			try
			{
				Assembly	assembly;
				StreamReader sr;
				FrameworkElement elm;
				
				assembly = Assembly.GetExecutingAssembly();
				using (sr = new StreamReader(assembly.GetManifestResourceStream("Clipping.xaml"), Encoding.UTF8))
				{
					elm = (FrameworkElement) XamlReader.Load( sr.BaseStream );
				}
				
				Image image = (Image) elm.FindName("image");
				if(image != null)
				{
					using (Stream pngStream = assembly.GetManifestResourceStream("Clipping.png"))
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
		/// cleanup always runs.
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
