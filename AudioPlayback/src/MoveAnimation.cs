/*
 * Translates linearly with elapsed seconds: position is start plus direction times sec times
 * config.moveSpeed. Progress is ignored and nothing clamps the result.
 */
using AudioPlayback;

internal sealed class MoveAnimation : IPresetAnimation {
	private readonly float startX;
	private readonly float directionX;
	private readonly float startY;
	private readonly float directionY;

	internal MoveAnimation(float startX, float startY, float directionX, float directionY) {
		this.startX = startX;
		this.directionX = directionX;
		this.startY = startY;
		this.directionY = directionY;
	}

	public Matrix44 transform(IPresetAnimation.Parameter param, PresetAnimationConfiguration config) {
		Matrix44 result;
		// Direction (-1, 0) at speed 0.5 for sec 2, from start (1, 0), lands at (0, 0).
		float x = (float)((double)directionX * (double)param.sec * config.moveSpeed + startX);
		float y = (float)((double)directionY * (double)param.sec * config.moveSpeed + startY);
		result = new Matrix44();
		result.SetTransform2D(null, null, 0f, new Vector2(x, y));
		return result;
	}
}
