/*
 * Fills the base's cache with a MoveTransition built from the stored direction and option flag.
 */
using AudioPlayback;

internal class TransitionProvider : TransitionProviderBase {
	private MoveTransition.MoveDirection direction;
	private bool option;

	public ITransition CreateTransition() {
		return new MoveTransition(direction, option);
	}
}
