/*
 * Returns a Func that hands out one KenBurnsAnimation, created on the first call. Sharing it works
 * because the animation has no fields and takes all input per call.
 */
using AudioPlayback;

internal class KenBurnsAnimationProvider {
	private IPresetAnimation cachedAnimation;

	internal KenBurnsAnimationProvider() {
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	internal global::System.Func<IPresetAnimation> AnimationFactory() {
		return new global::System.Func<IPresetAnimation>(GetOrCreateAnimation);
	}

	private IPresetAnimation GetOrCreateAnimation() {
		if (cachedAnimation == null) {
			cachedAnimation = new KenBurnsAnimation();
		}
		return cachedAnimation;
	}
}
