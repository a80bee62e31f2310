/*
 * Applies a privacy blind to a video frame on the GPU, either by repeated four-tap averaging
 * (blur) or by shrinking the frame and stretching it back (mosaic). OnDraw reads the method and
 * intensity parameters and maps the intensity to a pass count or a block size. It then calls
 * blurEffectPluralDraw or blurEffectDraw, and both end with the same mask step: the processed
 * image is blended with the untouched input through the pen mask. Source-sized vertex buffers are
 * built in OnCreateInstanceResource, rebuilt on resize and released in OnClearInstanceResource, so
 * drawing assumes they exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BlindEffects
{
	[EffectElementCategoryAttribute(EffectElementCategoryKey.Camera)]
	[EffectElementPriorityAttribute((double)80)]
	public sealed class BlindEffect : CustomParticleEffectElement
	{
		/// <summary>
		/// Holds the shared averaging pixel shader and UV-shift vertex shader. It is set through
		/// SetPluginResource, either from CreatePluginResource or passed by reference in deepCopy.
		/// </summary>
		private BlindEffectResource resource;

		/// <summary>
		/// These names are used both to register the parameters and to look them up in OnDraw. They
		/// must match, or OnDraw returns false.
		/// </summary>
		static string selectMethodParamName = "MethodSelector";
		static string IntensityParamName = "Intensity";

		/// <summary>
		/// Built only by the first constructor and then reused by every instance. Keys are the
		/// method ids below and values are the localized titles shown in the combo box.
		/// </summary>
		static SortedList<string, string> methodSelectionList = null;
		
		/// <summary>
		/// These method ids are stored as the combo-box value and compared against it in OnDraw.
		/// </summary>
		static string methodBlur = "Blur";
		static string methodMosaic = "Mosaic";

		/// <summary>
		/// OnDraw clamps the intensity to this range. The default is (0.25 - 0) * 0.5 = 0.125.
		/// </summary>
		static double minIntensity = 0.0;
		static double maxIntensity = 0.25;
		static double defaultIntensity = (maxIntensity - minIntensity) * 0.5;
		/// <summary>
		/// The blur pass count is (int)(30 * intensity). That gives 3 passes at the default 0.125
		/// (3.75 truncated) and at most 7 at 0.25.
		/// </summary>
		static double minBlurIndex = 0.0;
		static double maxBlurIndex = 30.0;
		/// <summary>
		/// The mosaic block size in pixels is 1 + 199 * intensity, for example 25.875 at the
		/// default and 50.75 at the maximum.
		/// </summary>
		static double minMosicIndex = 1.0;
		static double maxMosicIndex = 200.0;

		/// <summary>
		/// Quad for the blur passes into the fixed-size working targets; it does not depend on the
		/// source size.
		/// </summary>
		Vertex instanceVertex = null;
		/// <summary>
		/// Source-sized quads made in changeResource and disposed in clearResource. resizeVertex
		/// draws the mask step and resizeFromOriginalVertex the mosaic downsample.
		/// </summary>
		Vertex resizeVertex = null;
		Vertex resizeFromOriginalVertex = null;
		Vertex targetResizeVertex = null;

		/// <summary>
		/// The old buffers are disposed before new ones are made, so a size change does not keep
		/// the previous vertex buffers alive. The base class is notified last.
		/// </summary>
		protected sealed override void onSourceResized(int width, int height)
		{
			this.clearResource();

			this.changeResource(width, height);

			base.onSourceResized(width, height);
		}

		/// <summary>
		/// Assigns new quads without disposing the current ones, so callers release them first;
		/// onSourceResized calls clearResource beforehand.
		/// </summary>
		void changeResource(int width, int height)
		{
			this.resizeVertex				= Drawing.CreateRectVertex(3, width, height, false);
			this.resizeFromOriginalVertex = Drawing.CreateRectVertex(1, width, height, false);
			this.targetResizeVertex			= Drawing.CreateRectVertex(1, width, height, true);
		}
	
		/// <summary>
		/// Each buffer is nulled after Dispose, so a later clear, such as OnClearInstanceResource
		/// after a resize, does not dispose it twice.
		/// </summary>
		void clearResource()
		{
			if (this.resizeVertex != null)
			{
				((IDisposable)this.resizeVertex).Dispose();
				this.resizeVertex = null;
			}

			if (this.resizeFromOriginalVertex != null)
			{
				((IDisposable)this.resizeFromOriginalVertex).Dispose();
				this.resizeFromOriginalVertex = null;
			}
		
			if (this.targetResizeVertex != null)
			{
				((IDisposable)this.targetResizeVertex).Dispose();
				this.targetResizeVertex = null;
			}
		}

        /// <summary>
        /// Blurs input through pluralNum averaging passes, then masks the result onto output.
        /// Returns false and draws nothing when pluralNum is zero or negative.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
		bool blurEffectPluralDraw(Texture input, TargetTexture output, DrawSchedule info, int pluralNum)
		{
			if (pluralNum <= 0) return false;


			// Each pass renders into GetTargetTexture and reads GetRefTexture. The loop relies on
			// Cycle after each Draw to make the image just drawn available through GetRefTexture
			// for the next pass and for the mask step.
			CycleTarget temporaryCycle = new CycleTarget(512, 256);
		
			int loopCount = 0;
			// The do-while runs at least once, which the pluralNum check above allows.
			do
			{
				DrawArg	args = new DrawArg();
				args.RenderingTarget = temporaryCycle.GetTargetTexture();
				args.TextureFilter = TextureFiltering.Point;
				args.Vertex = this.instanceVertex;
				// The first pass samples the source and later passes sample the previous pass, so
				// the blur accumulates.
				if (loopCount == 0)
				{
					args.Texture0 = input;
					args.Texture1 = input;
					args.Texture2 = input;
					args.Texture3 = input;
				}
				else
				{
					args.Texture0 = temporaryCycle.GetRefTexture();
					args.Texture1 = temporaryCycle.GetRefTexture();
					args.Texture2 = temporaryCycle.GetRefTexture();
					args.Texture3 = temporaryCycle.GetRefTexture();
				}
				
				BlindEffectResource	resource = this.resource;
				// The pixel shader weights the four taps equally: 0.5*(t0+t2) and 0.5*(t1+t3) are
				// blended at 0.5, giving (t0+t1+t2+t3)/4.
				args.PixelShader = resource.AveShader;

				args.VertexShader = resource.UVShiftShader;
				List<Vector4> vertexShaderConstant = new List<Vector4>();
				args.VertexShaderConstant = vertexShaderConstant;
				
				// The tap distance grows by half a pixel per pass: 1 pixel on pass 0, 1.5 on pass
				// 1 and 2 on pass 2.
				double addtion = (double)(loopCount) * 0.5 + 1.0;

				// Offsets in pixels are divided by the source size to get texture units. They
				// become c0..c3, giving the (-,-), (+,-), (-,+), (+,+) diagonal neighbours for
				// t0..t3. On a 1920-wide source a 1-pixel step is about 0.00052.
				vertexShaderConstant.Add(new Vector4((float)(-addtion / (float)this.SourceElement.Width), (float)(-addtion / (float)this.SourceElement.Height), 0, 0));
				vertexShaderConstant.Add(new Vector4((float)(addtion / (float)this.SourceElement.Width), (float)(-addtion / (float)this.SourceElement.Height), 0, 0));
				vertexShaderConstant.Add(new Vector4((float)(-addtion / (float)this.SourceElement.Width), (float)(addtion / (float)this.SourceElement.Height), 0, 0));
				vertexShaderConstant.Add(new Vector4((float)(addtion / (float)this.SourceElement.Width), (float)(addtion / (float)this.SourceElement.Height), 0, 0));

				// The matrix is appended after the four offsets so it lands at c4 onward, where
				// the vertex shader's m4x4 reads it. Adding it earlier would shift every register.
				Matrix44 pmatrix = Drawing.getTargetCenterViewProjectionMatrix(args.RenderingTarget);
				Drawing.MatrixToVertexShaderConstant(vertexShaderConstant, pmatrix);
				
				Drawing.Draw(args);
			
				temporaryCycle.Cycle();

				loopCount++;
			}while(loopCount < pluralNum);

			// Full-size RGBA target that receives the base class render; the mask shader gets it
			// as Texture0.
			TargetTexture effected = new TargetTexture(output.Width, output.Height, output.actualWidth, output.actualHeight, ColorFmt.RGBA);
			base.procAndRender(null, effected, info, DrawArg.DestColorOp.Copy);
			
			DrawArg	maskArg = new DrawArg();
			maskArg.RenderingTarget = output;
			maskArg.TextureFilter = TextureFiltering.Point;
			maskArg.Vertex = this.resizeVertex;
			maskArg.Texture0 = effected;
			maskArg.Texture1 = input;
			maskArg.Texture2 = temporaryCycle.GetRefTexture();

			// The mask checkbox is read at the render time. The inverted mask shader is used only
			// when the checkbox exists and is on.
			ParamCheckBox paramPenSwitch = this.findParam(CustomParticleEffectElement.MaskCheckBoxCharCode) as ParamCheckBox;
			if (paramPenSwitch != null && paramPenSwitch.GetValue(info.renderTime))
			{
				maskArg.PixelShader = Engine.resource.invColorMask;
			}
			else
			{
				maskArg.PixelShader = Engine.resource.colorMask;
			}

			Drawing.Draw(maskArg);
			
			// The temporaries are freed on every call, so only output keeps the result.
			if (effected != null) ((IDisposable)effected).Dispose();
			if (temporaryCycle != null) ((IDisposable)temporaryCycle).Dispose();

			return true;	
		}

        /// <summary>
        /// Mosaic: point-samples input into a target shrunk by pelSize, then the mask step
        /// stretches it back so each small pixel covers a block. A 1920x1080 output with pelSize
        /// 25.875 gives a 74x41 image. Returns false for pelSize of 1 or less, where blocks would
        /// be single pixels.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
		bool blurEffectDraw(Texture input, TargetTexture output, DrawSchedule info, double pelSize)
		{
			if (pelSize <= 1.0) return false;
	
			int imageWidth  = (int)((double)(output.Width) / pelSize);
			int imageHeight = (int)((double)(output.Height) / pelSize);

			// Very large block sizes would give a zero dimension. Clamping to 1 keeps a valid
			// target, and at 1x1 the frame becomes a single block.
			if (imageWidth  < 1) imageWidth  = 1;
			if (imageHeight < 1) imageHeight = 1;
			
			TargetTexture temporary = new TargetTexture(imageWidth, imageHeight, output.actualWidth, output.actualHeight);

			DrawArg sampling = new DrawArg();
			sampling.RenderingTarget = temporary;
			// Point filtering keeps hard block edges instead of blending neighbouring pixels.
			sampling.TextureFilter = TextureFiltering.Point;
			sampling.Vertex = this.resizeFromOriginalVertex;
			sampling.Texture0 = input;
			Drawing.Draw(sampling);

		
		
			TargetTexture effected = new TargetTexture(output.Width, output.Height, output.actualWidth, output.actualHeight, ColorFmt.RGBA);
			base.procAndRender(null, effected, info, DrawArg.DestColorOp.Copy);

			DrawArg	maskArg = new DrawArg();
			maskArg.RenderingTarget = output;
			maskArg.Vertex = this.resizeVertex;
			maskArg.Texture0 = effected;
			maskArg.Texture1 = input;
			// Texture2 is the small image, which resizeVertex spreads over the full output.
			maskArg.Texture2 = temporary;
			
			ParamCheckBox paramPenSwitch = this.findParam(CustomParticleEffectElement.MaskCheckBoxCharCode) as ParamCheckBox;
			if (paramPenSwitch != null && paramPenSwitch.GetValue(info.renderTime))
			{
				maskArg.PixelShader = Engine.resource.invColorMask;
			}
			else
			{
				maskArg.PixelShader = Engine.resource.colorMask;
			}

			Drawing.Draw(maskArg);
			
			if (effected != null) ((IDisposable)effected).Dispose();
			if (temporary != null) ((IDisposable)temporary).Dispose();

			return true;

		}
		
        /// <summary>
        /// Registers the plugin info and the two parameters, then calls initialize. If any step
        /// throws, the finally releases the base object so a half-built effect does not keep its
        /// resources.
        /// </summary>
        public BlindEffect()
		{
			bool itWentWell = false;
			try
			{
				this.Info.Name = MessageTable.get("textBlindEffectTitle");
				this.Info.Auth = "DravoNia inc.";
				this.Info.DetailInfo = "Blind Effect Plugin";
				this.Info.CharCode = CustomParticleEffectElement.BlindPenCharCode;
				this.Info.MajorVersion = 1;
				this.Info.MinorVersion = 0;
				this.Info.BuildVersion = 0;
				this.Info.GroupName = MessageTable.get("textMenuEffect");
			
			
				if(methodSelectionList==null)
				{
					methodSelectionList = new SortedList<string, string>();
					methodSelectionList.Add(methodBlur, MessageTable.get("textBlurEffectTitle"));
					methodSelectionList.Add(methodMosaic, MessageTable.get("textMosaicEffectTitle"));
				}

				// The default method is Mosaic.
				ParamComboBox selectMethodParam = new ParamComboBox(MessageTable.get("textBlindEffectMethodSelectorTitle"), selectMethodParamName, methodMosaic, methodSelectionList);
				this.ParamList.Add(selectMethodParam);
			
				// Arguments are passed as maximum, minimum, default: 0.25, 0, 0.125.
				ParamDouble intensityParam = new ParamDouble(MessageTable.get("textBlurEffectIntensity"), IntensityParamName, maxIntensity, minIntensity, defaultIntensity);
				this.ParamList.Add(intensityParam);

				this.initialize();

				this.isPenEffect = true;
				
				paramEffectPenSwitch.ValueNotAnimated = true;
				
                itWentWell = true;
            }
			finally
			{
				if (!itWentWell)
				{
					base.Dispose(true);
				}
			}		
		}

        /// <summary>
        /// The clone holds the same resource object by reference but gets its own copy of the
        /// parameters, which replaces the list its constructor built.
        /// </summary>
        public sealed override object		deepCopy()
		{
			BlindEffect instance = new BlindEffect();
			instance.SetPluginResource(this.resource);
			instance.ParamList = this.paramDeepCopy();

			return instance;
		}

        /// <summary>
        /// Returns false with nothing drawn when a parameter is missing, or when the method yields
        /// no blur pass and a block size of 1 or less. Examples are Blur below intensity 1/30 and
        /// Mosaic at intensity 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool		OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
			bool wentDrawing = false;
		
			string methodString;
			double intensity;
			
			ParamComboBox methodSelection = this.findParam(selectMethodParamName) as ParamComboBox;
			if (methodSelection == null) return false;
			methodString = methodSelection.GetValue(info.renderTime);
			
			ParamDouble intensityParam = this.findParam(IntensityParamName) as ParamDouble;
			if (intensityParam == null) return false;
			intensity = intensityParam.GetValue(info.renderTime);

			if (intensity < minIntensity)
			{
				intensity = minIntensity;
			}
			else if (intensity > maxIntensity)
			{
				intensity = maxIntensity;
			}

			int blurIndex;
			// Each value is nonzero only for its own method, so one method drives the branch
			// below.
			if (0 != methodString.CompareTo(methodBlur))
			{
				blurIndex = 0;
			}
			else
			{
				double s = (maxBlurIndex - minBlurIndex) * intensity;
				blurIndex = (int)(minBlurIndex + s);
			}

			double mosicWidth;
			if (0 != methodString.CompareTo(methodMosaic))
			{
				mosicWidth = 0;
			}
			else
			{
				double s = (maxMosicIndex - minMosicIndex) * intensity;
				mosicWidth = minMosicIndex + s;
			}

			// With both a pass count and a block size, the image is blurred into a temporary first
			// and then mosaicked.
			if (0 < blurIndex)
			{
				if (1.0 < mosicWidth)
				{
					TargetTexture temporary = new TargetTexture(output.Width, output.Height, output.actualWidth, output.actualHeight, ColorFmt.RGBA);
					this.blurEffectPluralDraw(input, temporary, info, blurIndex);
					wentDrawing = this.blurEffectDraw(temporary, output, info, mosicWidth);
				}
				else
				{
					wentDrawing = this.blurEffectPluralDraw(input, output, info, blurIndex);
				}
			}
			else if (1.0 < mosicWidth)
			{
				wentDrawing = this.blurEffectDraw(input, output, info, mosicWidth);
			}

			return wentDrawing;
		}

        /// <summary>
        /// Builds both shaders from source text once per resource. The vertex shader reads offsets
        /// from c0..c3 and the matrix from c4, matching the constant list built in
        /// blurEffectPluralDraw.
        /// </summary>
        public sealed override PluginResource CreatePluginResource()
		{
			BlindEffectResource resource = new BlindEffectResource();
			
			string averageCode =
			@" ps.1.1
			
				def c0, 0.5f, 0.5f, 0.5f, 0.5f
				
				tex t0		; 0:1 0  1:0 1	2:0 0  3:0 0
				tex t1		;	0 0    0 0	  1 0	 0 1
				tex t2
				tex t3

				mul r0, t0, c0		 ; r0 = 0.5*t0
				mul r1, t1, c0		 ; r1 = 0.5*t1
				mad r0, t2, c0, r0	 ; r0 = 0.5*(t0+t2)
				mad r1, t3, c0, r1	 ; r1 = 0.5*(t1+t3)
				lrp r0, c0, r0, r1	 ; r0 = 0.5*0.5*(t0+t2+t1+t3)=(t0+t2+t1+t3)/4
        ";

			string shiftCode =
			@"	vs.1.1
				   						
				   ; どの入力レジスタを使用するか宣言								
				   dcl_position	v0									
				   dcl_texcoord	v1									
				   						
				   ; 座標を計算										
				   m4x4			oPos, v0, c4
				   						
				   ; それぞれテクスチャーの位置をずらして出力
				   add			oT0.xy, v1, c0						
				   add			oT1.xy, v1, c1						
				   add			oT2.xy, v1, c2						
				   add			oT3.xy, v1, c3						
        ";

			resource.AveShader				= new PixelShader(averageCode);
			resource.UVShiftShader			= new VertexShader(shiftCode);
			
			this.createParticleEffectPluginResource(resource);

			return resource;

		}

        /// <summary>
        /// The cast throws if it is given any other resource type.
        /// </summary>
        public sealed override void			SetPluginResource(PluginResource res)
		{
			BlindEffectResource	r = (BlindEffectResource)res;

			this.resource = r;
			//親関数呼び出し
			base.SetPluginResource(r);
		}

        /// <summary>
        /// Builds the source-sized quads and the fixed blur quad and marks the instance Active,
        /// then lets the base class create its own resources.
        /// </summary>
        public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
		{	
			this.changeResource(this.SourceElement.Width, this.SourceElement.Height);

			//頂点（Vertex）バッファの作成
			this.instanceVertex = Drawing.CreateRectVertex(1, 512, 256);

			this.InstanceResourceState = ResourceState.Active;
		
			//親ライブラリ関数呼び出し
			base.OnCreateInstanceResource(schd, setting);
		}

        /// <summary>
        /// Reverses OnCreateInstanceResource: disposes every quad, sets the state to Nothing, then
        /// calls the base.
        /// </summary>
        public sealed override void			OnClearInstanceResource()
		{
			this.clearResource();
			
			//頂点情報バッファをクリア
			if(this.instanceVertex!=null)
				((IDisposable)this.instanceVertex).Dispose();
			this.instanceVertex = null;

			this.InstanceResourceState = ResourceState.Nothing;
		
			//親ライブラリ関数呼び出し
			base.OnClearInstanceResource();
		}

        /// <summary>
        /// Loads the embedded XAML icon and, if it has an element named image, sets the embedded
        /// PNG as that element's source. Any failure is logged, asserted and rethrown.
        /// </summary>
        public sealed override System.Windows.UIElement CreateIcon()
		{
			System.Windows.UIElement returnIcon;
			try
			{
				Assembly selfAssembly = Assembly.GetExecutingAssembly();
				System.Windows.UIElement returnElement;
				using (System.IO.StreamReader reader = new System.IO.StreamReader(selfAssembly.GetManifestResourceStream("Blind.xaml"), System.Text.Encoding.UTF8))
				{
					returnElement = (System.Windows.UIElement)System.Windows.Markup.XamlReader.Load(reader.BaseStream);
				}
				System.Windows.Controls.Image image = (System.Windows.Controls.Image)((System.Windows.FrameworkElement)returnElement).FindName("image");
				if(image!=null)
				{
					using (System.IO.Stream pngStream = selfAssembly.GetManifestResourceStream("blind.png"))
					{
						System.Windows.Media.Imaging.BitmapFrame frame = System.Windows.Media.Imaging.BitmapFrame.Create(pngStream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
						image.Source = frame;
					}
				}
				returnIcon = returnElement;

			}
			catch(Exception ex)
			{
				Debug.Log("Error accessing resources!" + ex.Message);
				Debug.DebugAssert(false);
				throw;
			}
			return returnIcon;
		}

		/// <summary>
		/// Both branches only forward the flag to the base class; the empty try keeps the base call
		/// inside a finally.
		/// </summary>
		protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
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
