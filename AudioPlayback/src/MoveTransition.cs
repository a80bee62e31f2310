/*
 * Slides the input texture into the target from one edge by passing an eased offset, and
 * optionally a fade, to the move shader; at full progress it draws a plain transformed copy
 * instead.
 */
using AudioPlayback;

/// <summary>
/// 移動系トランジション.
/// </summary>
internal sealed class MoveTransition : TransitionBase
{
	private MoveDirection type;
	private bool alpha;

	/// <summary>
	/// 生成子. 坐標移動はシェーダで行われます.
	/// </summary>
	/// <param name="type">移動方向の列挙値</param>
	/// <param name="alpha">アルファ物体の有無</param>
	public MoveTransition(MoveDirection type, bool alpha) : base("Transition\\move.fxo")
	{
		this.type = type;
		this.alpha = alpha;
	}

	public sealed override void apply(CycleTarget target, CycleTarget input, ITransition.Parameter param)
	{
		// Once progress reaches 1, the shader pass is skipped and the input is copied with the
		// final transform.
		if (1 <= param.progress) {
			TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetRefTexture(), param);
			return;
		}

		this.drawEffect.setTechnique("Move");
		this.drawEffect.setMatrix("transform", param.transform);

		float[] offset = new float[2];
		float progress;
		// 2p−p² eases out (p=0.5 gives 0.75); a negative gradient mirrors it into an ease-in
		// (p=0.5 gives 0.25).
		if ( param.progressGradient < 0 ) {
			float p = (float)(1-param.progress);
			progress = (float)(1 - (float)(2.0*p - (double)p*p));
		} else {
			progress = (float)(2.0*param.progress - (double)param.progress*param.progress);
		}
		
		// The offset is 1−progress toward the named side: Bottom at progress 0.75 gives y=0.25.
		// Center matches no case, so both offsets stay 0.
		switch (this.type) {
			case MoveDirection.Bottom:
				offset[0] = 0;
				offset[1] = (float)(1 - progress);
				break;
			case MoveDirection.Top:
				offset[0] = 0;
				offset[1] =  progress - 1;
				break;
			case MoveDirection.Right:
				offset[0] = (float)(1 - progress);
				offset[1] = 0;
				break;
			case MoveDirection.Left:
				offset[0] = progress - 1;
				offset[1] = 0;
				break;
		}
		this.drawEffect.setFloatArray("offset", offset);
		// The fade follows raw, uneased progress.
		this.drawEffect.setFloat("alpha", this.alpha ? param.progress : 1);

		DrawArg arg = default(DrawArg);
		arg.RenderingTarget	= target.GetTargetTexture();
		arg.Texture0		= input.GetRefTexture();
		arg.Vertex			= VertexCache.GetRectVertex(target.ActualWidth, target.ActualHeight);
		arg.Effect			= this.drawEffect;
		arg.TextureFilter = TextureFiltering.Linear;
		Drawing.Draw(arg);
	}

	public enum MoveDirection {
		Top = 0, Center = 4, Right = 3, Left = 2, Bottom = 1
	}
}
