/*
 * Hands out a Func that returns one transition. The first call casts this to
 * WipeTransitionProvider and uses its CreateTransition, and later calls reuse that instance.
 */
using AudioPlayback;

internal class WipeTransitionProviderBase {
	private ITransition cachedTransition;

	[global::System.Runtime.CompilerServices.SpecialName]
	internal global::System.Func<ITransition> TransitionFactory() {
		return new global::System.Func<ITransition>(GetOrCreateTransition);
	}

	private ITransition GetOrCreateTransition() {
		if (cachedTransition == null) {
			cachedTransition = ((WipeTransitionProvider)this).CreateTransition();
		}
		return cachedTransition;
	}
}
