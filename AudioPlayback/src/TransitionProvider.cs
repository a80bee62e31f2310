/*
 * Fills the base's cache with a MoveTransition built from the stored direction and option flag.
 */
using AudioPlayback;

internal class TransitionProvider : TransitionProviderBase {
	private MoveTransition.MoveDirection direction;
	private bool option;

	internal TransitionProvider(MoveTransition.MoveDirection direction, bool option) {
		this.direction = direction;
		this.option = option;
	}

	public ITransition CreateTransition() {
		return new MoveTransition(direction, option);
	}
}
