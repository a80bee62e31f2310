/*
 * Time-sorted float keyframe track. Calc clamps outside the key range, returns a key's own value
 * at its exact time, and between keys passes the elapsed fraction to the earlier key. Keys at 0
 * and 100 read at 25 give 0.25.
 */
namespace AudioPlayback
{
	// 時刻、値
	public class C_ParamFloat : System.Collections.Generic.SortedList<long, C_KeyFloat>
	{
		public float Calc(long t_)
		{
			if(this.Count==0)
			{
				return 0;
			}

			if(t_<=this.Keys[0])
			{
				return this.Values[0].value;
			}

			if(t_>=this.Keys[this.Count-1])
			{
				return Values[this.Count-1].value;
			}

			for(int i=0;i<this.Count;i++)
			{
				if(t_<this.Keys[i])
				{
					int ii = i-1;
					double elapsed = (float)(t_-this.Keys[ii]);
					float t = (float)(elapsed/(float)(this.Keys[i]-this.Keys[ii]));
					return this.Values[ii].Calc(Values[i].value, t);
				}

				if(t_==this.Keys[i])
				{
					return Values[i].value;
				}
			}

			return 0;
		}
	}
}
