/*
 * Builds a WipeTransition from the stored direction for the base class's one-time cache.
 */
using AudioPlayback;

internal class WipeTransitionProvider : WipeTransitionProviderBase {
	private WipeTransition.WipeDirection direction;

	internal WipeTransitionProvider(WipeTransition.WipeDirection direction) {
		this.direction = direction;
	}

	public ITransition CreateTransition() {
		return new WipeTransition(direction);
	}
}
