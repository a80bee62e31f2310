/*
 * Hands out a Func that returns one transition. The first call casts this to MoveTransitionProvider
 * and uses its CreateTransition, and later calls return that cached instance.
 */
using AudioPlayback;

internal class MoveTransitionProviderBase {
	private ITransition cachedTransition;

	[global::System.Runtime.CompilerServices.SpecialName]
	internal global::System.Func<ITransition> TransitionFactory() {
		return new global::System.Func<ITransition>(GetOrCreateTransition);
	}

	private ITransition GetOrCreateTransition() {
		if (cachedTransition == null) {
			cachedTransition = ((MoveTransitionProvider)this).CreateTransition();
		}
		return cachedTransition;
	}
}
