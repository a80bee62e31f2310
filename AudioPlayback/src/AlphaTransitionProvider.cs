/*
 * Builds a ZoomTransition from the stored scale for the base class's one-time cache.
 */
using AudioPlayback;

internal class AlphaTransitionProvider : AlphaTransitionProviderBase {
	private float scale;

	internal AlphaTransitionProvider(float scale) {
		this.scale = scale;
	}

	public ITransition CreateTransition() {
		return new ZoomTransition(scale);
	}
}
