/*
 * Immutable record that pairs a category key with a display name and a priority; all three are set
 * once in the constructor and exposed only through read-only properties.
 */
namespace AudioPlayback
{
	/// <summary>
	/// エフェクトエレメントカテゴリー
	/// </summary>
	public sealed class EffectElementCategory
	{
		private readonly EffectElementCategoryKey key_;
		private readonly string name_;
		private readonly double priority_;

		public EffectElementCategory( EffectElementCategoryKey key, string name, double priority ) {
			this.key_ = key;
			this.name_ = name;
			this.priority_ = priority;
		}

		public EffectElementCategoryKey Key {
			get { return this.key_; }
		}

		public string Name {
			get { return this.name_; }
		}

		public double Priority {
			get { return this.priority_; }
		}
	}
}
