/*
 * Picks a sprite frame from a named sequence by sweeping linearly from min toward max over each
 * cycle of time since the particle's StartTime.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class CycleFlipCom : I_HasSpriteSeqCom ,IDisposable{
		protected string name;
		protected int min;
		protected int max;
		protected long cycle;
		public CycleFlipCom( long cycle_, string name_, int min_, int max_ ){
			cycle = cycle_;
			min = min_;
			max = max_;
			name = name_;
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){
				C_InstanceInfo info;
				double p;
				long t,c;
				int no;
				info = tgt_.InstanceInfo;
				//ここでいうパーセント
				c = cycle;
				// p is the fraction of the current cycle. With cycle 10 and 13 frames elapsed, p =
				// 0.3; with min 0 and max 10, the index is (int)(10*0.3) = 3. Because p stays
				// below 1, max itself is never chosen when min < max. A cycle of 0 makes the
				// modulo throw.
				p = (double)( (schedule_.renderTime - tgt_.StartTime) % c ) / (double)c;
				no = (int)(min*(1-p) + max*p );
                //例外チェックを行わないver.
				tgt_.Sprite = info.Factory.SpriteSequences[name][no];
			}
		}
		public virtual string Name{
			get{	return name;	}
		}

		protected virtual void Dispose(bool a){
			if(a){
				//disposeメソッドから呼ばれた場合は、デストラクタ内部で開放したリソースを解放していく。
				if( name != null ) name = null;
			}else{
				ReleaseName();
			}
		}

		private void ReleaseName(){
			if( name != null ) name = null;
		}

		public  void Dispose(){
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	}
}
