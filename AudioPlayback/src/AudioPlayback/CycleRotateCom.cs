/*
 * Sets all three rotation angles from the absolute renderTime, not from StartTime. Each axis
 * scales renderTime by its speed, wraps the result by cycle and maps it to 0..2π.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class CycleRotateCom : I_ParticleCommand{
		protected long  cycle;
		protected float speed_x;
		protected float speed_y;
		protected float speed_z;

		public CycleRotateCom( long cycle_, float speed_x_, float speed_y_, float speed_z_  ){
			cycle = cycle_;
			speed_x = speed_x_;
			speed_y = speed_y_;
			speed_z = speed_z_;
		}

		public CycleRotateCom( long cycle_ ){
			cycle = cycle_;
			speed_x = 0;
			speed_y = 0;
			speed_z = 1;
		}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){
				long t,c;
				c = cycle;
				// With cycle 100, speed 1 and renderTime 250, t = 50, which gives π radians. The
				// one-argument constructor spins only z, at speed 1.
				t = (long)(schedule_.renderTime*speed_x)%c;
				tgt_.Rot.x = (float)( t/(double)c*(Math.PI*2));
				c = cycle;
				t = (long)(schedule_.renderTime*speed_y)%c;
				tgt_.Rot.y = (float)( t/(double)c*(Math.PI*2));
				c = cycle;
				t = (long)(schedule_.renderTime*speed_z)%c;
				tgt_.Rot.z = (float)( t/(double)c*(Math.PI*2));
				tgt_.Dirty = true;
			}
		
		}
	}
}
