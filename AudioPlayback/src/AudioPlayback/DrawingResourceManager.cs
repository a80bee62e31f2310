/*
 * Keeps a process-wide list of weak references to every live drawing resource and broadcasts
 * device loss and reset to them, so each can react to the device change. initialize must run
 * first, because it creates the list and the lock object; while the list is null, regList and
 * unregList do nothing. Every walk saves the next node before handling the current one, which lets
 * dead references be unlinked in mid-walk. One Monitor lock on syncRoot guards the list during
 * every walk and change.
 */
using System;
using System.Collections.Generic;

namespace AudioPlayback
{
    public sealed class DrawingResourceManager
    {
        private static void enterLock()
        {
            if (syncRoot != null)
            {
                System.Threading.Monitor.Enter(syncRoot);
            }
        }

        private static void exitLock()
        {
            if (syncRoot != null)
            {
                System.Threading.Monitor.Exit(syncRoot);
            }
        }

        public static void initialize()
        {
            // Weak references let the manager track resources without keeping them alive;
            // collected ones are pruned during later walks.
            resources = new LinkedList<WeakReference>();
            syncRoot = new object();
            lost = false;
        }

        /// <summary>
        /// Afterwards resources and syncRoot are both null, so regList and unregList take no lock
        /// and do nothing until initialize runs again.
        /// </summary>
        public static void uninitialize()
        {
            object sync = syncRoot;
            if (sync != null)
            {
                System.Threading.Monitor.Enter(sync);
            }
            IDisposable a = resources as IDisposable;
            if (a != null)
            {
                a.Dispose();
             }
            resources = null;
            if (sync != null)
            {
                System.Threading.Monitor.Exit(sync);
            }
            syncRoot = null;
        }

        public static void regList(DrawingResource pres)
        {
            object sync = syncRoot;
            if (sync != null)
            {
                System.Threading.Monitor.Enter(sync);
            }
            if (resources != null)
            {
                try
                {
                    // New entries go to the front, so notifications reach the most recently
                    // registered resource first.
                    resources.AddFirst(new WeakReference(pres));
                }
                finally
                {
                    if (sync != null)
                    {
                        System.Threading.Monitor.Exit(sync);
                    }
                }
            }
            else
            {
                if (sync != null)
                {
                    System.Threading.Monitor.Exit(sync);
                }
            }
        }

        /// <summary>
        /// Removes only the first live entry that is the same object as pres, then stops; dead
        /// entries passed on the way are unlinked, while those after the match wait for a later
        /// walk.
        /// </summary>
        public static void unregList(DrawingResource pres)
        {
            object sync = syncRoot;
            if (sync != null)
            {
                System.Threading.Monitor.Enter(sync);
            }
            if (resources != null)
            {
                try
                {
                    LinkedListNode<WeakReference> node = resources.First;
                    while (node != null)
                    {
                        // The target is read once into a local, so a garbage collection between
                        // the null test and the comparison cannot change the outcome.
                        DrawingResource target = (DrawingResource)node.Value.Target;
                        LinkedListNode<WeakReference> next = node.Next;
                        if (target != null)
                        {
                            if (pres == target)
                            {
                                resources.Remove(node);
                                break;
                            }
                        }
                        else
                        {
                            resources.Remove(node);
                        }
                        node = next;
                    }
                }
                finally
                {
                    if (sync != null)
                    {
                        System.Threading.Monitor.Exit(sync);
                    }
                }
            }
            else
            {
                if (sync != null)
                {
                    System.Threading.Monitor.Exit(sync);
                }
            }
        }

        /// <summary>
        /// lost is set before any resource is notified, so code checking isLost inside a callback
        /// already sees the device as lost; initialize must have run, because resources is walked
        /// without a null check.
        /// </summary>
        public static void onLostDevice()
        {
            object sync = syncRoot;
            if (sync != null)
            {
                System.Threading.Monitor.Enter(sync);
            }
            try
            {
                lost = true;
                LinkedListNode<WeakReference> node = resources.First;
                while (node != null)
                {
                    DrawingResource target = (DrawingResource)node.Value.Target;
                    LinkedListNode<WeakReference> next = node.Next;
                    if (target != null)
                    {
                        // Called while the lock is held.
                        target.onLostDevice();
                    }
                    else
                    {
                        resources.Remove(node);
                    }
                    node = next;
                }
            }
            finally
            {
                if (sync != null)
                {
                    System.Threading.Monitor.Exit(sync);
                }
            }
        }

        public static void onResetDevice()
        {
            object sync = syncRoot;
            if (sync != null)
            {
                System.Threading.Monitor.Enter(sync);
            }
            try
            {
                LinkedListNode<WeakReference> node = resources.First;
                while (node != null)
                {
                    DrawingResource target = (DrawingResource)node.Value.Target;
                    LinkedListNode<WeakReference> next = node.Next;
                    if (target != null)
                    {
                        target.onResetDevice();
                    }
                    else
                    {
                        resources.Remove(node);
                    }
                    node = next;
                }
                // lost is cleared only after every resource has handled the reset; if a callback
                // throws, the finally still releases the lock and lost stays true.
                lost = false;
            }
            finally
            {
                if (sync != null)
                {
                    System.Threading.Monitor.Exit(sync);
                }
            }
        }

        public static bool isLost
        {
            get { return lost; }
            // The setter changes the flag without taking the lock.
            set { lost = value; }
        }

        private static LinkedList<WeakReference> resources;
        private static object syncRoot;
        private static bool lost;
    }
}
