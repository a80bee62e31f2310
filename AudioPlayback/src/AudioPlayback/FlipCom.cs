/*
 * On each Proc call, sets the particle's sprite to one fixed frame: the sequence is looked up by
 * name in the factory's SpriteSequences and indexed by FrameIndex. Name exposes the sequence name
 * through I_HasSpriteSeqCom, and GenerateCom uses it to size new particles. An index outside the
 * sequence throws.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class FlipCom : I_HasSpriteSeqCom ,IDisposable{
		protected int FrameIndex;
		protected string name;
		public FlipCom( string name_, int no_  ){
			FrameIndex = no_;
			name = name_;
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){
				C_InstanceInfo info;
				info = tgt_.InstanceInfo;

				//例外チェックを行わないver.
				tgt_.Sprite = info.Factory.SpriteSequences[name][FrameIndex];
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
