/*
 * Turns the particle to face along its velocity in the xy plane, setting only Rot.z; a zero
 * velocity leaves the rotation unchanged.
 */
using AudioPlayback;
using System;

namespace AudioPlayback{
	public class FaceDirectionCom : I_ParticleCommand{
		public FaceDirectionCom(){}
		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){

				if( !tgt_.Velocity.IsZero() ){

					float y=0,x=0,rad=0;
					x = tgt_.Velocity.x;
					y = tgt_.Velocity.y;

					if( x == 0 ){
						if( y < 0 ){
							tgt_.Rot.z = (float)Math.PI;
						}else{
							tgt_.Rot.z = 0;
						}

					}else{
						// Subtracting π/2 maps an upward +y velocity to angle 0, which matches the
						// x == 0 branch.
						rad = (float)Math.Atan2( y, x );
						tgt_.Rot.z = (float)( rad-Math.PI/2);
					}
					tgt_.Dirty = true;
				}
			}
		}
	}
}
