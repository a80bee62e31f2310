/*
 * Holds one monitor lock on a target object and tracks whether this instance currently owns it.
 * Both constructors block until the monitor is entered; Acquire and TryAcquire enter only when not
 * already held, and Unlock and Dispose exit only when held, so the monitor is entered at most once
 * per instance at a time and one Unlock releases it.
 */
using System;
using System.Threading;

    class LockGuard : IDisposable
    {
        #region IDisposable Members
        /// <summary>
        /// The object whose monitor is entered; the Type constructor stores a Type here, so that
        /// Type instance's monitor is used.
        /// </summary>
        private object target;

        private bool locked;

        public LockGuard(object target)
        {
            this.target = target;
            this.locked = false;
            if (!this.locked)
            {
                // A timeout of -1 waits without limit, so the constructor returns only once the
                // lock is held.
                if (!Monitor.TryEnter(this.target, -1))
                {
                    throw new ApplicationException("lock timeout");
                }
                this.locked = true;
            }
        }

        private void Release()
        {
            if (this.locked)
            {
                this.locked = false;
                Monitor.Exit(this.target);
            }
        }

        public bool IsLocked()
        {
            return this.locked;
        }

        /// <summary>
        /// Returns StringConstants.Empty while the lock is held and StringConstants.Null otherwise.
        /// </summary>
        public string GetLockLabel()
        {
            if (this.locked)
            {
                return StringConstants.Empty;
            }
            return StringConstants.Null;
        }

        /// <summary>
        /// Throws ApplicationException when the timeout elapses; returns at once if this instance
        /// already holds the lock.
        /// </summary>
        public void Acquire(TimeSpan timeout)
        {
            if (!this.locked)
            {
                if (!Monitor.TryEnter(this.target, timeout))
                {
                    throw new ApplicationException("lock timeout");
                }
                this.locked = true;
            }
        }

        public void Acquire()
        {
            if (!this.locked)
            {
                if (!Monitor.TryEnter(this.target, -1))
                {
                    throw new ApplicationException("lock timeout");
                }
                this.locked = true;
            }
        }

        public void Acquire(int timeout)
        {
            if (!this.locked)
            {
                if (!Monitor.TryEnter(this.target, timeout))
                {
                    throw new ApplicationException("lock timeout");
                }
                this.locked = true;
            }
        }

        /// <summary>
        /// Returns true both on a fresh entry and when the lock was already held, and false only
        /// when the wait times out.
        /// </summary>
        public bool TryAcquire(TimeSpan timeout)
        {
            if (!this.locked)
            {
                if (!Monitor.TryEnter(this.target, timeout))
                {
                    return false;
                }
                this.locked = true;
            }
            return true;
        }

        public bool TryAcquire(int timeout)
        {
            if (!this.locked)
            {
                if (!Monitor.TryEnter(this.target, timeout))
                {
                    return false;
                }
                this.locked = true;
            }
            return true;
        }

        /// <summary>
        /// Monitor.Exit must run on the thread that entered, so Unlock and Dispose belong on the
        /// acquiring thread.
        /// </summary>
        public void Unlock()
        {
            if (this.locked)
            {
                this.locked = false;
                Monitor.Exit(this.target);
            }
        }

        /// <summary>
        /// Exits only when held, so a second Dispose does nothing.
        /// </summary>
        protected virtual void Dispose3(bool disposing)
        {
            if (disposing)
            {
                if (this.locked)
                {
                    this.locked = false;
                    Monitor.Exit(this.target);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose3(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public LockGuard(Type target)
        {
            this.target = target;
            this.locked = false;
            if (!this.locked)
            {
                if (!Monitor.TryEnter(this.target, -1))
                {
                    throw new ApplicationException("lock timeout");
                }
                this.locked = true;
            }
        }
    }
