using System;
using System.Runtime;
using System.Collections.Generic;
using System.Drawing;

namespace AudioPlayback
{
  /// <summary>
  /// Particle class
  /// </summary>
  public class C_Particle : IDisposable
  {
    /// <summary>
    /// The maximum number of children
    /// </summary>
    public static int MAX_CHILDREN_COUNT = 128;

    /// <summary>
    /// The STATUS enum
    /// </summary>
    public enum STATUS { GENERATED = 0, ALIVE, DYING, DEAD };

    protected bool original;

    protected bool is_continuum;

    protected bool dirty;

    protected STATUS status;
    
    protected bool draw;

    protected long processed_counter;

    protected Matrix44 matrix;
    
    protected Matrix44 constrain_mtx;
    
    protected Matrix44 texture_flip_mtx;

    protected Vector3 scale;

    protected Vector3 translation;

    protected Vector3 rot;
    
    protected Vector3 pos;
    
    protected Vector3 acceleration;
    
    protected Vector3 velocity;

    protected Vector3 force;

    protected Vector3 color_mod;

    protected float mass;

    protected float imass;

    protected float transparency;

    protected float transparency_rate;

    protected float scl_ofst;

    protected float scl_gen;

    protected C_Sprite sprite;
    
    protected C_Particle parent;

    protected List<C_Particle> childs;
    
    protected List<I_ParticleCommand> commands;

    protected List<C_ForceField> fields;
    
    protected C_InstanceInfo instance_info;
    
    protected long prev_time;
    
    protected long start_time;

    protected long time_of_pathogeny;

    protected long dying_time;

    protected long time_to_die;

    protected long frame_no;

    protected DrawArg.DestColorOp destColorOp;

    protected string name;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="src_">The source</param>
    /// <param name="name_">The name</param>
    public C_Particle(C_Particle src_,string name_)
    {
      this.Init();
      original = false;
      status = STATUS.ALIVE;
      fields = src_.fields;
      commands = src_.commands;
      is_continuum = src_.is_continuum;
      dying_time = src_.dying_time;
      destColorOp = src_.DestColorOp;
      name = name_;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public C_Particle()
    {
      Init();
      original = true;
      status = STATUS.GENERATED;
      commands = new List<I_ParticleCommand>();
      fields = new List<C_ForceField>();
      is_continuum = false;
      destColorOp = DrawArg.DestColorOp.Alpha;
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~C_Particle()
    {
      Reset();
    }

    /// <summary>
    /// Inits the given start
    /// </summary>
    /// <param name="start_">The start</param>
    /// <param name="parent_">The parent</param>
    /// <param name="instance_info_">The instance info</param>
    public virtual void Init(long start_,C_Particle parent_,C_InstanceInfo instance_info_)
    {
      long wk = start_/ParticleElementDefines.DELTA_TIME;
      start_time = ParticleElementDefines.DELTA_TIME*wk;
      prev_time = start_time;
      parent = parent_;
      instance_info = instance_info_;
      transparency_rate = instance_info_.Transparency;
      if(!instance_info_.IsMousePointer && instance_info_.IsDrawnWhenPaused)
      {
        frame_no = instance_info_.CurrentFrameNo;
      }
      processed_counter=0L;
    }
    
    /// <summary>
    /// Inits this instance
    /// </summary>
    public virtual void Init()
    {
      dirty = true;
      draw=false;
      prev_time = 0L;
      start_time = 0L;
      mass = 0.1f;
      imass = 10.0f;
      scl_ofst = 1.0f;
      scl_gen = 1.0f;
      matrix=new Matrix44();
      scale=new Vector3(1.0f,1.0f,1.0f);
      translation=new Vector3(0.0f,0.0f,0.0f);
      rot=new Vector3(0.0f,0.0f,0.0f);
      pos=new Vector3(0.0f,0.0f,0.0f);
      acceleration=new Vector3(0.0f,0.0f,0.0f);
      velocity=new Vector3(0.0f,0.0f,0.0f);
      force=new Vector3(0.0f,0.0f,0.0f);
      color_mod=new Vector3(1.0f,1.0f,1.0f);
      constrain_mtx=new Matrix44();
      constrain_mtx.Identity();
      texture_flip_mtx=new Matrix44();
      texture_flip_mtx.Identity();
      sprite=null;
      parent=null;
      childs=new List<C_Particle>();
      instance_info=null;
      time_of_pathogeny=long.MaxValue;
      time_to_die = long.MaxValue;
      dying_time = 0L;
      transparency = 1.0f;
      transparency_rate = 1.0f;
      processed_counter=0L;
    }
    
    /// <summary>
    /// Dies the given instance
    /// </summary>
    /// <param name="rt_">The real time</param>
    /// <param name="st_">The start time</param>
    /// <param name="ot_">The virtual time</param>
    public virtual void Die(long rt_,long st_,long ot_)
    {
      double ratio=1.0;
      if(IsContinuum)
      {
        long wk = rt_ - ot_;
        if(wk>0L)
        {
          ratio = (double)(start_time - ot_)/(double)wk;
        }
      }
      if(!instance_info.IsMousePointer && instance_info.IsDrawnWhenPaused)
      {
        ratio = (double)frame_no/(double)instance_info.SamplingCount;
        start_time = ot_;
        rt_ = ot_;
      }
      double wdouble = (double)st_*ratio;
      time_of_pathogeny = (long)((double)rt_+wdouble);
      if((Math.Abs(rt_)<wdouble) && time_of_pathogeny<0L)
      {
        time_of_pathogeny = 0x7ffffffffffffffeL - dying_time;
      }
      long wk_dt=time_of_pathogeny/ParticleElementDefines.DELTA_TIME;
      time_of_pathogeny=ParticleElementDefines.DELTA_TIME*wk_dt;
      long wk_life = time_of_pathogeny;
      time_to_die = dying_time+wk_life;
      long to = time_to_die;
      if(to>(rt_+st_))
      {
        long wk_time = to - rt_ - st_;
        long wk_delta = wk_life - wk_time;
        long wk_inc=wk_delta/ParticleElementDefines.DELTA_TIME;
        time_of_pathogeny=ParticleElementDefines.DELTA_TIME*wk_inc;
        wk_life = time_of_pathogeny;
        time_to_die = dying_time+wk_life;
      }
      if(time_to_die != wk_life)
      {
        start_time=wk_life;
      }
      foreach(C_Particle child in childs)
      {
        child.Die(rt_,st_,ot_);
      }
    }
    
    /// <summary>
    /// Resets this instance
    /// </summary>
    public virtual void Reset()
    {
      foreach(C_Particle child in childs)
      {
        child.Reset();
      }
      if (original)
      {
        foreach(I_ParticleCommand command in commands)
        {
          if(command!=null)
          {
            IDisposable idisposable;
            if(null!=(idisposable=command as IDisposable))
            {
              idisposable.Dispose();
            }
          }
        }
        commands.Clear();
        fields.Clear();
      }
      childs.Clear();
      status = STATUS.DEAD;
    }

    /// <summary>
    /// Determine whether it is frame valid
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual bool IsFrameValid(DrawSchedule schedule_)
    {
      if(start_time>schedule_.renderTime)
      {
        return false;
      }
      return true;
    }
    
    /// <summary>
    /// Determine whether it is root
    /// </summary>
    public virtual bool IsRoot()
    {
      return(null == parent && null != instance_info);
    }
    
    /// <summary>
    /// Procs the given schedule
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual void Proc(DrawSchedule schedule_)
    {
      if(IsFrameValid(schedule_))
      {
        if(IsRoot())
        {
          RootProc(schedule_);
        }
        else
        {
          Advance(schedule_);
        }
        ++processed_counter;
      }
    }
    
    /// <summary>
    /// Roots the proc
    /// </summary>
    /// <param name="real_">The real</param>
    /// <param name="virtual_">The virtual</param>
    public void RootProc(long real_,long virtual_)
    {
      DrawSchedule schedule=new DrawSchedule();
      for(long tm=prev_time;
          tm<real_;
          tm+=ParticleElementDefines.DELTA_TIME)
      {
        schedule.renderTime=tm;
        Advance(schedule);
      }
      SetVirtualTime(virtual_);
    }
    
    /// <summary>
    /// Roots the proc
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual void RootProc(DrawSchedule schedule_)
    {
      long rt=schedule_.renderTime;
      long tm;
      for(tm=prev_time;
          tm<rt;
          tm+=ParticleElementDefines.DELTA_TIME)
      {
        schedule_.renderTime=tm;
        Advance(schedule_);
      }
      prev_time=tm;
      schedule_.renderTime=rt;
    }
    
    /// <summary>
    /// Sets the virtual time using the specified virtual
    /// </summary>
    /// <param name="virtual_">The virtual</param>
    public void SetVirtualTime(long virtual_)
    {
      prev_time=virtual_;
      if(HasChild())
      {
        foreach(C_Particle child in childs)
        {
          child.SetVirtualTime(virtual_);
        }
      }
    }
    
    /// <summary>
    /// Resets the frame
    /// </summary>
    public virtual void ResetFrame()
    {
      Vector3 wk=force;
      wk.x=0.0f;
      wk.y=0.0f;
      wk.z=0.0f;
    }
    
    /// <summary>
    /// Advances the given schedule
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual void Advance(DrawSchedule schedule_)
    {
      ResetFrame();
      if(time_to_die != long.MaxValue
        && schedule_.renderTime>=time_to_die)
      {
        Status=STATUS.DEAD;
      }
      if(!IsDead())
      {
        Animate(schedule_);
        Simulate(schedule_);
      }
      if(HasChild())
      {
        foreach(C_Particle p in childs)
        {
          p.Proc(schedule_);
        }
        DetachChild();
      }
      if(!IsContinuum)
      {
        if(!instance_info.IgnoreParentScl)
        {
          scl_ofst=instance_info.Size;
        }
      }
    }

    /// <summary>
    /// Detach the child
    /// </summary>
    public virtual void DetachChild()
    {
      C_Particle p=null;
      List<C_Particle> repl=new List<C_Particle>();
      foreach(C_Particle child in childs)
      {
        p=child;
        if(p.IsReadyToDie())
        {
          p.Reset();
        }
        else
        {
          repl.Add(p);
        }
      }
      if(repl.Count!=0)
      {
        childs=repl;
      }
      else
      {
        childs.Clear();
      }
    }
    
    /// <summary>
    /// Animates the given schedule
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual void Animate(DrawSchedule schedule_)
    {
      foreach(I_ParticleCommand c in commands)
      {
        c.Proc(this,schedule_);
      }
      Transform();
    }
    
    /// <summary>
    /// Simulates the given draw schedule
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual void Simulate(DrawSchedule schedule_)
    {
      Integrate(schedule_);
    }
    
    /// <summary>
    /// Integrates the given schedule
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual void Integrate(DrawSchedule schedule_)
    {
      float dt=(float)((float)ParticleElementDefines.DELTA_TIME*10.0/1.0e9);

      if( 0.0f != velocity.x || 0.0f != velocity.y || 0.0f != velocity.z )
      {
        dirty=true;
        acceleration.Set(velocity);
        acceleration.Scale(dt);
        pos.Add(acceleration);
      }

      if( 0.0f != force.x || 0.0f != force.y || 0.0f != force.z )
      {
        dirty=true;
        acceleration.Set(force);
        acceleration.Scale((float)((double)imass * dt));
        velocity.Add(acceleration);
      }
    }
    
    /// <summary>
    /// Transforms this instance
    /// </summary>
    public unsafe virtual void Transform()
    {
      if(dirty)
      {
        dirty = false;
        NativeMatrix* pParentMtx = null;
        if(null != sprite && null != sprite.Transform)
        {
          pParentMtx=sprite.Transform.D3D9_Matrix;
        }

        Module1.C_Particle__Transform(matrix.D3D9_Matrix,translation.D3D9_Vector,pos.D3D9_Vector,scale.D3D9_Vector,scl_ofst,rot.D3D9_Vector,
          constrain_mtx.D3D9_Matrix,
          instance_info.VerticalFlip,instance_info.HorizontalFlip,
          pParentMtx);
      }
    }
    
    /// <summary>
    /// Draws this particle's sprite with its matrix, colour and transparency, then its children
    /// </summary>
    /// <param name="arg_">The draw argument (a boxed DrawArg)</param>
    /// <param name="is_customColorOp_">Whether the particle's own colour op replaces the argument's</param>
    public virtual void Draw(ValueType arg_, bool is_customColorOp_)
    {
      DrawArg arg = (DrawArg)arg_;
      if(!IsDead() && null != sprite && null != instance_info && 0L != processed_counter)
      {
        List<Vector4> constants = new List<Vector4>();
        constants.Add(new Vector4(color_mod.x, color_mod.y, color_mod.z, transparency * transparency_rate));
        arg.PixelShaderConstant = constants;
        arg.Vertex = sprite.VertexData;
        arg.Texture0 = sprite.SpriteTexture;
        arg.LocalWorldMatrix = matrix;
        arg.notClearRenderTarget = true;
        if(is_customColorOp_)
        {
          arg.destColorOp = destColorOp;
        }
        Drawing.Draw(arg);
        foreach(Vector4 c in constants)
        {
          c.Dispose();
        }
      }
      foreach(C_Particle child in childs)
      {
        child.Draw(arg_, is_customColorOp_);
      }
    }

    /// <summary>
    /// Determine whether it is ready to die
    /// </summary>
    public virtual bool IsReadyToDie()
    {
      return(IsDead() && !HasChild());
    }
    
    /// <summary>
    /// Determine whether it is dead
    /// </summary>
    public virtual bool IsDead()
    {
      return(status==STATUS.DEAD);
    }
    
    /// <summary>
    /// Determine whether it has child
    /// </summary>
    public virtual bool HasChild()
    {
      return(childs.Count!=0);
    }

    /// <summary>
    /// Pick up the commands,renewing with the given c
    /// </summary>
    /// <param name="c_">The commands</param>
    public virtual void SwapCommands(List<I_ParticleCommand> c_)
    {
      if(c_!=commands)
      {
        commands=c_;
      }
    }
    
    /// <summary>
    /// Add the commands
    /// </summary>
    /// <param name="c_">The commands</param>
    public virtual void AddCommands(List<I_ParticleCommand> c_)
    {
      commands.AddRange(c_);
    }
    
    /// <summary>
    /// Gets the value of the time of pathogeny
    /// </summary>
    public virtual long TimeOfPathogeny
    {
      get
      {
        return(time_of_pathogeny);
      }
    }

    /// <summary>
    /// Gets the value of the start time
    /// </summary>
    public virtual long StartTime
    {
      get
      {
        return(start_time);
      }
    }

    /// <summary>
    /// Gets or sets the value of the sprite
    /// </summary>
    public virtual C_Sprite Sprite
    {
      get
      {
        return(sprite);
      }
      set
      {
        sprite=value;
      }
    }

    /// <summary>
    /// Gets the value of the pos
    /// </summary>
    public virtual Vector3 Pos
    {
      get
      {
        return(pos);
      }
    }

    /// <summary>
    /// Gets the value of the velocity
    /// </summary>
    public virtual Vector3 Velocity
    {
      get
      {
        return(velocity);
      }
    }

    /// <summary>
    /// Gets the value of the force
    /// </summary>
    public virtual Vector3 Force
    {
      get
      {
        return(force);
      }
    }

    /// <summary>
    /// Gets the value of the color mod
    /// </summary>
    public virtual Vector3 ColorMod
    {
      get
      {
        return(color_mod);
      }
    }

    /// <summary>
    /// Gets or sets the value of the mass
    /// </summary>
    public virtual float Mass
    {
      get
      {
        return(mass);
      }
      set
      {
        mass=value;
        imass=(float)(1.0/(double)value);
      }
    }

    /// <summary>
    /// Gets or sets the value of the constrain mtx
    /// </summary>
    public virtual Matrix44 ConstrainMtx
    {
      get
      {
        return(constrain_mtx);
      }
      set
      {
        constrain_mtx=(Matrix44)value.deepCopy();
      }
    }

    /// <summary>
    /// Gets or sets the value of the matrix
    /// </summary>
    public virtual Matrix44 Matrix
    {
      get
      {
        return(matrix);
      }
      set
      {
        matrix=(Matrix44)value.deepCopy();
      }
    }

    /// <summary>
    /// Gets or sets the value of the status
    /// </summary>
    public virtual STATUS Status
    {
      get
      {
        return(status);
      }
      set
      {
        status=value;
      }
    }

    /// <summary>
    /// Gets the value of the instance info
    /// </summary>
    public virtual C_InstanceInfo InstanceInfo
    {
      get
      {
        return(instance_info);
      }
    }

    /// <summary>
    /// Gets the value of the parent
    /// </summary>
    public virtual C_Particle Parent
    {
      get
      {
        return(parent);
      }
    }

    /// <summary>
    /// Gets the value of the childs
    /// </summary>
    public virtual List<C_Particle> Childs
    {
      get
      {
        return(childs);
      }
    }

    /// <summary>
    /// Gets the value of the commands
    /// </summary>
    public virtual List<I_ParticleCommand> Commands
    {
      get
      {
        return(commands);
      }
    }

    /// <summary>
    /// Gets the value of the fields
    /// </summary>
    public virtual List<C_ForceField> ForceFields
    {
      get
      {
        return(fields);
      }
    }

    /// <summary>
    /// Gets the value of the scale
    /// </summary>
    public virtual Vector3 Scale
    {
      get
      {
        return(scale);
      }
    }

    /// <summary>
    /// Gets or sets the value of the scl ofst
    /// </summary>
    public virtual float SclOfst
    {
      get
      {
        return(scl_ofst);
      }
      set
      {
        scl_ofst=value;
      }
    }

    /// <summary>
    /// Gets or sets the value of the scl gen
    /// </summary>
    public virtual float SclGen
    {
      get
      {
        return(scl_gen);
      }
      set
      {
        scl_gen=value;
      }
    }

    /// <summary>
    /// Gets or sets the value of the dying time
    /// </summary>
    public virtual long DyingTime
    {
      get
      {
        return(dying_time);
      }
      set
      {
        dying_time=value;
      }
    }

    /// <summary>
    /// Gets the value of the translation
    /// </summary>
    public virtual Vector3 Translation
    {
      get
      {
        return(translation);
      }
    }

    /// <summary>
    /// Gets the value of the rot
    /// </summary>
    public virtual Vector3 Rot
    {
      get
      {
        return(rot);
      }
    }

    /// <summary>
    /// Gets or sets the value of the transparency
    /// </summary>
    public virtual float Transparency
    {
      get
      {
        return(transparency);
      }
      set
      {
        transparency=value;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether IsContinuum
    /// </summary>
    public virtual bool IsContinuum
    {
      get
      {
        return(this.is_continuum);
      }
      set
      {
        this.is_continuum = value;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether dirty
    /// </summary>
    public virtual bool Dirty
    {
      get
      {
        return(dirty);
      }
      set
      {
        dirty=value;
      }
    }

    /// <summary>
    /// Gets or sets the value of the destColorOp
    /// </summary>
    public virtual DrawArg.DestColorOp DestColorOp
    {
      get
      {
        return(destColorOp);
      }
      set
      {
        destColorOp=value;
      }
    }

    /// <summary>
    /// Gets the value of the name
    /// </summary>
    public virtual string Name
    {
      get
      {
        return(name);
      }
    }

    /// <summary>
    /// The dispose,disposing
    /// </summary>
    /// <param name="disposing_">The disposing </param>
    protected virtual void Dispose(bool disposing_)
    {
      Reset();
    }
        
    /// <summary>
    /// Disposes this instance
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    
  }//class C_Particle

}//namespace AudioPlayback
