/*
 * Applies a plain blur filter on the GPU by repeated four-tap averaging, with the pass count taken
 * from an animatable intensity. OnDraw runs the passes through a pair of fixed-size working
 * targets. It then blends the result with the input through the pen mask, or copies it straight to
 * the output, depending on the pen switch. The shader pair lives in BlurEffectResource, and the
 * vertex buffers follow the same create, resize and clear cycle as the blind effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BlindEffects
{
	/// <summary>
	/// Holds the compiled averaging pixel shader and UV-shift vertex shader. Clones made by
	/// deepCopy hold the same instance.
	/// </summary>
	public sealed class BlurEffectResource: ParticleEffectElementResource
	{
		public PixelShader AveShader = null;
		public VertexShader UVShiftShader = null;
	}

	[EffectElementCategoryAttribute(EffectElementCategoryKey.Filter)]
	[EffectElementPriorityAttribute((double)50)]
	public sealed class BlurEffect : CustomParticleEffectElement
	{
		private BlurEffectResource resource;

		/// <summary>
		/// instanceVertex draws into the fixed-size working targets; the other two quads are
		/// source-sized and rebuilt on resize.
		/// </summary>
		Vertex	instanceVertex							= null;
		Vertex	resizeVertex							= null;
		Vertex	resizeFromOriginalVertex				= null;


		/// <summary>
		/// The intensity parameter must stay the first entry, because OnDraw reads it by position
		/// as ParamList[0]. If setup fails, the finally releases the base object.
		/// </summary>
		public BlurEffect()
		{
			bool itWentWell = false;
			try
			{
				this.Info.Name = MessageTable.get("textBlurEffectTitle");
				this.Info.Auth = "DravoNia inc.";
				this.Info.DetailInfo = "Blur Effect Plugin";
				this.Info.CharCode = "DravoNia.Blur";
				this.Info.MajorVersion = 1;
				this.Info.MinorVersion = 0;
				this.Info.BuildVersion = 0;
				this.Info.GroupName = MessageTable.get("textMenuEffect");
			
				// Arguments are maximum 2.0, minimum 0.0 and default 0.5. Animation is enabled so
				// the value can change over time.
				ParamDouble paramDouble = new ParamDouble(MessageTable.get("textBlurEffectIntensity"), "Intensity", 2.0, 0.0, 0.5);
				paramDouble.AnimationIsEnable = true;

				this.ParamList.Add(paramDouble);

				this.initialize();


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

        public sealed override object		deepCopy()
		{
			BlurEffect instance = new BlurEffect();
			instance.SetPluginResource(this.resource);
			instance.ParamList = this.paramDeepCopy();

			return instance;
		}

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override bool		OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
		
			
			// One DrawArg is reused for every pass, and each field the pass uses is reassigned
			// inside the loop.
			DrawArg	args = new DrawArg();
			// The pass count is intensity times 15, truncated: 0.5 gives 7 (from 7.5) and 2.0
			// gives 30. Anything below 1/15 gives 0, and then nothing is drawn.
			int loopCount = (int)((float)((ParamDouble)(this.ParamList[0])).GetValue(info.renderTime) * 15.0);

			if (loopCount == 0) return false;

			CycleTarget temporaryCycle = new CycleTarget(512, 256);

			int plura = 0;
			if (0 < loopCount)
			{
				do{
					args.RenderingTarget = temporaryCycle.GetTargetTexture();
					args.TextureFilter = TextureFiltering.Point;
					args.Vertex = this.instanceVertex;
					if (plura == 0)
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
				
					BlurEffectResource	resource = this.resource;
					args.PixelShader = resource.AveShader;

					args.VertexShader = resource.UVShiftShader;
					List<Vector4> vertexShaderConstant = new List<Vector4>();
					args.VertexShaderConstant = vertexShaderConstant;
				
					// Same widening tap distance as the blind blur: 1, 1.5 and 2 pixels for passes
					// 0, 1 and 2, turned into texture units by dividing by the source size.
					double addtion = (double)(plura) * 0.5 + 1.0;

					vertexShaderConstant.Add(new Vector4((float)(-addtion / (float)this.SourceElement.Width), (float)(-addtion / (float)this.SourceElement.Height), 0, 0));
					vertexShaderConstant.Add(new Vector4((float)(addtion / (float)this.SourceElement.Width), (float)(-addtion / (float)this.SourceElement.Height), 0, 0));
					vertexShaderConstant.Add(new Vector4((float)(-addtion / (float)this.SourceElement.Width), (float)(addtion / (float)this.SourceElement.Height), 0, 0));
					vertexShaderConstant.Add(new Vector4((float)(addtion / (float)this.SourceElement.Width), (float)(addtion / (float)this.SourceElement.Height), 0, 0));

					// Appended after the four offsets so it occupies c4 onward, where the vertex
					// shader's m4x4 reads it.
					Matrix44 pmatrix = Drawing.getTargetCenterViewProjectionMatrix(args.RenderingTarget);
					Drawing.MatrixToVertexShaderConstant(vertexShaderConstant, pmatrix);
				
					Drawing.Draw(args);
			
					temporaryCycle.Cycle();

					plura++;
				}while(plura < loopCount);
			}

			// The pen switch is read as its non-animated value, not at the render time. The cast
			// assumes a parameter with this name is registered.
			bool penSwitch = ((ParamCheckBox)this.findParam("EffectPenSwitch")).ValueNotAnimated;
			if (penSwitch)
			{
				TargetTexture effected = new TargetTexture(output.Width, output.Height, output.actualWidth, output.actualHeight, ColorFmt.RGBA);
				base.procAndRender(null, effected, info, DrawArg.DestColorOp.Copy);

				DrawArg	maskArg = new DrawArg();
				maskArg.RenderingTarget = output;
				maskArg.TextureFilter = TextureFiltering.Point;
				maskArg.Vertex = this.resizeVertex;
				maskArg.Texture0 = effected;
				maskArg.Texture1 = input;
				maskArg.Texture2 = temporaryCycle.GetRefTexture();

				// InvertMask is read at the render time and selects the inverted mask shader.
				if (((ParamCheckBox)this.findParam("InvertMask")).GetValue(info.renderTime) == true)
				{
					maskArg.PixelShader = Engine.resource.invColorMask;
				}
				else
				{
					maskArg.PixelShader = Engine.resource.colorMask;
				}

				Drawing.Draw(maskArg);

				if (effected != null)
				{
					((IDisposable)effected).Dispose();
				}
			}
			else
			{
				// Without the pen, the final blurred image is drawn straight over the whole output
				// through the source-sized quad.
				DrawArg	maskArg = new DrawArg();
				maskArg.RenderingTarget = output;
				maskArg.TextureFilter = TextureFiltering.Point;
				maskArg.Vertex = this.resizeFromOriginalVertex;
				maskArg.Texture0 = temporaryCycle.GetRefTexture();

				Drawing.Draw(maskArg);
			}
				
			// The working targets are released on every call.
			if (temporaryCycle != null) ((IDisposable)temporaryCycle).Dispose();

			return true;
		}

        /// <summary>
        /// Uses the same shader sources as the blind effect: a four-tap average, and a vertex
        /// shader that adds c0..c3 to the texture coordinate and transforms by c4.
        /// </summary>
        public sealed override PluginResource CreatePluginResource()
		{
			BlurEffectResource resource = new BlurEffectResource();
			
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
			
			resource.AveShader					= new PixelShader(averageCode);
			resource.UVShiftShader				= new VertexShader(shiftCode);
			
			this.createParticleEffectPluginResource(resource);

			return resource;

		}

        public sealed override void			SetPluginResource(PluginResource res)
		{
			BlurEffectResource	r = (BlurEffectResource)res;

			this.resource = r;
			//親関数呼び出し
			base.SetPluginResource(r);
		}

		/// <summary>
		/// Replaces the quads without disposing them; onSourceResized calls clearResource first.
		/// </summary>
		void changeResource(int width, int height)
		{
			this.resizeVertex					= Drawing.CreateRectVertex(3, width, height, false);
			this.resizeFromOriginalVertex		= Drawing.CreateRectVertex(1, width, height, false);
		}
	
		/// <summary>
		/// Each field is nulled after disposal, so repeated clears do nothing further.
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
			
		}


		protected sealed override void onSourceResized(int width, int height)
		{
			this.clearResource();

			this.changeResource(width, height);

			base.onSourceResized(width, height);
		}

        /// <summary>
        /// Creates the source-sized quads and the fixed blur quad, and marks the instance Active
        /// before the base call.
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
        /// Disposes all quads and resets the state to Nothing, then calls the base.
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
        /// Loads the icon from the embedded XAML resource; failures are logged, asserted and
        /// rethrown.
        /// </summary>
        public sealed override System.Windows.UIElement CreateIcon()
		{
			System.Windows.UIElement returnIcon;
			try
			{
				System.Reflection.Assembly selfAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				using (System.IO.StreamReader reader = new System.IO.StreamReader(selfAssembly.GetManifestResourceStream("Blur.xaml"), System.Text.Encoding.UTF8))
				{
					returnIcon = (System.Windows.UIElement)System.Windows.Markup.XamlReader.Load(reader.BaseStream);
				}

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
		/// Both branches only forward the flag to the base class.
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

	public sealed class BrightnessEffectResource: ParticleEffectElementResource
	{
		public PixelShaderHLSL ColorShader = null;
	}
}
