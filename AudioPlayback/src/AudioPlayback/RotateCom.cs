/*
 * Drives all three rotation angles from a vector curve sampled at the time since StartTime, where
 * a value of 1 means one full turn.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class RotateCom : I_ParticleCommand ,IDisposable{
		protected C_ParamVector3 param;
		public RotateCom(C_ParamVector3  param_  ){
			param = param_;
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( param != null && tgt_ != null && schedule_ != null ){
				Vector3 r;
				long t = schedule_.renderTime - tgt_.StartTime;
				r = param.Calc( t );
				// An r.z of 0.25 gives π/2 radians; values above 1 keep turning past a full circle
				// with no wrap.
				tgt_.Rot.x = (float)(r.x*Math.PI*2);
				tgt_.Rot.y = (float)(r.y*Math.PI*2);
				tgt_.Rot.z = (float)(r.z*Math.PI*2);

				tgt_.Dirty = true;
			}
		}

		/// <summary>
		/// Disposes param only if it implements IDisposable, then nulls it in both branches, after
		/// which Proc does nothing.
		/// </summary>
		protected virtual void Dispose(bool a){
			if(a){
				//disposeメソッドから呼ばれた場合は、デストラクタ内部で開放したリソースを解放していく。
				if( param != null ){
					IDisposable d = param as IDisposable;
					if( d != null ) d.Dispose();
					param = null;
				}
			}else{
				//finalizerで呼ばれた場合は、必ず他のクラスのdisposeメソッドを呼ぶ。
				ReleaseParam();
			}
		}

		private void ReleaseParam(){
			if( param != null ){
				IDisposable d = param as IDisposable;
				if( d != null ) d.Dispose();
				param = null;
			}
		}

		public  void Dispose(){
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

	}
}
