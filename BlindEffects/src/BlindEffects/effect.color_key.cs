/*
 * Sets up a colour-key effect with five parameters: a view selector, a key colour, and the
 * strength, black-clip and white-clip levels; the last four have animation enabled.
 * CreatePluginResource fetches the key effect itself, a common compiled effect, from the engine.
 * SetPluginResource shares it with every instance and deep copy. Each instance keeps its own
 * rectangle vertex, created with the instance resources and rebuilt whenever the source is
 * resized.
 */
using System;
using System.Collections.Generic;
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
	/// Holds the common ColorKey.fxo effect from EngineResource; every instance and copy references
	/// this same object.
	/// </summary>
	public sealed class ColorKeyEffectResource : ParticleEffectElementResource
	{
		public DrawingEffect ColorShader;

		public ColorKeyEffectResource() {}
	}

	[EffectElementPriorityAttribute(101.0)]
	[EffectElementCategoryAttribute(EffectElementCategoryKey.Color)]
	public sealed class ColorKeyEffect : SimpleParticleEffectElement
	{
		private ColorKeyEffectResource resource_;
		/// <summary>
		/// Null until OnCreateInstanceResource runs, rebuilt on resize and disposed on clear.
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

		public ColorKeyEffect() : base()
		{
			try
			{
				Info.Name = MessageTable.get("textColorKeyEffectName");
				Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "ColorKey Effect";
				Info.CharCode = "DravoNia.ColorKey";
				Info.MajorVersion = 1U;
				Info.MinorVersion = 0U;
				Info.BuildVersion = 0U;
				Info.GroupName = MessageTable.get("textMenuEffect");

				// 表示設定（プルダウン項目)
                var param_order = new SortedList<string, string>(3);
                param_order.Add("00Before", MessageTable.get("textColorKeyEffectParamViewBefore"));
                param_order.Add("10Mask", MessageTable.get("textColorKeyEffectParamViewMask"));
				param_order.Add("20FinalResult", MessageTable.get("textColorKeyEffectParamViewFinalResult"));
				// The default is given by key, so it must match "20FinalResult" exactly, prefix
				// included.
				ParamComboBox param_view = new ParamComboBox(MessageTable.get("textColorKeyEffectParamView"), "View", "20FinalResult", param_order);
				ParamList.Add(param_view);

				// キーカラー
				var keyColor_key = System.Windows.Media.Colors.White;
				var param_keyColor = new ParamColorPicker(MessageTable.get("textColorKeyEffectParamKeyColor"), "KeyColor", keyColor_key, true, null);
				param_keyColor.AnimationIsEnable = true;
				param_keyColor.uiType = ParamColorPicker.UIType.ColorKey;
				ParamList.Add(param_keyColor);

				// 強さ
				var param_strength = new ParamDouble(MessageTable.get("textColorKeyEffectParamStrength"), "Strength", 255, 0, 150);
				param_strength.AnimationIsEnable = true;
				ParamList.Add(param_strength);

				// クリップブラック
				var param_clipBlack = new ParamDouble(MessageTable.get("textColorKeyEffectParamClipBlack"), "ClipBlack", 255, 0, 50);
				param_clipBlack.AnimationIsEnable = true;
				ParamList.Add(param_clipBlack);

				// クリップホワイト
				var param_clipWhite = new ParamDouble(MessageTable.get("textColorKeyEffectParamClipWhite"), "ClipWhite", 255, 0, 100);
				param_clipWhite.AnimationIsEnable = true;
				ParamList.Add(param_clipWhite);

				// initialize runs only after all five parameters are in the list.
				initialize();
			}
			catch
			{
				// Releases the base resources, then rethrows, so a failed construction holds
				// nothing.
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
		/// The copy reuses this instance's effect resource instead of fetching it again, and takes
		/// the list returned by paramDeepCopy.
		/// </summary>
		public sealed override object deepCopy()
		{
		
			ColorKeyEffect newEffect = new ColorKeyEffect();
			newEffect.SetPluginResource(resource_);
			newEffect.ParamList = paramDeepCopy();
			
			return (object)newEffect;
		}

		/// <summary>
		/// Draws input into output through the shared ColorKey effect: the View parameter picks
		/// its technique (the frame before keying, the key mask, or the keyed result), and the key
		/// colour and the three 0-255 levels are handed to it as 0-1 values at the render time.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
			string view = ((ParamComboBox)findParam("View")).GetValue(info.renderTime);
			Color key = ((ParamColorPicker)findParam("KeyColor")).GetValue(info.renderTime);
			DrawingEffect effect = resource_.ColorShader;

			effect.setTechnique(view == "00Before" ? "Before" : view == "10Mask" ? "Mask" : "FinalResult");
			effect.setFloatArray("keyColor", new float[] { key.R / 255f, key.G / 255f, key.B / 255f });
			effect.setFloat("strength", (float)(((ParamDouble)findParam("Strength")).GetValue(info.renderTime) / 255.0));
			effect.setFloat("clipBlack", (float)(((ParamDouble)findParam("ClipBlack")).GetValue(info.renderTime) / 255.0));
			effect.setFloat("clipWhite", (float)(((ParamDouble)findParam("ClipWhite")).GetValue(info.renderTime) / 255.0));

			DrawArg da = new DrawArg();
			da.Vertex = drawingVertex_;
			da.RenderingTarget = output;
			da.Texture0 = input;
			da.Effect = effect;

			Drawing.Draw(da);
			return true;
		}

		public sealed override PluginResource CreatePluginResource()
		{
			ColorKeyEffectResource res = new ColorKeyEffectResource();

			Engine.resetCurrentDir();
			// The effect is taken from EngineResource's common set by name instead of being
			// constructed from a file path with PixelShaderHLSL.
			res.ColorShader = EngineResource.getCommonEffect("ColorKey.fxo");

			createParticleEffectPluginResource(res);
			return (PluginResource) res;		
		}

		public sealed override void SetPluginResource(PluginResource res) 
		{
			ColorKeyEffectResource bres = (ColorKeyEffectResource) res;
			resource_ = bres;
			
			base.SetPluginResource(bres);		
		}
		
		/// <summary>
		/// The vertex is sized to the source element before the base class creates its resources,
		/// and the state is marked created last.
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
		/// Loads the embedded ColorKey.xaml and, if it has an element named "image", sets its
		/// source to the embedded ColorKey.png; any failure is logged, asserted and rethrown.
		/// </summary>
		public sealed override System.Windows.UIElement CreateIcon()
		{
			try
			{
				Assembly	assembly;
				StreamReader sr;
				FrameworkElement elm;
				
				assembly = Assembly.GetExecutingAssembly();
				using (sr = new StreamReader(assembly.GetManifestResourceStream("ColorKey.xaml"), Encoding.UTF8))
					elm = (FrameworkElement)XamlReader.Load(sr.BaseStream);

				Image image = (Image) elm.FindName("image");
				if(image != null)
				{
					using (Stream pngStream = assembly.GetManifestResourceStream("ColorKey.png"))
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
