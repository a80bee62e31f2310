using System;
using System.Runtime;

namespace AudioPlayback
{
  /// <summary>
  /// Stamp class
  /// </summary>
  public class C_Stamp : IDisposable
  {
    protected string group_name;

    protected string stamp_name;

    protected string generator_name;

    protected string icon_fname;

    protected bool is_continuum;

    protected long duration_of_life;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="group_name_">The group name</param>
    /// <param name="stamp_name_">The stamp name</param>
    /// <param name="generator_name_">The particle generator name</param>
    /// <param name="icon_fname_">The icon file name</param>
    /// <param name="is_continuum_">is_continuum</param>
    /// <param name="duration_of_life_sec_">The duration of life sec</param>
    public C_Stamp(string group_name_,string stamp_name_,string generator_name_,string icon_fname_,
      bool is_continuum_,double duration_of_life_sec_)
    {
      group_name=group_name_;
      stamp_name=stamp_name_;
      generator_name=generator_name_;
      icon_fname=icon_fname_;
      is_continuum=is_continuum_;
      duration_of_life=(long)(duration_of_life_sec_*1.0e9);
    }
    
    /// <summary>
    /// Destructor
    /// </summary>
    ~C_Stamp()
    {
      Reset();
    }

    /// <summary>
    /// Resets this instance
    /// </summary>
    private void Reset()
    {
      if(group_name!=null)
      {
        group_name=null;
      }
      if(stamp_name!=null)
      {
        stamp_name=null;
      }
      if(generator_name!=null)
      {
        generator_name=null;
      }
      if(icon_fname!=null)
      {
        icon_fname=null;
      }
    }
    
    /// <summary>
    /// Gets the value of the group
    /// </summary>
    public string Group
    {
      get {return(group_name);}
    }

    /// <summary>
    /// Gets the value of the name
    /// </summary>
    public string Name
    {
      get {return(stamp_name);}
    }

    /// <summary>
    /// Gets the value of the generator
    /// </summary>
    public string Generator
    {
      get {return(generator_name);}
    }

    /// <summary>
    /// Gets the value of the icon file name
    /// </summary>
    public string IconFileName
    {
      get {return(icon_fname);}
    }

    /// <summary>
    /// Gets the value of the is continuum
    /// </summary>
    public bool IsContinuum
    {
      get {return(is_continuum);}
    }

    /// <summary>
    /// Gets the value of the duration of life
    /// </summary>
    public long DurationOfLife
    {
      get {return(duration_of_life);}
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
    
  }//class C_Stamp  

}//namespace AudioPlayback
