/**********************************************************************************************************************
	 パーティクルシステム
***********************************************************************************************************************/
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;


namespace AudioPlayback
{
	/**********************************************************************************************************************

		C++のパススルークラス

	***********************************************************************************************************************/
	public class C_ParticleSystem :
		IDisposable
	{
		public enum PROJECTION_TYPE : int
		{
			ORTHO = 0,
			PERSPECTIVE = 1
		}
		
		public Guid guid;

		protected List<C_Particle> particles;
		protected Matrix44 view_mtx;
		protected Matrix44 proj_mtx;
		protected C_InstanceInfo instance_info;

		/// <summary>
		/// start_time and time_to_die use Int64.MaxValue to mean "not set yet"; Reset and the
		/// constructor restore that value.
		/// </summary>
		protected Int64 start_time;
		protected Int64 suspend_time;
		protected Int64 time_of_pathogeny;
		protected Int64 time_to_die;


		public C_ParticleSystem( PROJECTION_TYPE type_, float w_, float h_, Int64 t_, C_Factory f_ )
		{
			instance_info = new C_InstanceInfo( w_, h_, t_, f_ );

			view_mtx = new Matrix44();
			proj_mtx = new Matrix44();

			// Puts the eye 10 units in front of the centre of the w×h area, looking at z = 0 with
			// +y up; the vectors are disposed once the matrix is built.
			using ( Vector3 eye = new Vector3( w_ * 0.5f, h_ * 0.5f, -10.0f ), at = new Vector3( w_ * 0.5f, h_ * 0.5f, 0.0f ), up = new Vector3( 0.0f, 1.0f, 0.0f ) )
				view_mtx.SetLookAt( eye, at, up );

			// The orthographic volume is w by h around the view axis, with depth 0.1 to 100, so
			// the plane at z = 0, 10 units from the eye, lies inside it.
			proj_mtx.SetOrtho( w_ * -0.5f, w_ * 0.5f, h_ * 0.5f, h_ * -0.5f, 0.1f, 100.0f );

			particles = new List<C_Particle>();

			guid = Guid.NewGuid();

			time_to_die = Int64.MaxValue;
			start_time = Int64.MaxValue;
		}

		public void Proc( DrawSchedule schedule_ )
		{
			foreach ( C_Particle p in particles )
			{
				p.Proc( schedule_ );
			}
		}

		public void Draw( ValueType arg_, bool is_customColorOp )
		{
			DrawArg arg = (DrawArg)arg_;
			arg.ViewMatrix = view_mtx;
			arg.ProjectionMatrix = proj_mtx;
			foreach ( C_Particle p in particles )
			{
				p.Draw( arg, is_customColorOp );
			}
		}

		public void AddStamp( string name_, Int64 start_ )
		{
			C_Particle ps;

			// Integer division then multiplication truncates start_ down to a multiple of
			// DELTA_TIME.
			Int64 delta = start_ / ParticleElementDefines.DELTA_TIME;
			Int64 time = ParticleElementDefines.DELTA_TIME * delta;
			C_Factory f = instance_info.Factory;
			// If the factory returns null, nothing is added and start_time is unchanged.
			ps = f.GenStamp( name_, time, null, instance_info );

			if ( ps != null )
			{
				particles.Add( ps );

				// start_time keeps only the first stamp's snapped time; Die uses it and refuses to
				// act while it is unset.
				if ( start_time == Int64.MaxValue )
					start_time = time;
			}
		}

		public void AdvanceAfterAddStamp( Int64 real_, Int64 virtual_ )
		{
			C_Particle c;
			IEnumerator<C_Particle> e = particles.GetEnumerator();

			while ( e.MoveNext() )
			{
				c = e.Current;

				// Only the first root particle is advanced; the loop stops there.
				if ( c.IsRoot() )
				{
					c.RootProc( real_, virtual_ );
					break;
				}
			}
		}

		public void Reset()
		{
			foreach ( C_Particle p in particles )
				p.Reset();

			particles.Clear();

			time_to_die = Int64.MaxValue;
			start_time = Int64.MaxValue;
		}

		/// <summary>
		/// An empty system counts as ready to die.
		/// </summary>
		public bool IsReadyToDie()
		{
			foreach ( C_Particle p in particles )
				if ( p.IsReadyToDie() == false )
					return false;

			return true;
		}

		public bool IsDying()
		{
			return time_to_die != Int64.MaxValue;
		}

		public void SetDirty()
		{
			foreach ( C_Particle p in particles )
				p.Dirty = true;
		}

		public virtual void Die( Int64 rt_, Int64 st_ )
		{
			// Acts once per lifetime and only after a stamp has been added; later calls do nothing
			// until Reset.
			if ( time_to_die == Int64.MaxValue && start_time != Int64.MaxValue )
			{
				// Guards against the sum overflowing: with rt_ = 10 and st_ = Int64.MaxValue, rt_
				// + st_ wraps negative, so st_ becomes MaxValue - 11 and time_to_die lands on
				// MaxValue - 1, which stays distinct from the unset marker.
				if ( Math.Abs( rt_ ) < st_ && rt_ + st_ < 0 )
					st_ = Int64.MaxValue - 1 - rt_;

				suspend_time = st_;

				time_of_pathogeny = rt_;
				time_to_die = rt_ + st_;

				foreach ( C_Particle p in particles )
					p.Die( rt_, st_, start_time );
			}
		}


		public virtual C_InstanceInfo InstanceInfo
		{
			get { return instance_info; }
		}

		/// <summary>
		/// The finalizer also resets the particles.
		/// </summary>
		~C_ParticleSystem() { Reset(); }
		/// <summary>
		/// The matrices are disposed only on the explicit Dispose path; both paths reset the
		/// particles.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( disposing )
			{
				Reset();
				view_mtx.Dispose();
				proj_mtx.Dispose();
			}
			else
			{ Reset(); }
		}
		public void Dispose() { Dispose( true ); GC.SuppressFinalize( this ); }
	}
}
