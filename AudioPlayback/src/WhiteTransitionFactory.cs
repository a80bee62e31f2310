/*
 * GetTransition creates one WhiteTransition lazily and returns it on every call. CreateTransition
 * builds a fresh instance each time, apart from that cache.
 */
using System;
using AudioPlayback;

/// <summary>
/// ホワイトトランジションを一度だけ生成して使い回します.
/// </summary>
internal class WhiteTransitionFactoryBase
{
	private ITransition transition;

	internal Func<ITransition> CreateFactory()
	{
		return new Func<ITransition>(GetTransition);
	}

	private ITransition GetTransition()
	{
		if (transition == null) {
			transition = new WhiteTransition();
		}
		return transition;
	}
}

internal class WhiteTransitionFactory : WhiteTransitionFactoryBase
{
	public ITransition CreateTransition()
	{
		return new WhiteTransition();
	}
}
