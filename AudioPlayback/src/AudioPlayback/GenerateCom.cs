/*
 * Spawns a child particle from the factory by name when IsTime allows it, configures the child
 * from the spawner, and appends it to the spawner's Childs. Proc only checks for nulls, leaves the
 * timing decision to IsTime, which subclasses override, and leaves the work to Gen. The flags, set
 * through the Inherit methods, choose which of the spawner's translation, velocity, rotation and
 * scale the child takes, and whether random scale, position and color apply. By default
 * translation, scale and living scale are inherited and the rest are off.
 */
using AudioPlayback;
using System;
using System.Linq;

namespace AudioPlayback{
	public class GenerateCom : I_ParticleCommand ,IDisposable
	{
		protected bool TrsInherited;//親の座標を継承するか．
		protected bool rot;//親の回転を継承するか．
		protected bool SclInherited;//親のスケールを継承するか．
		protected bool VelInherited;//親のvelを継承する
		protected bool RandomSclEnabled;//生成されるパーティクルのfactoryに設定されたスケールに乗算するランダムなスケール値．
		protected bool rdmCol;//生成されるパーティクルのfactoryに設定された色に乗算するrgb値．
		protected bool livingScl;//自分の生成時のスケールを継承。
		/// <summary>
		/// When set, Gen shifts the child's Pos on each axis by a random amount of up to 20 times
		/// its SclOfst either way.
		/// </summary>
		protected bool rdmGenPos;

		/// <summary>
		/// For this class, the exact number of frames after StartTime at which the single spawn
		/// happens; CycleGenerateCom uses it as the repeat period.
		/// </summary>
		protected long time;//生成時間
		protected string name;
		/// <summary>
		/// One generator is shared by all spawns from this command.
		/// </summary>
		protected System.Random random;

	    public GenerateCom( string name_, long time_ ){
		    time = time_;
		    name = name_;
		    SclInherited = true ;
		    TrsInherited = true ;
		    rot = false ;
		    VelInherited = false ;
		    rdmCol = false ;
		    RandomSclEnabled = false ;
		    livingScl = true ;
		    rdmGenPos = false;
		    random = new System.Random(  );
	    }

	    public virtual void Proc( C_Particle tgt_, DrawSchedule schedule_ ){
		    if( tgt_ != null && schedule_ != null ){
			    if( IsTime(tgt_,schedule_) ){
				    Gen( tgt_, schedule_ );
			    }
		    }
	    }

	    public void InheritTrs(bool  f_ ){	TrsInherited = f_;	}
	    public void InheritRot(bool  f_ ){	rot = f_;	}
	    public void InheritScl(bool  f_ ){	SclInherited = f_;	}
	    public void InheritVel(bool  f_ ){	VelInherited = f_;	}
	    public void InheritRdmScl(bool  f_ ){	RandomSclEnabled = f_;	}
	    public void InheritRdmCol(bool  f_ ){	rdmCol = f_;	}
	    public void InheritLivingScl(bool  f_ ){	livingScl = f_;	}
	    public void InheritRdmGenPos (bool  f_ ){ rdmGenPos = f_; }
	
	    /// <summary>
	    /// Returns the new child, or null when the factory gives null, a root already has 128
	    /// children, or velocity inheritance is on during a seek.
	    /// </summary>
	    protected virtual C_Particle Gen( C_Particle tgt_, DrawSchedule schedule_ ){
		    C_Particle gen;
		    C_InstanceInfo info;
		    //パーティクルのチェック
		    if( tgt_.IsRoot() ){
			    // Only roots are capped, at 128 direct children; non-root spawners have no limit
			    // here.
			    if( tgt_.Childs.Count >= 128 ){
				    return null;
			    }
	
		    }
		    info = tgt_.InstanceInfo;

		    gen = info.Factory.GenParticle( name, schedule_.renderTime, tgt_, info );
		
		    if( gen != null ){
			    int sprSeqSizeMax = 0;


                #region このgenの作られるフォルダー情報(フェンスなど)を参照していろいろ処理してる部分．#
			    //参照
			    C_SpriteSequence sprSeqRef = null;
			    I_HasSpriteSeqCom hasSprSeqName = null;
			    // Uses the first child command that names a sequence the factory knows, so that
			    // sequence's frames decide the size normalization.
			    foreach(var i_ in gen.Commands){
				    hasSprSeqName = i_ as I_HasSpriteSeqCom;
				    if( hasSprSeqName != null && gen.InstanceInfo.Factory.SpriteSequences.ContainsKey(hasSprSeqName.Name) ){
					    sprSeqRef = gen.InstanceInfo.Factory.SpriteSequences[hasSprSeqName.Name];
					    break;
				    }
			    }

			    //サイズ
			    if( sprSeqRef != null ){
				    foreach( var gen_ in sprSeqRef ){
					    sprSeqSizeMax = Math.Max( sprSeqSizeMax, gen_.Size );
				    }
			    }
			
			    //何かの影響を受けるソースImageの大きさを計算するのよ。
			    float rate = sprSeqSizeMax > 0 ? ParticleElementDefines.STANDARD_PARTICLE_SIZE/(float)sprSeqSizeMax : 1f;
						
			    // rate scales the largest frame to STANDARD_PARTICLE_SIZE; a largest frame twice
			    // that size gives 0.5, and no sequence gives 1. SclGen keeps the rate so that
			    // ScaleCom and CycleScaleCom can reapply it when they overwrite Scale.
			    gen.SclGen = rate;
			
			    gen.Scale.x *= rate;
			    gen.Scale.y *= rate;
			    gen.Scale.z *= rate;



			    // The child copies the continuum flag and DyingTime from its spawner.
			    gen.IsContinuum = tgt_.IsContinuum ;


			    //生成したパーティクルの余命を設定できる
			    gen.DyingTime = tgt_.DyingTime ;

			    #endregion
			
			    #region 親の設定を継承する設定がオンになっていたら．#

			    //親の放つ座標設定を継承．
			    if( TrsInherited ){
				    // Roots place the child at the instance's RefPos; other spawners use their own
				    // parent's Pos plus Translation. With the flag off, the factory's translation
				    // stays as it is.
				    if( tgt_.IsRoot() ){
					    gen.Translation.Set(info.RefPos);
				    }else{
					    using( Vector3 t = new Vector3( tgt_.Parent.Pos ) )
					    {
						    t.Add( tgt_.Parent.Translation );
						    gen.Translation.Set( t );
					    }
				    }
			    }

			    //速度の継承

			    if( VelInherited ){
				    // While seeking, Gen returns null here and the child is never added to Childs.
				    if( schedule_.isSeeked ){
					    //シーク時は出ない．
					    return null;
				    }
				    if( tgt_.IsRoot() ){
					    // A root gives half the reference velocity, reversed, with z set to 0: a
					    // RefVel of (4, -2) gives (-2, 1).
					    using( Vector3 t = new Vector3( info.RefVel.x*-1f/2f, info.RefVel.y*-1f/2f, 0f) )
					    {
						    gen.Velocity.Set(t);
					    }
				    }else{
					    gen.Velocity.Set( tgt_.Parent.Velocity );
				    }
			    }

			    //回転の継承
			    if( rot && !tgt_.IsRoot() ){
				    gen.Rot.Set( tgt_.Parent.Rot );
			    }

			    //スケールの継承
			    if( SclInherited ){
				    // This value may be overwritten below when random scale is on.
				    gen.SclOfst = info.Size;
			    }

			    //親の大きさを影響を無しに.
			    gen.InstanceInfo.IgnoreParentScl = ( !livingScl ? true : false);

			    #endregion
			
			    #region generateした時のランダム系#

			    //ランダムなスケール値を取得
			    if( RandomSclEnabled ){
				    // Random scale replaces SclOfst with a value in [0, info.Size), overriding the
				    // inherited size.
				    gen.SclOfst = (float)(random.NextDouble() * info.Size);
			    }

			    //位置のランダム系
			    if( rdmGenPos ){
				    // This runs after the scale steps, so it uses the final SclOfst: an SclOfst of
				    // 0.5 gives offsets within ±10 on each axis.
				    gen.Pos.x += (float)(gen.SclOfst*((double)random.NextDouble()-0.5)*2*20);
				    gen.Pos.y += (float)(gen.SclOfst*((double)random.NextDouble()-0.5)*2*20);
				    gen.Pos.z += (float)(gen.SclOfst*((double)random.NextDouble()-0.5)*2*20);
			    }



			    //RGB値を倍々に、ランダムに設定．
			    if( rdmCol ){
				    // Each ColorMod channel gets its own random value in [0, 1).
				    gen.ColorMod.x = (float)random.NextDouble();
				    gen.ColorMod.y = (float)random.NextDouble();
				    gen.ColorMod.z = (float)random.NextDouble();
			    }
			    #endregion
			
			    gen.Dirty = true;
    				
			    // Once added, the child counts toward the 128 cap and toward CycleGenerateCom's
			    // last-child checks.
			    tgt_.Childs.Add( gen );
		    }
		    return gen;
	    }




	    /// <summary>
	    /// Fires once, only while TimeOfPathogeny is still long.MaxValue and exactly time frames
	    /// after StartTime: StartTime 40 and time 10 fire at renderTime 50 only.
	    /// </summary>
	    protected virtual bool IsTime( C_Particle tgt_, DrawSchedule schedule_ ){
		    if( tgt_.TimeOfPathogeny == long.MaxValue &&
			    schedule_.renderTime - tgt_.StartTime == time ){
			    return true;
		    }else{
			    return false;
		    }
	    }





		protected virtual void Dispose(bool a){
			if(a){
				//disposeメソッドから呼ばれた場合は、デストラクタ内部で開放したリソースを解放していく。
				if( name != null ) this.name = null;
			}else{
				ReleaseName();
			}
		}

		private void ReleaseName(){
			if( name != null ) name = null;
		}

		public  void Dispose(){
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}


	}
}
