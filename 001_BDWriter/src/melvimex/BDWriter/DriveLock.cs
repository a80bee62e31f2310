using System;

namespace melvimex.BDWriter
{
    public sealed class DriveLock : IDisposable
    {
        unsafe cs_medium_drive* m_md;

        internal unsafe cs_drive_handle* GetHandle() { return engine.getDriveHandle(m_md); }
        
        unsafe void releaseHandle()
        {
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
