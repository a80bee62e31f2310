/*
 * Enters target's monitor in the constructor, blocking until it is free, and exits it on Dispose,
 * for use in a using block; Dispose must run on the entering thread.
 */
using System;
using System.Threading;

sealed class ScopedMonitor : IDisposable
{
    private readonly object target;

    public ScopedMonitor(object target)
    {
        this.target = target;
        Monitor.Enter(this.target);
    }

    private void Release()
    {
        Monitor.Exit(this.target);
    }

    protected void Dispose5(bool disposing)
    {
        if (disposing)
        {
            Monitor.Exit(this.target);
        }
    }

    public void Dispose()
    {
        this.Dispose5(true);
        GC.SuppressFinalize(this);
    }
}
