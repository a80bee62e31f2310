/*
 * Draws the reference texture straight into the target with the transform, without cycling the
 * input. zoomParam moves from size to 1 as progress rises: with size 2 and progress 0.25 it is
 * 0.75 × 2 + 0.25 = 1.75, and alpha equals progress.
 */
using AudioPlayback;

/// <summary>
/// シェーダによるズーム系トランジション.
/// </summary>
internal sealed class ZoomTransition : TransitionBase
{
	private readonly float size;

	/// <summary>
	/// 生成子.
	/// </summary>
	/// <param name="size">ズームサイズ</param>
	public ZoomTransition(float size) : base("Transition\\zoom.fxo")
	{
		this.size = size;
	}

	public sealed override void apply(CycleTarget target, CycleTarget input, ITransition.Parameter param)
	{
		// At progress 1 or more, the zoom is skipped and the reference texture is transformed
		// directly into the target.
		if ( 1 <= param.progress ) {
			TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetRefTexture(), param);
			return;
		}

		this.drawEffect.setTechnique("Zoom");
		this.drawEffect.setFloat("zoomParam", (float)((1.0 - param.progress) * this.size + param.progress));
		this.drawEffect.setFloat("alpha", param.progress);
		this.drawEffect.setMatrix("transform", param.transform);

		DrawArg arg = default(DrawArg);
		arg.RenderingTarget	= target.GetTargetTexture();
		arg.Texture0		= input.GetRefTexture();
		arg.Vertex			= VertexCache.GetRectVertex(target.ActualWidth, target.ActualHeight);
		arg.Effect			= this.drawEffect;
		arg.TextureFilter = TextureFiltering.Linear;
		Drawing.Draw(arg);
	}
}
