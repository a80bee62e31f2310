/*
 * Holds the settings a generated instance is created with: size, flips, transparency, frame
 * timing, pressure, and two reference vectors for position and velocity. Most fields are exposed
 * through plain properties, and several bools are marshalled as one byte for interop callers. The
 * constructor creates the two vectors, and either Dispose or the finalizer releases them.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
	// インスタンス生成データ
	public class C_InstanceInfo : IDisposable
	{
		/// <summary>
		/// The constructor creates this at the origin, and only disposal reassigns it here, to
		/// null. RefPos hands out this same object, so callers change it in place.
		/// </summary>
		protected Vector3	ref_pos;
		protected Vector3	ref_vel;
		protected float pressure_data;
		protected bool vertical_flip;
		protected bool horizontal_flip;
		protected float width;
		protected float height;
		protected C_Factory factory;
		protected long time_per_frame;
		protected float transparency;
		protected float size;
		protected bool allow_continuum;
        protected bool is_drawn_when_paused;
        protected bool is_mouse_pointer;
		protected long sampling_count;
		protected long current_frame_no;
		protected bool ignore_parentScl;

		/// <summary>
		/// Sets defaults: fully opaque (transparency 1), size 1, continuum allowed, no flips, and
		/// both counters at 0. pressure_data keeps its default of 0.
		/// </summary>
		public C_InstanceInfo(float w_, float h_ , long time_per_frame_, C_Factory f_)
		{
			this.width = w_;
			this.height = h_;
			this.ref_pos = new Vector3(0,0,0);
			this.ref_vel = new Vector3(0,0,0);
			this.factory = f_;
			this.time_per_frame = time_per_frame_;
			this.vertical_flip = false;
			this.horizontal_flip = false;
			this.transparency = 1.0f;
			this.size = 1.0f;
			this.allow_continuum = true;
            this.is_drawn_when_paused = false;
            this.is_mouse_pointer = false;
			this.sampling_count = 0;
			this.current_frame_no = 0;
			this.ignore_parentScl = false;
		}

		/// <summary>
		/// Runs only if Dispose was not called, since Dispose suppresses finalization, and releases
		/// the two vectors the same way.
		/// </summary>
		~C_InstanceInfo()
		{
			if(this.ref_pos!=null)
			{
				this.ref_pos.Dispose();
				this.ref_pos = null;
			}

			if(this.ref_vel!=null)
			{
				this.ref_vel.Dispose();
				this.ref_vel = null;
			}
		}

		public Vector3 RefPos
		{
			get { return this.ref_pos; }
		}

		public Vector3 RefVel
		{
			get { return this.ref_vel; }
		}

		public float PressureData
		{
			get { return this.pressure_data; }
			set { this.pressure_data = value; }
		}

		public bool VerticalFlip
		{
			// U1 marshals the bool as a single byte, as the other bool members here do.
			[return: MarshalAs(UnmanagedType.U1)]
			get { return this.vertical_flip; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { this.vertical_flip = value; }
		}

		public bool HorizontalFlip
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return this.horizontal_flip; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { this.horizontal_flip = value; }
		}

		public float Width
		{
			get { return this.width; }
		}

		public float Height
		{
			get { return this.height; }
		}

        public C_Factory Factory
        {
            get { return this.factory; }
        }

		public long TimePerFrame
		{
			get { return this.time_per_frame; }
		}
		
		public long SamplingCount
		{
			get { return this.sampling_count; }
			set { this.sampling_count = value; }
		}

		public long CurrentFrameNo
		{
			get { return this.current_frame_no; }
			set { this.current_frame_no = value; }
		}

		public float Transparency
		{
			get { return this.transparency; }
			set { this.transparency = value; }
		}

		public float Size
		{
			get { return this.size; }
			set { this.size = value; }
		}

		/// <summary>
		/// Stores the flag that IsContinuumEnable reads back; it is set through a method pair
		/// instead of a property and defaults to true.
		/// </summary>
		public void SetContinuumEnable(
		[MarshalAs(UnmanagedType.U1)] bool f_)
		{
			this.allow_continuum = f_;
		}

        public bool IsDrawnWhenPaused
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return is_drawn_when_paused; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.is_drawn_when_paused = value; }
        }

        public bool IsMousePointer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return is_mouse_pointer; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.is_mouse_pointer = value; }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
		public bool IsContinuumEnable()
		{
			return this.allow_continuum;
		}

		public bool IgnoreParentScl
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return this.ignore_parentScl; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { this.ignore_parentScl = value; }
		}

		/// <summary>
		/// Both branches dispose and null the two vectors, so a later call skips them, and RefPos
		/// and RefVel then return null.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]
		bool disposing_)
		{
			if (disposing_)
			{
				if(this.ref_pos!=null)
				{
					this.ref_pos.Dispose();
					this.ref_pos = null;
				}
	
				if(this.ref_vel!=null)
				{
					this.ref_vel.Dispose();
					this.ref_vel = null;
				}
			}
			else
			{
				if(this.ref_pos!=null)
				{
					this.ref_pos.Dispose();
					this.ref_pos = null;
				}
	
				if(this.ref_vel!=null)
				{
					this.ref_vel.Dispose();
					this.ref_vel = null;
				}
			}
		}

		/// <summary>
		/// SuppressFinalize stops the finalizer from running once the vectors are released.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
