/*
 * Maps an easing name to one of five shared curve objects that turn a progress fraction into the
 * blend weight the key classes use. The static constructor registers the curves once; each
 * instance picks one by name, falling back to Rigid, and Calc forwards to it.
 */
using System.Collections.Generic;

namespace AudioPlayback
{
	//
	//	イージング！
	//

	public class C_Easing
	{
		public interface I_EaseFunc
		{
			float Calc(float f_);
		};

		public class Rigid : I_EaseFunc
		{
			/// <summary>
			/// A weight of 0 keeps a key at its starting value.
			/// </summary>
			public virtual float Calc(float f_)
			{
				return 0;
			}
		}

		public class Linear : I_EaseFunc
		{
			public virtual float Calc(float f_)
			{
				return f_;
			}
		}

		public class Fast_Slow : I_EaseFunc
		{
			public virtual float Calc(float f_)
			{
				double inv = 1.0 - f_;
				return (float)(1.0 - (inv * inv));
			}
		}

		public class Slow_Fast : I_EaseFunc
		{
			public virtual float Calc(float f_)
			{
				double f = f_;
				return (float)(f*f);
			}
		}

		public class Slow_Slow : I_EaseFunc
		{
			public virtual float Calc(float f_)
			{
				// At 0.5, Fast_Slow gives 0.75 and Slow_Fast gives 0.25; this curve, the square of
				// Fast_Slow, gives 0.5625.
				double inv = 1.0 - f_;
				float f = (float)(1.0 - (inv * inv));

				return (float)((double)f*f);
			}
		}

		protected static SortedList<string, I_EaseFunc> funcs;

		static C_Easing()
		{
			funcs = new SortedList<string, I_EaseFunc>();
			funcs.Add("Rigid", new Rigid());
			funcs.Add("Linear", new Linear());
			funcs.Add("Fast_Slow", new Fast_Slow());
			funcs.Add("Slow_Fast", new Slow_Fast());
			funcs.Add("Slow_Slow", new Slow_Slow());
		}

		protected I_EaseFunc func;

		public C_Easing(string name_)
		{
			if (funcs.ContainsKey(name_))
			{
				this.func = funcs[name_];
			}
			else
			{
				this.func = funcs["Rigid"];
			}
		}

		public float Calc(float v_)
		{
			return this.func.Calc(v_);
		}
	}
}
