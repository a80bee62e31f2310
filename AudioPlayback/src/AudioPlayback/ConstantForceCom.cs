/*
 * Adds a fixed force vector, built once from the constructor's x, y and z, to the particle's Force
 * on each Proc call and marks the particle dirty. Dispose releases the vector and nulls it, after
 * which Proc does nothing.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class ConstantForceCom : I_ParticleCommand ,IDisposable{
		protected Vector3 force;
		public ConstantForceCom( float x_, float y_, float z_ ){
			force = new Vector3( x_, y_, z_ );
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( force != null && tgt_ != null && schedule_ != null ){
				tgt_.Force.Add( force );
				tgt_.Dirty = true;
			}
		}

		protected virtual void Dispose(bool a){
			if(a){
				//disposeメソッドから呼ばれた場合は、デストラクタ内部で開放したリソースを解放していく。
				if( force != null ){
					force.Dispose();
					force = null;
				}
			}else{
				//finalizerで呼ばれた場合は、必ず他のクラスのdisposeメソッドを呼ぶ。
				ReleaseForce();
			}
		}

		private void ReleaseForce(){
			if( force != null ){
				force.Dispose();
				force = null;
			}
		}

		public  void Dispose(){
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

	}
}
