/*
 * Sets x and y scale each frame from a float curve sampled at the time since StartTime; z is left
 * unchanged.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class ScaleCom : I_ParticleCommand ,IDisposable{
		protected C_ParamFloat param;
		public ScaleCom( C_ParamFloat param_ ){
			param = param_;
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( param != null && tgt_ != null && schedule_ != null ){
				float f;
				long t;
				t = schedule_.renderTime - tgt_.StartTime;
				f = param.Calc( t );
				// Multiplying by SclGen keeps GenerateCom's sprite-size normalization: an SclGen
				// of 0.5 and a curve value of 2 give a scale of 1.
				tgt_.Scale.x = tgt_.SclGen * f;
				tgt_.Scale.y = tgt_.SclGen * f;

				tgt_.Dirty = true;
			}
		}

		/// <summary>
		/// Disposes param only if it implements IDisposable, then nulls it, after which Proc does
		/// nothing.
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
