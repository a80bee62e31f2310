/*
 * CreateTransition returns a new EmphasizeTransition on every call, with no caching.
 */
using AudioPlayback;

internal class EmphasizeTransitionProvider : EmphasizeTransitionProviderBase {
	public ITransition CreateTransition() {
		return new EmphasizeTransition();
	}
}
