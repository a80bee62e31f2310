/*
 * Renders an overlap transition. At progress 1 or more, it copies the reference texture straight
 * through the transform. Otherwise it cycles the input, optionally blurs it in passes that weaken
 * as progress grows, then fades it with the Fade technique and applies the transform into the
 * target. Bit 2 of the flags enables a downscaled blur for inputs larger than 307200 pixels. Bit 1
 * forces full alpha.
 */
using AudioPlayback;

/// <summary>
/// オーバーラップ系トランジション.
/// </summary>
internal sealed class OverlapTransition : TransitionBase
{
	/// <summary>
	/// blurLevel is the number of blur passes. The strengths are divided by the texture size, so
	/// the blur scales with resolution.
	/// </summary>
	private uint  blurLevel;
	private float blurStrengthH;
	private float blurStrengthV;

	/// <summary>
	/// 生成子.
	/// </summary>
	/// <param name="blurLevel">ぼかし回数</param>
	/// <param name="blurStrengthH">水平方向のぼかし強度</param>
	/// <param name="blurStrengthV">垂直方向のぼかし強度</param>
	public OverlapTransition(uint blurLevel, float blurStrengthH, float blurStrengthV) : base("Transition\\overlap.fxo")
	{
		this.blurLevel = blurLevel;
		this.blurStrengthH = blurStrengthH;
		this.blurStrengthV = blurStrengthV;
	}

	public sealed override void apply(CycleTarget target, CycleTarget input, ITransition.Parameter param)
	{
		if (1 <= param.progress) {
			TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetRefTexture(), param);
			return;
		}

		input.Cycle();

		if (0 < this.blurLevel) {

			int actualSize = input.ActualWidth*input.ActualHeight;
			// For 1920×1080, the scale is sqrt(307200 / 2073600) ≈ 0.385, which gives a 739×415
			// target. That target is blurred and drawn back with linear filtering, and it is
			// disposed in finally even if a draw throws.
			if ((param.flags & 2) != 0 && 307200 < actualSize){

				double dScale = System.Math.Sqrt( 307200.0 / actualSize);
				CycleTarget t = new CycleTarget((int)(input.ActualWidth * dScale), (int)(input.ActualHeight * dScale) );
				try{
					DrawArg arg = default(DrawArg);
					arg.RenderingTarget	= t.GetTargetTexture();
					arg.Texture0		= input.GetTargetTexture();
					arg.Vertex			= TransitionBase.GetVertex(t);
					arg.TextureFilter	= TextureFiltering.Linear;
					Drawing.Draw(arg);
				
					applyBlur(t, (float)param.progress);

					arg = default(DrawArg);
					arg.RenderingTarget	= input.GetTargetTexture();
					arg.Texture0		= t.GetTargetTexture();
					arg.Vertex			= TransitionBase.GetVertex(input);
					arg.TextureFilter	= TextureFiltering.Linear;
					Drawing.Draw(arg);
				}finally{
					t.Dispose();
				}
			}
			else {
				applyBlur( input, (float)param.progress );
			}
		}

		// fade

		this.drawEffect.setTechnique("Fade");
		// With flag bit 1 set, alpha stays at 1. Otherwise it follows progress.
		this.drawEffect.setFloat("alpha", (param.flags & 1)!= 0 ? 1f : (float)param.progress);
		this.Draw(input, true);

		TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetTargetTexture(), param);
	}

	private void applyBlur( CycleTarget input, float progress ) {
		
		// D = 1 − progress makes the blur fade to nothing at the end. With a strength of 8, a
		// width of 800 and progress 0.5, Wh = 0.005.
		double  D = 1.0 - progress;
		float Wh = (float)((double)this.blurStrengthH / (float)input.ActualWidth * D);
		float Wv = (float)((double)this.blurStrengthV / (float)input.ActualHeight * D);

		this.drawEffect.setTechnique("Blur");
		if (0 < this.blurLevel) {

			// Runs once for each i from 1 to blurLevel. Pass i offsets by i × 0.5 of the base
			// width, so 3 levels draw at 0.5, 1 and 1.5.
			for( uint i = 1 ; i-1 < this.blurLevel ; i++ ) {
				double p = (float)i * 0.5;
			
				float wi_h = (float)(Wh * p);
				float wi_v = (float)(Wv * p);
				float[] param = new float[4]{ -wi_h, -wi_v, wi_h, wi_v };
				this.drawEffect.setFloatArray("blurParam", param);
				TransitionBase.Draw(this.drawEffect, input, false);
			}
		}
	}
}
