/*
 * Hands out a Func that returns one transition. The first call casts this to
 * ZoomTransitionProvider and uses its CreateTransition, and later calls reuse that instance.
 */
using AudioPlayback;

internal class ZoomTransitionProviderBase {
	private ITransition cachedTransition;

	[global::System.Runtime.CompilerServices.SpecialName]
	internal global::System.Func<ITransition> TransitionFactory() {
		return new global::System.Func<ITransition>(GetOrCreateTransition);
	}

	private ITransition GetOrCreateTransition() {
		if (cachedTransition == null) {
			cachedTransition = ((ZoomTransitionProvider)this).CreateTransition();
		}
		return cachedTransition;
	}
}
