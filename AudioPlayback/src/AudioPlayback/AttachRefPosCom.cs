/*
 * On each Proc call, moves the particle's Translation to the RefPos of its InstanceInfo and marks
 * it dirty.
 */
using AudioPlayback;

namespace AudioPlayback{
	public class AttachRefPosCom : I_ParticleCommand{
		public AttachRefPosCom(  ){
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){
				tgt_.Translation.Set( tgt_.InstanceInfo.RefPos );
				tgt_.Dirty = true;
			}
		}


	}
}
