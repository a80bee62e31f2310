/*
 * Base for objects holding device-dependent state: the constructor registers the object with
 * DrawingResourceManager, subclasses implement the loss and reset callbacks, and Dispose
 * unregisters it.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
    public abstract class DrawingResource
        : IDisposable
    {
        public DrawingResource()
        {
            // This runs before any derived constructor body, so a subclass whose own setup fails
            // must call Dispose(true) to undo the registration, as StaticVertex does.
            DrawingResourceManager.regList(this);
        }
        
        public abstract void onLostDevice();

        public abstract void onResetDevice();

        private void unregisterOnFinalize()
        {
            DrawingResourceManager.unregList(this);
        }

        private void unregisterOnDestroy()
        {
            DrawingResourceManager.unregList(this);
        }

        /// <summary>
        /// Both branches unregister; StaticVertex calls this version in a finally after its own
        /// release, so the object leaves the list last.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool a)
        {
            if (a)
            {
                DrawingResourceManager.unregList(this);
            }
            else
            {
                DrawingResourceManager.unregList(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
