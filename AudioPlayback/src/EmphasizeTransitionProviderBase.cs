/*
 * Hands out a Func returning one shared EmphasizeTransition. It is created directly on the first
 * call, not through the derived CreateTransition.
 */
using AudioPlayback;

internal class EmphasizeTransitionProviderBase {
	private ITransition cachedTransition;

	[global::System.Runtime.CompilerServices.SpecialName]
	internal global::System.Func<ITransition> TransitionFactory() {
		return new global::System.Func<ITransition>(GetOrCreateTransition);
	}

	private ITransition GetOrCreateTransition() {
		if (cachedTransition == null) {
			cachedTransition = new EmphasizeTransition();
		}
		return cachedTransition;
	}
}
