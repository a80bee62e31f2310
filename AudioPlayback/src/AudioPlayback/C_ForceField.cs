using System;
using System.Runtime;
using System.Collections.Generic;

namespace AudioPlayback
{
  /// <summary>
  /// Force field class
  /// </summary>
  public class C_ForceField : IDisposable
  {
    protected List<IForceFieldCommand> commands;

    /// <summary>
    /// Constructor
    /// </summary>
    public C_ForceField()
    {
      commands=new List<IForceFieldCommand>();
    }
    
    /// <summary>
    /// Destructor
    /// </summary>
    ~C_ForceField()
    {
    }

    /// <summary>
    /// Procs the given schedule
    /// </summary>
    /// <param name="schedule_">The schedule</param>
    public virtual void Proc(DrawSchedule schedule_)
    {
    }
    
    /// <summary>
    /// Forces the given particle
    /// </summary>
    /// <param name="p_">The particle</param>
    public virtual void Force(C_Particle p_)
    {
    }
    
    /// <summary>
    /// Gets the value of the commands
    /// </summary>
    public virtual List<IForceFieldCommand> p_commands
    {
      get
      {
        return(commands);
      }
    }

    /// <summary>
    /// The dispose,disposing
    /// </summary>
    /// <param name="disposing_">The disposing </param>
    protected virtual void Dispose(bool disposing_)
    {
    }
        
    /// <summary>
    /// Disposes this instance
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    
  }//class C_ForceField  

}//namespace AudioPlayback
