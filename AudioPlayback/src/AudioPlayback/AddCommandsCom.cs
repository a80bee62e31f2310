/*
 * Holds a list of particle commands and passes the whole list to the target particle through
 * AddCommands when its trigger frame comes. A start of -1 fires on the frame whose renderTime
 * equals the particle's TimeOfPathogeny. Any other value fires when StartTime plus start_time
 * equals renderTime, so StartTime 100 and start 30 fire at 130.
 */
using AudioPlayback;
using System;
using System.Collections.Generic;
namespace AudioPlayback{
	public class AddCommandsCom : I_ParticleCommand ,IDisposable{
		protected long start_time;//-1の時は最後に、1count待ち
		protected List<I_ParticleCommand> commands;


		public AddCommandsCom( long start_ ){
			start_time = start_;	
			commands = new List<I_ParticleCommand>();
		}

		public void Add( I_ParticleCommand c_ ){
			commands.Add( c_ );
		}

		public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
			if( tgt_ != null && schedule_ != null ){
				if( start_time == -1 ){
					if( schedule_.renderTime == tgt_.TimeOfPathogeny ){
						tgt_.AddCommands( commands );
					}
				}else if( schedule_.renderTime == tgt_.StartTime+start_time ){
					tgt_.AddCommands( commands );
				}
			}
		}

		protected virtual void Dispose(bool a){
			if(a){
				//disposeメソッドから呼ばれた場合は、デストラクタ内部で開放したリソースを解放していく。
				commands.Clear();
			}else{
				ClearCommands();
			}
		}

		private void ClearCommands(){
			commands.Clear();
		}

		public  void Dispose(){
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	}
}
