/*
 * Hands out a Func that returns one transition. The first call casts this to TransitionProvider
 * and uses its CreateTransition, and later calls return that cached instance.
 */
using AudioPlayback;

internal class TransitionProviderBase {
	private ITransition cachedTransition;

	[global::System.Runtime.CompilerServices.SpecialName]
	internal global::System.Func<ITransition> TransitionFactory() {
		return new global::System.Func<ITransition>(GetOrCreateTransition);
	}

	private ITransition GetOrCreateTransition() {
		if (cachedTransition == null) {
			cachedTransition = ((TransitionProvider)this).CreateTransition();
		}
		return cachedTransition;
	}
}
