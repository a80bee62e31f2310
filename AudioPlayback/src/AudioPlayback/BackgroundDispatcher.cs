/*
 * Starts a named background STA thread that runs its own WPF dispatcher loop, and captures that
 * thread's Dispatcher.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace AudioPlayback
{
    /// <summary>
    /// A named background thread running its own WPF dispatcher.
    /// </summary>
    public class BackgroundDispatcher
    {
        readonly Thread m_thread;
        Dispatcher m_dispatcher;

        public BackgroundDispatcher(string name)
        {
            using (ManualResetEvent started = new ManualResetEvent(false))
            {
                m_thread = new Thread(() =>
                {
                    m_dispatcher = Dispatcher.CurrentDispatcher;
                    started.Set();
                    Dispatcher.Run();
                });
                m_thread.Name = name;
                // As a background thread, it does not keep the process alive once the foreground
                // threads end.
                m_thread.IsBackground = true;
                m_thread.SetApartmentState(ApartmentState.STA);
                m_thread.Start();
                // Blocks until the new thread has stored m_dispatcher, so the field is set when
                // the constructor returns; the event is disposed only after this wait.
                started.WaitOne();
            }
        }
    }
}
