/*
 * Class-level attribute that turns its category key into the full category object when
 * constructed, by calling the global EffectCategories lookup, so readers of the attribute get the
 * name and priority rather than just the key.
 */
using System;

namespace AudioPlayback
{
	/// <summary>
	/// エフェクトエレメントのカテゴリー属性
	/// </summary>
	[AttributeUsage( AttributeTargets.Class )]
	public sealed class EffectElementCategoryAttribute : Attribute
	{
		private readonly EffectElementCategory category_;

		public EffectElementCategoryAttribute( EffectElementCategoryKey category_key ) {
			this.category_ = global::EffectCategories.GetCategory( category_key );
		}

		public EffectElementCategory Category {
			get { return this.category_; }
		}
	}
}
