/*
 * Shares one ten-second System.Timers.Timer among callers by counting starts: the first StartTimer
 * starts it and the StopTimer that brings the count back to zero stops it, so each StartTimer
 * needs one matching StopTimer. Both methods run under a ScopedMonitor on the class type, so the
 * counter and the timer change together.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Animation;

static class RefCountedTimer
{
    static System.Timers.Timer m_timer; // 平面表示されているコンテンツの/DynamicDataを
                                        // 定期的に読みに行くためのタイマー
    static int i_timer_start_number; // 1で意味のあるタイマー動作

    static RefCountedTimer()
    {
        m_timer = new System.Timers.Timer(10000);
        m_timer.Elapsed += new System.Timers.ElapsedEventHandler(Module1.OnTimerElapsed);
        i_timer_start_number = 0;
    }

    internal static void StartTimer()
    {
        using (new ScopedMonitor(typeof(RefCountedTimer)))
        {
            int previous_number = i_timer_start_number;
            i_timer_start_number = i_timer_start_number + 1;
            if (0 == previous_number)
            {
                m_timer.Start();
            }
        }
    }

    internal static void StopTimer()
    {
        using (new ScopedMonitor(typeof(RefCountedTimer)))
        {
            i_timer_start_number = i_timer_start_number - 1;
            if (0 == i_timer_start_number)
            {
                m_timer.Stop();
            }
            // Checks that StopTimer has not been called more often than StartTimer.
            AudioPlayback.Debug.Assert(i_timer_start_number >= 0);
        }
    }
}
