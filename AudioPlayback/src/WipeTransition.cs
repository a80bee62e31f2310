/*
 * Draws a wipe with a shader. Progress is stretched by 1.2 into a soft band whose visible and
 * invisible edges sit 0.2 apart. The direction picks the X or Y technique and whether the edges
 * move up from 0 or down from 1. Once progress reaches 1, the input is passed through with no
 * shader draw.
 */
using AudioPlayback;

/// <summary>
/// ワイプ系トランジション.
/// </summary>
internal sealed class WipeTransition : TransitionBase
{
	private readonly WipeDirection type;

	/// <summary>
	/// 生成子. 透過処理はシェーダで行われます.
	/// </summary>
	/// <param name="type">ワイプ方向の列挙値</param>
	public WipeTransition(WipeDirection type) : base("Transition\\wipe.fxo")
	{
		this.type = type;
	}

	public sealed override void apply(CycleTarget target, CycleTarget input, ITransition.Parameter param)
	{
		if (1 <= param.progress) {
			TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetRefTexture(), param);
			return;
		}

		// At progress 0.5, a is about 0.6, so Top or Left gets visible 0.4 and invisible 0.6, and
		// Right or Bottom mirror these to 0.6 and 0.4.
		float a = (float)(param.progress*(double)1.2f);

		float invisible = 0;
		float visible = 0;
		string technique = null;
		switch (this.type) {
			case WipeDirection.Top:
				visible = (float)( a - (double)0.2f );
				invisible = (float)a;
				technique = "WipeY";
				break;
			case WipeDirection.Left:
				visible = (float)( a - (double)0.2f );
				invisible = (float)a;
				technique = "WipeX";
				break;
			case WipeDirection.Right:
				visible = (float)(1-(a - (double)0.2f));
				invisible = (float)(1-a);
				technique = "WipeX";
				break;
			case WipeDirection.Bottom:
				visible = (float)(1-(a - (double)0.2f));
				invisible = (float)(1-a);
				technique = "WipeY";
				break;
		}

		input.Cycle();

		this.drawEffect.setTechnique(technique);
		this.drawEffect.setFloat("visible", visible);
		this.drawEffect.setFloat("invisible", invisible);
		this.Draw(input, true);

		TransitionHelper.applyTransform(target.GetTargetTexture(), input.GetTargetTexture(), param);
	}

	public enum WipeDirection {
		Bottom = 3, Right = 2, Left = 1, Top = 0
	}
}
