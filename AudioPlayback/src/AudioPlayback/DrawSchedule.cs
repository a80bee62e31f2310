/*
 * Holds the per-frame playback instructions passed to elements, a set of flags, times and modes
 * that deepCopy duplicates field for field. It also has a helper that decides from two frame times
 * whether playback should jump rather than keep reading ahead.
 */
namespace AudioPlayback
{
    public static class TimeRemapHelper
    {
        /// <summary>
        /// Returns false only when the current time is at or after the previous one and no more
        /// than LIMIT_NS later; a backward step or a larger forward gap returns true. Example: with
        /// prev 1,000,000,000, a current of 1,150,000,000 gives false, 1,300,000,000 gives true,
        /// and 900,000,000 gives true.
        /// </summary>
        public static bool shouldSeek(long current_frame_time, long prev_frame_time)
        {
            // 200,000,000 ns, that is 200 ms, is the widest forward gap still treated as
            // continuous playback.
            const long LIMIT_NS = 200 * 1000 * 1000;
            if (current_frame_time >= prev_frame_time
            && prev_frame_time + LIMIT_NS >= current_frame_time) // 前のフレームと現在のフレームの時間が LIMIT_NS 以下の差しか無いならシークしない
            {
                return false; // 読み込みが追いつかないと再生が止まる
            }
            return true;
        }
    }

    public class DrawSchedule : IDeepCopyable
    {
        PlayState state_;
        public PlayState state { get { return state_; } set { state_ = value; } }

        bool isSeeked_;
        public bool isSeeked { get { return isSeeked_; } set { isSeeked_ = value; } }

        SeekMode seekMode_;
        public SeekMode seekMode { get { return seekMode_; } set { seekMode_ = value; } }

        bool isStartTrigger_;
        public bool isStartTrigger { get { return isStartTrigger_; } set { isStartTrigger_ = value; } }

        long renderTime_;
        public long renderTime { get { return renderTime_; } set { renderTime_ = value; } }

        bool isRootElement_;
        public bool isRootElement { get { return isRootElement_; } set { isRootElement_ = value; } }

        bool isParentPlayTime_;
        public bool isParentPlayTime { get { return isParentPlayTime_; } set { isParentPlayTime_ = value; } }

        bool isStrictMode_;
        public bool isStrictMode { get { return isStrictMode_; } set { isStrictMode_ = value; } }

        long timeToInPoint_;
        public long timeToInPoint { get { return timeToInPoint_; } set { timeToInPoint_ = value; } }

        bool requireVisual_;
        public bool requireVisual { get { return requireVisual_; } set { requireVisual_ = value; } }

        bool requireAudio_;
        public bool requireAudio { get { return requireAudio_; } set { requireAudio_ = value; } }

        TimeRemapState timeRemapState_;
        public TimeRemapState timeRemapState { get { return timeRemapState_; } set { timeRemapState_ = value; } }

        /// <summary>
        /// Builds a new instance and copies every one of the twelve backing fields, so changing the
        /// copy's flags or times does not touch this schedule.
        /// </summary>
        public virtual object deepCopy()
        {
            var draw_schedule = new DrawSchedule();
            draw_schedule.state_ = state_;
            draw_schedule.isSeeked_ = isSeeked_;
            draw_schedule.seekMode_ = seekMode_;
            draw_schedule.isStartTrigger_ = isStartTrigger_;
            draw_schedule.renderTime_ = renderTime_;
            draw_schedule.isRootElement_ = isRootElement_;
            draw_schedule.isParentPlayTime_ = isParentPlayTime_;
            draw_schedule.isStrictMode_ = isStrictMode_;
            draw_schedule.timeToInPoint_ = timeToInPoint_;
            draw_schedule.requireVisual_ = requireVisual_;
            draw_schedule.requireAudio_ = requireAudio_;
            draw_schedule.timeRemapState_ = timeRemapState_;
            return draw_schedule;
        }
    }
}
