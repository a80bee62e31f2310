/*
 * Sets a particle's x and y scale each frame from the time since StartTime, wrapped by cycle.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class CycleScaleCom : I_ParticleCommand{
		protected float max;
		protected float min;
		protected long cycle;
		protected C_ParamFloat param;
		public CycleScaleCom( long cycle_, float min_, float max_ ){
			cycle = cycle_;
			min = min_;
			max = max_;
		}
		public CycleScaleCom( long cycle_, C_ParamFloat param_ ){
			cycle = cycle_;
			param = param_;
		}

		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){
				float s;
				long c, t;
				C_ParamFloat param_;
				c = cycle;
				t = (schedule_.renderTime-tgt_.StartTime)%c;
				// Without a param this is a half sine wave. With min 1, max 2 and cycle 100, s is
				// 1 at t 0 and 2 at t 50. When a param is given, param.Calc(t) replaces this
				// value.
				s = (float)( (max-min)*System.Math.Sin(t/(double)c*Math.PI) + min );

				param_ = param;
				if( param_ != null ){
					s = param_.Calc( t );
				}
				tgt_.Scale.x = tgt_.SclGen * s;
				tgt_.Scale.y = tgt_.SclGen * s;
				tgt_.Dirty = true;
			}
		}
	}
}
