/*
 * Defines the errors raised while writing a disc and the small drive types. AuthorScriptException
 * builds its message from a native error code and marks cancellation. The DeviceError subclasses
 * name specific media problems, so callers can catch each one separately. DriveLock owns a native
 * device handle and frees it once on Dispose.
 */
using System;
using System.IO;
using System.Runtime;
using melvimex.DiscCreator;
using melvimex.DVDWriter;

using path = System.IO.Path;
using directory = System.IO.Directory;
using file = System.IO.File;


namespace melvimex.DVDWriter
{
    public class DVDWriterException : Exception
    {
        public DVDWriterException(string msg):
            base(msg)
        {
        }

        /// <summary>
        /// Set by subclasses. AuthorScriptException sets it when the code equals ErrorCancel, which
        /// lets callers tell a cancel from a failure.
        /// </summary>
        public bool IsCancelled{get;set;}
    }

    public class AuthorScriptException : DVDWriterException
    {
        /// <summary>
        /// This error code means the operation was cancelled, not that it failed.
        /// </summary>
        const int ErrorCancel = 33;

        /// <summary>
        /// Each overload passes the code to as_.format_error to build the message, together with
        /// the project or device context where one is given.
        /// </summary>
        public unsafe AuthorScriptException(int error, HpHandle* project) : 
            base(as_.format_error(error, project))
        {
            IsCancelled = (error == ErrorCancel);
        }
        public unsafe AuthorScriptException(int error, DeviceContext* device) : 
            base(as_.format_error(error, device))
        {
            IsCancelled = (error == ErrorCancel);
        }
        public AuthorScriptException(int error) : 
            base(as_.format_error(error))
        {
            IsCancelled = (error == ErrorCancel);
        }
    }

    public class DeviceError : DVDWriterException
    {
        public DeviceError(string msg) :
            base(msg)
        {
        }
    }

    /// <summary>
    /// The sealed media errors are caught before the general DeviceError, as DriveProxy.Lock does,
    /// so each keeps its own code.
    /// </summary>
    public sealed class MediaWriteProtected : DeviceError
    {
        public MediaWriteProtected() :
            base("Media write protected")
        {
        }
    }

    public sealed class MediaIncompatible : DeviceError
    {
        public MediaIncompatible() :
            base("Media not compatible")
        {
        }
    }

    public sealed class MediaNotPresent : DeviceError
    {
        public MediaNotPresent() :
            base("MediaNotPresent")
        {
        }
    }

    public struct Drive
    {
        public string name;

        public string product;

        public override string ToString()
        {
            return string.Format("{0}  {1}", name, product);
        }
    }

    public sealed class DriveLock : IDisposable
    {
        /// <summary>
        /// Native handle owned by this lock. It is null after closeLock.
        /// </summary>
        unsafe DeviceHandle* m_lock;

        internal unsafe DeviceHandle* GetHandle()
        {
            return this.m_lock;
        }

        /// <summary>
        /// Frees the handle only when it is set, then nulls the field, so a second Dispose frees
        /// nothing.
        /// </summary>
        unsafe void closeLock()
        {
            DeviceHandle* handle = this.m_lock;
            if (handle != null)
            {
                Module1.FreeDeviceMemory(handle, 1u);
            }
            this.m_lock = null;
        }

        protected void Dispose(bool disposing)
        {
            // When disposing is false, nothing is released.
            if (disposing)
            {
                this.closeLock();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace melvimex.DVDWriter
{
    public enum RepeatMode : int
    {
        RepeatAll = 2,
        RepeatEach = 1,
        None = 0,
    }

    public enum VideoType : int
    {
        PAL = 1,
        NTSC = 0,
    }
}
