using System;
using System.Runtime;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AudioPlayback
{
  /// <summary>
  /// Factory class
  /// </summary>
  public class C_Factory : IDisposable
  {
    protected SortedList<string,C_Particle> particles;

    protected SortedList<string,C_SpriteSequence> sprite_sequences;

    protected SortedList<string,C_ForceField> fields;

    protected SortedList<string,Texture> textures;

    protected SortedList<string,SortedList<int, C_Stamp>> groups;

    private SortedList<int,string> stamp_order;
    
    /// <summary>
    /// Constructor
    /// </summary>
    public C_Factory()
    {
      particles=new SortedList<string, C_Particle>();
      sprite_sequences=new SortedList<string, C_SpriteSequence>();
      fields=new SortedList<string, C_ForceField>();
      textures=new SortedList<string, Texture>();
      groups = new SortedList<string, SortedList<int, C_Stamp>>();
      stamp_order = new SortedList<int, string>();
    }
    
    /// <summary>
    /// Adds the particle,name and p
    /// </summary>
    /// <param name="n_">The name</param>
    /// <param name="p_">The particle</param>
    public void AddParticle(string n_,C_Particle p_)
    {
      particles.Add(n_,p_);
    }

    /// <summary>
    /// Adds the sprite sequence using the specified n_
    /// </summary>
    /// <param name="n_">The name</param>
    /// <param name="s_">The sprite sequence</param>
    public void AddSpriteSequence(string n_,C_SpriteSequence s_)
    {
      sprite_sequences.Add(n_,s_);
    }

    /// <summary>
    /// Adds the force field,name and f
    /// </summary>
    /// <param name="n_">The name</param>
    /// <param name="f_">The force field</param>
    public void AddForceField(string n_,C_ForceField f_)
    {
      fields.Add(n_,f_);
    }

    /// <summary>
    /// Adds the texture,name and t
    /// </summary>
    /// <param name="n_">The name</param>
    /// <param name="t_">The texture</param>
    public void AddTexture(string n_,Texture t_)
    {
      textures.Add(n_,t_);
    }

    /// <summary>
    /// Adds the stamp using the specified g_
    /// </summary>
    /// <param name="g_">The group name</param>
    /// <param name="s_">The stamp name</param>
    /// <param name="p_">The particle generator name</param>
    /// <param name="t_">The icon file name</param>
    /// <param name="c_">Whether it is continuum</param>
    /// <param name="d_sec_">The duration of life in seconds</param>
    public void AddStamp(string g_,string s_,string p_,string t_,bool c_,double d_sec_)
    {
      if(!groups.ContainsKey(g_))
      {
        groups.Add(g_, new SortedList<int, C_Stamp>());
      }
      groups[g_].Add(stamp_order.Count,new C_Stamp(g_,s_,p_,t_,c_,d_sec_));
      stamp_order.Add(stamp_order.Count,s_);
    }

    /// <summary>
    /// The del_all
    /// </summary>
    private void del_all()
    {
      if (particles == null)
      {
        return;
      }
      foreach (C_Particle p in particles.Values)
      {
        if (p != null)
        {
          p.Dispose();
        }
      }
      foreach (C_SpriteSequence s in sprite_sequences.Values)
      {
        if (s != null)
        {
          s.Dispose();
        }
      }
      foreach (C_ForceField f in fields.Values)
      {
        if (f != null)
        {
          f.Dispose();
        }
      }
      foreach (Texture t in textures.Values)
      {
        if (t != null)
        {
          t.Dispose();
        }
      }

      foreach (SortedList<int,C_Stamp> group in groups.Values)
      {
        foreach(C_Stamp s in group.Values)
        {
          if (s != null)
          {
            s.Dispose();
          }
        }
      }

      if (stamp_order != null)
      {
        IDisposable disposable;

        if (null !=(disposable = stamp_order as System.IDisposable))
        {
          disposable.Dispose();
        }
        stamp_order = null;
      }
      if (groups != null)
      {
        IDisposable disposable;

        if (null !=(disposable = groups as System.IDisposable))
        {
          disposable.Dispose();
        }
        groups = null;
      }
      if (particles != null)
      {
        IDisposable disposable;

        if (null !=(disposable = particles as System.IDisposable))
        {
          disposable.Dispose();
        }
        particles = null;
      }
      if (sprite_sequences != null)
      {
        IDisposable disposable;

        if (null !=(disposable = sprite_sequences as System.IDisposable))
        {
          disposable.Dispose();
        }
        sprite_sequences = null;
      }
      if (fields != null)
      {
        IDisposable disposable;

        if (null !=(disposable = fields as System.IDisposable))
        {
          disposable.Dispose();
        }
        fields = null;
      }
      if (textures != null)
      {
        IDisposable disposable;

        if (null !=(disposable = textures as System.IDisposable))
        {
          disposable.Dispose();
        }
        textures = null;
      }
    }
    
    /// <summary>
    /// Destructor
    /// </summary>
    ~C_Factory()
    {
      del_all();
    }

    /// <summary>
    /// Gets the value of the particles
    /// </summary>
    public virtual SortedList<string,C_Particle> Particles
    {
      get
      {
        return(particles);
      }
    }
    
    /// <summary>
    /// Gets the value of the fields
    /// </summary>
    public virtual SortedList<string,C_ForceField> ForceFields
    {
      get
      {
        return(fields);
      }
    }

    /// <summary>
    /// Gets the value of the sprite sqs
    /// </summary>
    public virtual SortedList<string,C_SpriteSequence> SpriteSequences
    {
      get
      {
        return(sprite_sequences);
      }
    }

    /// <summary>
    /// Gets the value of the textures
    /// </summary>
    public virtual SortedList<string,Texture> Textures
    {
      get
      {
        return(textures);
      }
    }

    /// <summary>
    /// Gets the value of the groups
    /// </summary>
    public virtual SortedList<string,SortedList<int, C_Stamp>> Groups
    {
      get
      {
        return(groups);
      }
    }

    /// <summary>
    /// Gens the stamp,name,st,p,info
    /// </summary>
    /// <param name="name_">The stamp name</param>
    /// <param name="start_">The start time</param>
    /// <param name="parent_">The parent</param>
    /// <param name="info_">The instance info</param>
    public virtual C_Particle GenStamp(string name_,long start_,
      C_Particle parent_,C_InstanceInfo info_)
    {
      int stamp_number = -1;
      if (stamp_order.ContainsValue(name_))
      {
        foreach (var s in stamp_order)
        {
          if (s.Value.CompareTo(name_)==0)
          {
            stamp_number = s.Key;
            break;
          }
        }
      }
      foreach (var group in groups.Values)
      {
        if (group.ContainsKey(stamp_number))
        {
          C_Particle p=GenParticle(group[stamp_number].Generator,
            start_,
            parent_,
            info_);
          if(p!=null)
          {
            p.IsContinuum=group[stamp_number].IsContinuum;
            return(p);
          }
        }
      }
      return(null);
    }
    
    /// <summary>
    /// Gens the particle name
    /// </summary>
    /// <param name="name_">The particle name</param>
    /// <param name="start_">The value of the start</param>
    /// <param name="parent_">The parent</param>
    /// <param name="info_">The instance info</param>
    public virtual C_Particle GenParticle(string name_,
      long start_,C_Particle parent_,C_InstanceInfo info_)
    {
      if(particles.ContainsKey(name_))
      {
        C_Particle p=new C_Particle(particles[name_],name_);
        p.Init(start_,parent_,info_);
        return(p);
      }
      return(null);
    }

    /// <summary>
    /// Gens the field name
    /// </summary>
    /// <param name="name_">The field name</param>
    public virtual C_ForceField GenField(string name_)
    {
      return(null);
    }

    /// <summary>
    /// The dispose,disposing
    /// </summary>
    /// <param name="disposing_">The disposing </param>
    protected virtual void Dispose(bool disposing_)
    {
      del_all();
    }
        
    /// <summary>
    /// Disposes this instance
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    
  }//class C_Factory

}//namespace AudioPlayback
