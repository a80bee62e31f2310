/*
 * Captures start and direction once, then returns a Func that builds a single MoveAnimation from
 * them on the first call and returns that instance afterwards.
 */
using AudioPlayback;

internal class MoveAnimationProvider {
	private float startX;
	private float startY;
	private float directionX;
	private float directionY;
	private IPresetAnimation cachedAnimation;

	internal MoveAnimationProvider(float startX, float startY, float directionX, float directionY) {
		this.startX = startX;
		this.startY = startY;
		this.directionX = directionX;
		this.directionY = directionY;
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	internal global::System.Func<IPresetAnimation> AnimationFactory() {
		return new global::System.Func<IPresetAnimation>(GetOrCreateAnimation);
	}

	/// <summary>
	/// The fields are private and set only in the constructor, so the cached animation always
	/// matches them.
	/// </summary>
	private IPresetAnimation GetOrCreateAnimation() {
		if (cachedAnimation == null) {
			cachedAnimation = new MoveAnimation(startX, startY, directionX, directionY);
		}
		return cachedAnimation;
	}
}
