/*
 * Copies the parent particle's Matrix into the target's ConstrainMtx and marks it dirty; a
 * particle without a parent is left unchanged.
 */
using AudioPlayback;

namespace AudioPlayback{
	public class AttachParentCom : I_ParticleCommand{
		//親の行列を付与する
		public AttachParentCom(  ){
		
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && tgt_.Parent != null && schedule_ != null ){
				tgt_.ConstrainMtx = tgt_.Parent.Matrix;
				tgt_.Dirty = true;
			}
		}
	}
}
