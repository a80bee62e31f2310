/*
 * Class-level attribute that holds one double priority, given where it is declared and read back
 * through Priority.
 */
using System;

namespace AudioPlayback
{
	/// <summary>
	/// エフェクトエレメントの優先度属性
	/// </summary>
	[AttributeUsage( AttributeTargets.Class )]
	public sealed class EffectElementPriorityAttribute : Attribute
	{
		private readonly double priority_;

		public EffectElementPriorityAttribute( double priority ) {
			this.priority_ = priority;
		}

		public double Priority {
			get { return this.priority_; }
		}
	}
}
