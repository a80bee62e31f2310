/*
 * Fills the base's cache with a MoveTransition built from the stored direction and option flag.
 */
using AudioPlayback;

internal class MoveTransitionProvider : MoveTransitionProviderBase {
	private MoveTransition.MoveDirection direction;
	private bool option;

	internal MoveTransitionProvider(MoveTransition.MoveDirection direction, bool option) {
		this.direction = direction;
		this.option = option;
	}

	public ITransition CreateTransition() {
		return new MoveTransition(direction, option);
	}
}
