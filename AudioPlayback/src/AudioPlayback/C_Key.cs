/*
 * Defines keyframe values that blend toward a following key by an eased fraction. The base class
 * builds the easing from a name and supplies placeholder Calc overloads for float, string and
 * Vector3. Each subclass overrides the overload matching its value type, so calling another
 * overload on it yields 0 or null.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
	// キー
	public class C_Key
	{
		protected C_Easing easing;

		public C_Key(string ease_)
		{
			this.easing = new C_Easing(ease_);
		}

		public virtual float Calc(float next_, float t_)
		{
			return 0;
		}

		public virtual string Calc(string next_, float t_)
		{
			return null;
		}

		public virtual Vector3 Calc(Vector3 next_, float t_)
		{
			return null;
		}
	}

	// キー:ベクトル3Ｄ
	public class C_KeyVector3 : C_Key, IDisposable
	{
		public Vector3 value;

		public C_KeyVector3(string ease_) : base(ease_)
		{
		}

		~C_KeyVector3()
		{
			if(this.value!=null)
			{
				this.value.Dispose();
				this.value = null;
			}
		}

		/// <summary>
		/// The eased weight w becomes t = 1 - w. A weight at or below 0 yields a new Vector3 built
		/// from this key's value, and one at or above 1 yields a new Vector3 built from next_.
		/// Otherwise each axis is blended in double precision.
		/// </summary>
		public override Vector3 Calc(Vector3 next_, float t_)
		{
			t_ = this.easing.Calc(t_);
			float t = 1.0f - t_;

			if(t>=1.0f)
			{
				return new Vector3(this.value);
			}
			else if(t<=0.0f)
			{
				return new Vector3(next_);
			}
			else
			{
				Vector3 v = this.value;

				return new Vector3(
					(float)((double)v.x * t + (double)next_.x * t_),
					(float)((double)v.y * t + (double)next_.y * t_),
					(float)((double)v.z * t + (double)next_.z * t_)
				);
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]
		bool disposing_)
		{
			if (disposing_)
			{
				if(this.value!=null)
				{
					this.value.Dispose();
					this.value = null;
				}
			}
			else
			{
				if(this.value!=null)
				{
					this.value.Dispose();
					this.value = null;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	// キー:文字列
	public class C_KeyString : C_Key, IDisposable
	{
		public string value;

		public C_KeyString(string ease_) : base(ease_)
		{
		}

		~C_KeyString()
		{
			if(this.value!=null)
			{
				this.value = null;
			}
		}

		/// <summary>
		/// Uses no easing and no blending: the value switches to next_ only once t_ reaches 1.
		/// </summary>
		public override string Calc(string next_, float t_)
		{
			if(t_>=1.0f)
			{
				return next_;
			}
			else
			{
				return this.value;
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]
		bool disposing_)
		{
			if (disposing_)
			{
				if(this.value!=null)
				{
					this.value = null;
				}
			}
			else
			{
				if(this.value!=null)
				{
					this.value = null;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	// キー:浮動小数
	public class C_KeyFloat : C_Key
	{
		public float value;

		public C_KeyFloat(string ease_) : base(ease_)
		{
		}

		public C_KeyFloat(float value_, string ease_) : base(ease_)
		{
			this.value = value_;
		}

		/// <summary>
		/// With value 10, next 20 and Linear at 0.25, t is 0.75 and the result is 12.5. Fast_Slow
		/// at 0.5 gives weight 0.75 and a result of 17.5.
		/// </summary>
		public override float Calc(float next_, float t_)
		{
			t_ = this.easing.Calc(t_);
			float t = (float)(1.0-t_);

			if(t>=1.0f)
			{
				return this.value;
			}
			else if(t<=0.0f)
			{
				return next_;
			}
			else
			{
				return (float)((double)value * t + (double)next_ * t_);
			}
		}
	}
}
