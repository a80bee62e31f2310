/*
 * Builds a ZoomTransition from the stored scale for the base class's one-time cache.
 */
using AudioPlayback;

internal class ZoomTransitionProvider : ZoomTransitionProviderBase {
	private float scale;

	internal ZoomTransitionProvider(float scale) {
		this.scale = scale;
	}

	public ITransition CreateTransition() {
		return new ZoomTransition(scale);
	}
}
