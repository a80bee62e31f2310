/*
 * Draws an emphasis transition. While progress is below 1, the input frame is first drawn with the
 * "Emphasize" technique into a private 640×480 target. That target is then blurred in five passes
 * and added back onto the input. TransitionHelper.applyTransform then writes the input to the
 * target. At progress 1 or more, only that last step runs.
 */
using System;
using AudioPlayback;

/// <summary>
/// 強調トランジション.
/// </summary>
internal sealed class EmphasizeTransition : TransitionBase
{
	private readonly DrawingEffect blurEffect;
	private readonly CycleTarget blurTarget;

	public EmphasizeTransition() : base("Transition\\emphasize.fxo")
	{
		this.blurEffect = new DrawingEffect("Transition\\overlap.fxo");
		this.blurTarget = new CycleTarget(640, 480);
	}

	public sealed override void apply(CycleTarget target, CycleTarget input, ITransition.Parameter param)
	{
		if (1 <= param.progress) {
			TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetRefTexture(), param);
			return;
		}

		this.drawEffect.setTechnique("Emphasize");
		// Scale falls linearly with progress: 0 gives 20, 0.5 gives 10.
		this.drawEffect.setFloat("scale", (float)((1.0 - param.progress) * 20.0));

		DrawArg arg = default(DrawArg);
		arg.RenderingTarget	= this.blurTarget.GetTargetTexture();
		arg.Texture0		= input.GetRefTexture();
		arg.Effect			= this.drawEffect;
		arg.Vertex			= VertexCache.GetRectVertex(this.blurTarget.ActualWidth, this.blurTarget.ActualHeight);
		Drawing.Draw(arg);

		this.blurEffect.setTechnique("Blur");
		// The blur offset is three pixels at progress 0 and shrinks linearly. Pass i spreads by
		// i×0.5 of it, so pass 5 reaches 2.5 times.
		float width = (float)(3.0 / (float)this.blurTarget.ActualWidth * (1.0 - param.progress));
		float[] blurParam = new float[4];
		for (int i = 1; i <= 5; i++) {
			float w = (float)((float)i * 0.5 * width);
			blurParam[0] = -w;
			blurParam[1] = -w;
			blurParam[2] = w;
			blurParam[3] = w;
			this.blurEffect.setFloatArray("blurParam", blurParam);
			TransitionBase.Draw(this.blurEffect, this.blurTarget, false);
		}

		DrawArg addArg = default(DrawArg);
		addArg.RenderingTarget		= input.GetRefTexture();
		addArg.Texture0				= this.blurTarget.GetTargetTexture();
		// The input is not cleared, so the blurred result is added onto its pixels instead of
		// replacing them.
		addArg.notClearRenderTarget	= true;
		addArg.Vertex				= VertexCache.GetRectVertex(input.ActualWidth, input.ActualHeight);
		addArg.TextureFilter		= TextureFiltering.Linear;
		addArg.destColorOp			= DrawArg.DestColorOp.Add;
		Drawing.Draw(addArg);

		TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetRefTexture(), param);
	}

	public void Reset()
	{
	}

	protected sealed override void Dispose2(bool disposing)
	{
		if (disposing) {
			// The nested finally blocks still release the target and the effect if an earlier
			// release throws.
			try {
				base.Dispose2(true);
			} finally {
				try {
					((IDisposable)this.blurTarget).Dispose();
				} finally {
					((IDisposable)this.blurEffect).Dispose();
				}
			}
		} else {
			base.Dispose2(false);
		}
	}
}
