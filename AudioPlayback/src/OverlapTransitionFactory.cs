/*
 * Caches a single overlap transition. The delegate from CreateFactory builds it on the first call
 * through the derived CreateTransition and returns that same instance afterwards. The cast
 * requires the runtime type to be OverlapTransitionFactory.
 */
using System;
using AudioPlayback;

/// <summary>
/// オーバーラップ系トランジションを一度だけ生成して使い回します.
/// </summary>
internal class OverlapTransitionFactoryBase
{
	private ITransition transition;

	internal Func<ITransition> CreateFactory()
	{
		return new Func<ITransition>(GetTransition);
	}

	private ITransition GetTransition()
	{
		if (transition == null) {
			transition = ((OverlapTransitionFactory)this).CreateTransition();
		}
		return transition;
	}
}

internal class OverlapTransitionFactory : OverlapTransitionFactoryBase
{
	private int blurLevel;
	private float blurStrengthH;
	private float blurStrengthV;

	internal OverlapTransitionFactory(int blurLevel, float blurStrengthH, float blurStrengthV)
	{
		this.blurLevel = blurLevel;
		this.blurStrengthH = blurStrengthH;
		this.blurStrengthV = blurStrengthV;
	}

	public ITransition CreateTransition()
	{
		return new OverlapTransition((uint)blurLevel, blurStrengthH, blurStrengthV);
	}
}
