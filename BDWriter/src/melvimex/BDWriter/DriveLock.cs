/*
 * Holds an engine medium drive open for its lifetime. The constructor opens it by name and maps
 * media errors to specific exceptions, GetHandle exposes its drive handle for writing, and Dispose
 * releases it.
 */
using System;

namespace melvimex.BDWriter
{
    public sealed class DriveLock : IDisposable
    {
        unsafe cs_medium_drive* m_md;

        internal unsafe DriveLock(Drive drive)
        {
            cs_medium_drive* md = null;
            int result = engine.openMediumDrive(drive.name, &md);
            switch (result)
            {
                case engine.E_MEDIA_NOT_PRESENT: throw new MediaNotPresent();
                case engine.E_MEDIA_WRITE_PROTECTED: throw new MediaWriteProtected();
                case engine.E_MEDIA_INCOMPATIBLE: throw new MediaIncompatible();
            }
            // Any other nonzero code becomes a DeviceError. m_md is set only on success, so a
            // failed open leaves nothing to release.
            if (0 != result) throw new DeviceError(Common.convert(result, null));
            m_md = md;
        }

        internal unsafe cs_drive_handle* GetHandle() { return engine.getDriveHandle(m_md); }
        
        unsafe void releaseHandle()
        {
            // Nulling after the release makes a repeated Dispose do nothing.
            if (m_md != null) engine.releaseMediumDrive(m_md);
            m_md = null;
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                releaseHandle();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
