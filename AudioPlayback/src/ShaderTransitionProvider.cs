/*
 * Builds a WipeTransition from the stored direction for the base class's one-time cache.
 */
using AudioPlayback;

internal class ShaderTransitionProvider : TransitionProviderBase2 {
	private WipeTransition.WipeDirection direction;

	internal ShaderTransitionProvider(WipeTransition.WipeDirection direction) {
		this.direction = direction;
	}

	public ITransition CreateTransition() {
		return new WipeTransition(direction);
	}
}
