/*
 * Builds a WipeTransition from the stored direction for the base class's one-time cache.
 */
using AudioPlayback;

internal class ShaderTransitionProvider : TransitionProviderBase2 {
	private WipeTransition.WipeDirection direction;

	public ITransition CreateTransition() {
		return new WipeTransition(direction);
	}
}
