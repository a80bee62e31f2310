/*
 * Renders a white transition. Progress 1 or more copies the reference texture. Otherwise the input
 * is cycled, drawn with the White technique at the current progress, and transformed into the
 * target.
 */
using AudioPlayback;

/// <summary>
/// ホワイトトランジション.
/// </summary>
internal sealed class WhiteTransition : TransitionBase
{
	/// <summary>
	/// 生成子.
	/// </summary>
	public WhiteTransition() : base("Transition\\white.fxo") { }

	public sealed override void apply(CycleTarget target, CycleTarget input, ITransition.Parameter param)
	{
		float progress = param.progress;
		if ( 1 <= progress ) {
			TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetRefTexture(), param);
			return;
		}

		input.Cycle();

		this.drawEffect.setTechnique("White");
		this.drawEffect.setFloat("progress", param.progress);
		this.Draw(input, true);

		TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetTargetTexture(), param);
	}
}
