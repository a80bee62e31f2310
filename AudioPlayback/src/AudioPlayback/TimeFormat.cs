using System;

namespace AudioPlayback
{
    /// <summary>
    /// Time (nanoseconds) as a time-code string.
    /// </summary>
    public static class TimeFormat
    {
        public enum DISPLAYDIGIT { FRAME }

        /// <summary>
        /// "h:mm:ss:ff" for a time in nanoseconds at the given frame rate; with drop_frame the
        /// NTSC drop-frame numbering is used ("h:mm:ss;ff").
        /// </summary>
        public static string toFrameString(long time, double fps, DISPLAYDIGIT digit, bool drop_frame)
        {
            int nominal = (int)Math.Round(fps);
            if (nominal <= 0)
            {
                long secs = time / 1000000000L;
                return string.Format("{0}:{1:d2}:{2:d2}:{3:d2}", secs / 3600, secs / 60 % 60, secs % 60, 0);
            }
            long frames = (long)(time * fps / 1000000000.0 + 1e-6);
            if (drop_frame)
            {
                // each minute skips the first `drop` numbers, except every tenth minute
                long drop = (long)Math.Round(fps * 0.066666);
                long per_10min = (long)Math.Round(fps * 600.0);
                long per_min = nominal * 60L - drop;
                long tens = frames / per_10min;
                long rest = frames % per_10min;
                frames += 9 * drop * tens + (rest > drop ? drop * ((rest - drop) / per_min) : 0);
            }
            long ff = frames % nominal;
            long total_secs = frames / nominal;
            return string.Format("{0}:{1:d2}:{2:d2}{3}{4:d2}",
                total_secs / 3600, total_secs / 60 % 60, total_secs % 60, drop_frame ? ";" : ":", ff);
        }
    }
}
