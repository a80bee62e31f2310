/*
 * Marks the particle DEAD once more than life_time frames have passed since StartTime: life_time
 * 60 and StartTime 100 die at renderTime 161.
 */
using AudioPlayback;

namespace AudioPlayback{
	public class LifeTimeCom : I_ParticleCommand{
		protected long life_time;
		public LifeTimeCom( long life_time_ ){
			life_time = life_time_;
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){
				if( schedule_.renderTime - tgt_.StartTime > life_time ){
					tgt_.Status = C_Particle.STATUS.DEAD;
				}
			}
		}


	}
}
