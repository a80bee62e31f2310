/*
 * Repeating spawner that overrides IsTime. It spawns whenever renderTime is a multiple of time,
 * except on the particle's own start frame or after TimeOfPathogeny is set.
 */
using AudioPlayback;
using System;


namespace AudioPlayback
{
	public class CycleGenerateCom : GenerateCom
	{
		public CycleGenerateCom( string name_, long time_ ):base( name_, time_ ){
		}
		protected override bool IsTime( C_Particle tgt_, DrawSchedule schedule_ ){
		
			if( schedule_.renderTime == tgt_.StartTime ){
				return false;
			}
		
			if( tgt_.TimeOfPathogeny != long.MaxValue ){
				return false;
			}

			// With time 5, renderTime 10 and 15 pass and 12 does not; a time of 0 throws here.
			if( schedule_.renderTime%time != 0 ){
				return false;
			}

			if( tgt_.IsRoot() ){
				var info = tgt_.InstanceInfo;
				// While continuum is disabled, the root spawns nothing and instead snaps every
				// existing child to RefPos and Size.
				if( tgt_.HasChild() && tgt_.IsContinuum  &&
				    !info.IsContinuumEnable() ){
					foreach( var c_ in tgt_.Childs ){
						c_.Translation.Set(info.RefPos);
						c_.SclOfst = info.Size;
						c_.Dirty = true;
					}
					return false;
				}

				// If the last child already sits at RefPos with the current Size, a new one would
				// duplicate it.
				if( tgt_.HasChild() && tgt_.IsContinuum &&
				    (tgt_.Childs[tgt_.Childs.Count-1].Translation.x == info.RefPos.x && tgt_.Childs[tgt_.Childs.Count-1].Translation.y == info.RefPos.y &&
				     tgt_.Childs[tgt_.Childs.Count-1].SclOfst == info.Size) ){
					return false;
				}

				if( tgt_.HasChild() ){
					var lastChild = tgt_.Childs[tgt_.Childs.Count-1];
					// A same-named last child younger than one period blocks spawning, even on a
					// matching frame.
					if( name.CompareTo( lastChild.Name ) == 0 &&
					    schedule_.renderTime < lastChild.StartTime + time ){
						return false;
					}
				}
			}

			return true;
		}
	}
}
