/*
 * Defines the errors raised while writing a disc and the small drive types. AuthorScriptException
 * builds its message from a native error code and marks cancellation. The DeviceError subclasses
 * name specific media problems, so callers can catch each one separately. DriveLock owns a native
 * device handle and frees it once on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using melvimex.DiscCreator;
using melvimex.DVDWriter;

using path = System.IO.Path;
using directory = System.IO.Directory;
using @file = System.IO.File;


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

        /// <summary>
        /// The engine's device number, the one SelectDevice takes.
        /// </summary>
        internal uint index;

        /// <summary>
        /// Free space on the media in the drive, or null when the drive holds none it can report.
        /// </summary>
        public unsafe ulong? MediaCapacity
        {
            get
            {
                DeviceHandle device = default(DeviceHandle);
                Module1.SelectDevice(&device, this.index);
                try
                {
                    ulong capacity;
                    if (0 != Module1.GetDeviceCapacity(Module1.GetDeviceContext(&device), &capacity))
                    {
                        return null;
                    }
                    return capacity;
                }
                finally
                {
                    Module1.DisposeDevice(&device);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0}  {1}", name, product);
        }
    }

    public static class Drives
    {
        /// <summary>
        /// Selects each device the engine reports in turn and reads its name and product.
        /// </summary>
        public static unsafe List<Drive> get()
        {
            var drives = new List<Drive>();
            uint count;
            Module1.ThrowIfFailed(Module1.GetDeviceCount(&count));
            for (uint i = 0; i < count; i++)
            {
                DeviceHandle device = default(DeviceHandle);
                Module1.SelectDevice(&device, i);
                try
                {
                    DeviceContext* context = Module1.GetDeviceContext(&device);
                    PwHandle name, vendor, product, revision;
                    Module1.ThrowIfFailedWithDevice(Module1.GetDeviceName(context, &name), context);
                    Module1.ThrowIfFailedWithDevice(Module1.GetDeviceStrings(context, &vendor, &product, &revision), context);
                    var drive = new Drive();
                    drive.name = new string(name.text);
                    drive.product = new string(product.text);
                    drive.index = i;
                    drives.Add(drive);
                    Module1.FreeNativeString(&name);
                    Module1.FreeNativeString(&vendor);
                    Module1.FreeNativeString(&product);
                    Module1.FreeNativeString(&revision);
                }
                finally
                {
                    Module1.DisposeDevice(&device);
                }
            }
            return drives;
        }
    }

    public sealed class DriveLock : IDisposable
    {
        /// <summary>
        /// Native handle owned by this lock. It is null after closeLock.
        /// </summary>
        unsafe DeviceHandle* m_lock;

        /// <summary>
        /// Selects the drive's device (with SelectDevice's retries) and keeps it until Dispose.
        /// Media the drive cannot write to is refused with its own DeviceError.
        /// </summary>
        internal unsafe DriveLock(Drive drive)
        {
            this.m_lock = (DeviceHandle*)Module1.NativeAlloc((uint)sizeof(DeviceHandle));
            *this.m_lock = default(DeviceHandle);
            try
            {
                Module1.SelectDevice(this.m_lock, drive.index);
                DeviceStatus status = default(DeviceStatus);
                status.device = this.m_lock->value;
                Module1.ThrowIfFailedWithDevice(Module1.QueryDeviceStatus(&status), (DeviceContext*)this.m_lock);
                switch (status.media)
                {
                    case 1: throw new MediaNotPresent();
                    case 2: throw new MediaWriteProtected();
                    case 3: throw new MediaIncompatible();
                }
            }
            catch
            {
                this.closeLock();
                throw;
            }
        }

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
    /// <summary>
    /// Hands out temporary file paths and deletes the files when disposed.
    /// </summary>
    public sealed class TempFileManager : IDisposable
    {
        readonly string folder = path.Combine(path.GetTempPath(), path.GetRandomFileName());
        readonly List<string> files = new List<string>();

        /// <summary>
        /// A path in this manager's own temporary folder that no other call returns; name gives its
        /// ending. The file itself is not created.
        /// </summary>
        public string register_(string name)
        {
            directory.CreateDirectory(this.folder);
            var x = path.Combine(this.folder, string.Format("{0}_{1}", this.files.Count, name));
            this.files.Add(x);
            return x;
        }

        public void Dispose()
        {
            foreach (var x in this.files)
            {
                if (@file.Exists(x))
                {
                    @file.Delete(x);
                }
            }
            if (directory.Exists(this.folder))
            {
                directory.Delete(this.folder, true);
            }
        }
    }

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
