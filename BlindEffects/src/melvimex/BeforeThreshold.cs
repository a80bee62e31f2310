/*
 * Applies an animatable threshold effect to a source texture: each colour channel at or above a
 * threshold becomes 1 and each one below becomes 0, and the result is blended back over the
 * original by an intensity value. CreatePluginResource builds six pixel shader variants once, and
 * SetPluginResource stores them on each instance. OnDraw reads the three parameters at the render
 * time, picks one variant by the black-and-white flag and the mask switches, and fills four shader
 * constants. The full-frame quad vertex is created when instance resources open, rebuilt on source
 * resize, and disposed when they are cleared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace melvimex
{
	/// <summary>
	/// Holds the six compiled shader variants: black-and-white or colour, each with no mask, a
	/// mask, or an inverted mask. One instance is shared by every effect copy that receives it
	/// through SetPluginResource.
	/// </summary>
	public sealed class ThresholdEffectResource : ParticleEffectElementResource
	{
		public PixelShader BWShader;
		public PixelShader ColorShader;
		public PixelShader BWShaderWithMask;
		public PixelShader ColorShaderWithMask;
		public PixelShader BWShaderWithInvMask;
		public PixelShader ColorShaderWithInvMask;
	}

	/// <summary>
	/// Effect element whose drawing depends on the shared shader resource and on a per-instance
	/// quad vertex, so both must be set before OnDraw runs.
	/// </summary>
	[EffectElementPriority(51)]
	[EffectElementCategory(EffectElementCategoryKey.__RGB)]
	sealed public class ThresholdEffect : CustomParticleEffectElement
	{
	    /// <summary>
	    /// Shared shader set; it is assigned only through SetPluginResource and is never disposed
	    /// by this class.
	    /// </summary>
	    private ThresholdEffectResource mypluginRes;
		/// <summary>
		/// Quad sized to the source; it is null until OnCreateInstanceResource or onSourceResized
		/// runs and again after it is cleared.
		/// </summary>
		private Vertex vertex;

		/// <summary>
		/// The old quad is disposed before a new one is made so that a resize does not leak the
		/// previous vertex buffer.
		/// </summary>
		protected override void onSourceResized(int newSrcWidth , int newSrcHeight)
		{
			clearRectVertex();
			setRectVertex(newSrcWidth , newSrcHeight);
			base.onSourceResized(newSrcWidth , newSrcHeight);
		}

		private void setRectVertex(int newSrcWidth , int newSrcHeight)
		{
			this.vertex = Drawing.CreateRectVertex(2 , newSrcWidth , newSrcHeight);
		}

		private void clearRectVertex()
		{
			if(vertex != null)
			{
				vertex.Dispose();
				vertex = null;
			}
		}

		/// <summary>
		/// The initialized flag stays false if any step throws, and the finally block then disposes
		/// the base. This keeps a half-built effect from holding resources.
		/// </summary>
		public ThresholdEffect() : base()
		{
		    bool initialized = false;
		    try
		    {
				Info.Name = MessageTable.get("textThresholdEffectTitle");
				Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "Threshold Effect Plugin";
				Info.CharCode = "DravoNia.Threshold";
				Info.MajorVersion = 1;
				Info.MinorVersion = 0;
				Info.BuildVersion = 0;
				Info.GroupName = MessageTable.get("textMenuEffect");
				// The order of ParamList.Add calls is part of the contract: OnDraw reads intensity
				// at index 0, threshold at index 1 and the black-and-white checkbox at index 2.
				ParamDouble intensityParam = new ParamDouble(MessageTable.get("textEffectIntensity"), "Intensity", 1.0, 0.0, 0.5);
				intensityParam.AnimationIsEnable = true;
				intensityParam.isPercentValue = true;
				ParamList.Add(intensityParam);
				ParamDouble thresholdParam = new ParamDouble(MessageTable.get("textThresholdEffectThreshold"), "Threshold", 1.0, 0.0, 0.3);
				thresholdParam.AnimationIsEnable = true;
				ParamList.Add(thresholdParam);
				ParamCheckBox monoParam = new ParamCheckBox(MessageTable.get("textThresholdEffectBW"), "BlackAndWhite", false, "");
				ParamList.Add(monoParam);
				// Called only after all three parameters are in ParamList, so the initialization
				// step sees the full parameter set.
				initialize();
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

		/// <summary>
		/// The copy shares the same shader resource object rather than building new shaders, and
		/// gets its own deep-copied parameters so animating one copy does not change the other.
		/// </summary>
		public override object deepCopy()
		{
			ThresholdEffect newObject = new ThresholdEffect();
			newObject.SetPluginResource(mypluginRes);
			newObject.ParamList = this.paramDeepCopy();
			return newObject;
		}

		/// <summary>
		/// Returns false without drawing when intensity is zero, and true after one draw call
		/// otherwise. Constants go into c0 to c3: c0 is the threshold, c1 is white, c2 is black,
		/// and c3 is the intensity with alpha 0.
		/// </summary>
		public override bool OnDraw(Texture input, TargetTexture output, DrawSchedule info)
		{
		    var psConstant = new List<Vector4>();

		    float value = (float)(ParamList[0] as ParamDouble).GetValue(info.renderTime);
            float thre = (float)(ParamList[1] as ParamDouble).GetValue(info.renderTime);
            var isMono = (ParamList[2] as ParamCheckBox).GetValue(info.renderTime);

            // An exact zero intensity would make the shader's final blend return the original
            // pixel, so the draw is skipped entirely.
            if (value == 0f)
            {
                return false;
            }

            // These two switches are looked up by key instead of by index and are read unanimated,
            // so they stay fixed over time.
            bool isMaskMode = (findParam("EffectPenSwitch") as ParamCheckBox).ValueNotAnimated;

		    bool isUseMaskInvert =((ParamCheckBox)findParam("InvertMask")).ValueNotAnimated;


            DrawArg drawArg = new DrawArg();

            Texture masktexture = null;
            if (isMaskMode)
            { 
                // The mask is rendered at the output's size into a cleared ARGB64 target and is
                // sampled as t1; the shader blends effect over original by the mask value.
                TargetTexture tex_mask = new TargetTexture(output.Width, output.Height, output.actualWidth, output.actualHeight, ColorFmt.ARGB64);
                procAndRender(null, tex_mask, info, DrawArg.DestColorOp.Clear);
                masktexture = tex_mask;

                drawArg.Vertex = vertex;
                drawArg.RenderingTarget = output;
                drawArg.Texture0 = input;
                drawArg.Texture1 = tex_mask;
                if (isMono)
                {
                    if(isUseMaskInvert){
                        drawArg.PixelShader = mypluginRes.BWShaderWithInvMask;
                    }else
                    {
                        drawArg.PixelShader = mypluginRes.BWShaderWithMask;
                    }
                }
                else
                {
                    if (isUseMaskInvert)
                    {
                        drawArg.PixelShader = mypluginRes.ColorShaderWithInvMask;
                    }
                    else
                    {
                        drawArg.PixelShader = mypluginRes.ColorShaderWithMask;
                    }
                }

                psConstant = new List<Vector4>();
                drawArg.PixelShaderConstant = psConstant;

                psConstant.Add(new Vector4(thre,thre,thre,thre));
                psConstant.Add(new Vector4(1f, 1f, 1f,1f));
                psConstant.Add(new Vector4(0f, 0f, 0f, 0f));
                // The alpha of c3 is 0, so the final lrp keeps the source alpha. Worked example:
                // with threshold 0.3 and intensity 0.5, a channel at 0.5 thresholds to 1 and
                // blends to 0.5·1 + 0.5·0.5 = 0.75.
                psConstant.Add(new Vector4(value,value,value,0f));

                Drawing.Draw(drawArg);

                // The temporary mask target is disposed right after the draw, so it lives for a
                // single frame.
                if(masktexture != null)
                { masktexture.Dispose(); }

            }

            else
            {
                drawArg.Vertex = vertex;
                drawArg.RenderingTarget = output;
                drawArg.Texture0 = input;
                if (isMono)
                {
                    drawArg.PixelShader = mypluginRes.BWShader;
                }
                else
                {
                    drawArg.PixelShader = mypluginRes.ColorShader;
                }
                
                psConstant = new List<Vector4>();
                drawArg.PixelShaderConstant = psConstant;
                psConstant.Add(new Vector4(thre, thre, thre, thre));
                psConstant.Add(new Vector4(1f, 1f, 1f, 1f));
                psConstant.Add(new Vector4(0f, 0f, 0f, 0f));
                psConstant.Add(new Vector4(value, value, value, 0f));

                Drawing.Draw(drawArg);
            }
            return true;
		}

        /// <summary>
        /// Each shader is assembled from string pieces. The shared core does this: sub computes
        /// channel minus threshold, and cmp picks c1 (white) where that is at least zero and c2
        /// (black) otherwise. Then lrp with c3 mixes that result against the original texel t0.
        /// </summary>
        public override PluginResource CreatePluginResource()
        {
            var mypluginRes = new ThresholdEffectResource();

		    var colorShader = @"   ps_1_3                                                          
                                                                                        
                        tex         t0                                                  
		";
        colorShader += @"		mov			r0, t0											
                        sub         r1, r0, c0                                          
                        cmp         r0.rgb, r1, c1, c2                                  
		";
        colorShader += @"		lrp			r0, c3, r0, t0											
                    ";


		    // The black-and-white variants add dp3 with the standard luma weights after
		    // thresholding, so a pixel where only red passes gives 0.299 grey.
		    var bwShader = @"   ps_1_3                                                      
                                                                                    
                        def         c4,  0.299,  0.587,  0.114,  0.000              
                                                                                    
                        tex         t0                                              
		";
		    bwShader += @"		mov			r0, t0											
                        sub         r1, r0, c0                                      
                        cmp         r0.rgb, r1, c1, c2                              
                        dp3         r0, r0, c4                                      
		";
		    bwShader += @"		lrp			r0, c3, r0, t0											
                    ";
            
            mypluginRes.ColorShader = new PixelShader(colorShader);
            mypluginRes.BWShader = new PixelShader(bwShader);

            var colorShaderWithMask = @"   ps_1_3                                                          
                                                                                        
                        tex         t0                                                  
                        tex         t1                                                  
		";

            colorShaderWithMask += @"		mov			r0, t0											
                        sub         r1, r0, c0                                          
                        cmp         r0.rgb, r1, c1, c2                                  
		";
            colorShaderWithMask += @"		lrp			r0, c3, r0, t0											
		";
            // lrp by t1 keeps the thresholded pixel where the mask is 1 and the original where it
            // is 0.
            colorShaderWithMask += @"       lrp         r0, t1, r0, t0											
                    ";


            var bwShaderWithMask = @"   ps_1_3                                                      
                                                                                    
                        def         c4,  0.299,  0.587,  0.114,  0.000              
                                                                                    
                        tex         t0                                              
                        tex         t1                                              
		";
            bwShaderWithMask += @"		mov			r0, t0											
                        sub         r1, r0, c0                                      
                        cmp         r0.rgb, r1, c1, c2                              
                        dp3         r0, r0, c4                                      
		";
            bwShaderWithMask += @"		lrp			r0, c3, r0, t0											
		";
            bwShaderWithMask += @"       lrp         r0, t1, r0, t0											
                    ";


            mypluginRes.ColorShaderWithMask = new PixelShader(colorShaderWithMask);
            mypluginRes.BWShaderWithMask = new PixelShader(bwShaderWithMask);

            var colorShaderWithInvMask = @"   ps_1_3                                                          
                                                                                        
                        tex         t0                                                  
                        tex         t1                                                  
		";

            colorShaderWithInvMask += @"		mov			r0, t0											
                        sub         r1, r0, c0                                          
                        cmp         r0.rgb, r1, c1, c2                                  
		";
            colorShaderWithInvMask += @"		lrp			r0, c3, r0, t0											
		";
            // The inverted variants use 1-t1, so the effect shows where the mask is 0.
            colorShaderWithInvMask += @"       lrp         r0, 1-t1, r0, t0											
                    ";


            var bwShaderWithInvMask = @"   ps_1_3                                                      
                                                                                    
                        def         c4,  0.299,  0.587,  0.114,  0.000              
                                                                                    
                        tex         t0                                              
                        tex         t1                                              
		";
            bwShaderWithInvMask += @"		mov			r0, t0											
                        sub         r1, r0, c0                                      
                        cmp         r0.rgb, r1, c1, c2                              
                        dp3         r0, r0, c4                                      
		";
            bwShaderWithInvMask += @"		lrp			r0, c3, r0, t0											
		";
            bwShaderWithInvMask += @"       lrp         r0, 1-t1, r0, t0											
                    ";


            mypluginRes.ColorShaderWithInvMask = new PixelShader(colorShaderWithInvMask);
            mypluginRes.BWShaderWithInvMask = new PixelShader(bwShaderWithInvMask);

            // The resource is registered with the base particle-effect setup before it is returned
            // to the caller.
            this.createParticleEffectPluginResource(mypluginRes);
            return mypluginRes;
        }

		/// <summary>
		/// The cast throws InvalidCastException if a different resource type is passed in.
		/// </summary>
		public override void SetPluginResource(PluginResource res)
		{
		    this.mypluginRes = (ThresholdEffectResource)res;
			base.SetPluginResource(this.mypluginRes);
		}

        public override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
        {
            // The quad is built before the state becomes OPEN, so a draw in the OPEN state always
            // has a vertex.
            setRectVertex(this.SourceElement.Width, this.SourceElement.Height);
            base.OnCreateInstanceResource(schd, setting);
            this.InstanceResourceState = ResourceState.OPEN;
        }

        public override void OnClearInstanceResource()
        {
            clearRectVertex();
            base.OnClearInstanceResource();
            // The state returns to NEW, which lets OnCreateInstanceResource run again later.
            this.InstanceResourceState = ResourceState.NEW;
        }

		/// <summary>
		/// Loads the menu icon from the embedded resource Threshold.xaml. A missing resource makes
		/// GetManifestResourceStream return null and the StreamReader constructor throw; that
		/// error, like any XAML parse error, is logged, asserted and rethrown.
		/// </summary>
		public override System.Windows.UIElement CreateIcon()
		{
			try
			{
				System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				using(System.IO.StreamReader myIOS = new System.IO.StreamReader(myAssembly.GetManifestResourceStream("Threshold.xaml"), System.Text.Encoding.UTF8))
				{
				System.Windows.UIElement myUIElement = (System.Windows.UIElement)System.Windows.Markup.XamlReader.Load(myIOS.BaseStream);
				return myUIElement;
				}

			}
			catch(Exception ex)
			{
				Debug.Log("Error accessing resources!" + ex.Message);
				Debug.DebugAssert(false);
				throw;
			}
		}

	    /// <summary>
	    /// Each branch forwards the disposing flag to the base class inside finally, so base
	    /// cleanup runs even if local cleanup throws.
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
