/*
 * CreateTransition returns a new EmphasizeTransition on every call, with no caching.
 */
using AudioPlayback;

internal class NullTransitionProvider : NullTransitionProviderBase {
	public ITransition CreateTransition() {
		return new EmphasizeTransition();
	}
}
