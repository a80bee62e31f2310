using System.Runtime.InteropServices;

using System.Windows;

namespace AudioPlayback
{
    public class ParticleElementDefines
    {
        /// <summary>
        /// 基本単位時間（ナノ秒）：60fpsにおける1フレーム（1/60秒）
        /// </summary>
        public static long DELTA_TIME = 1000 * 1000 * 1000 / 60;

        /// <summary>
        /// 16.67ms 生成インターバル　60fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_60FPS = DELTA_TIME;
        /// <summary>
        /// 33.33ms 生成インターバル　30fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_30FPS = DELTA_TIME * 2;
        /// <summary>
        /// 50.00ms 生成インターバル　20fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_20FPS = DELTA_TIME * 3;
        /// <summary>
        /// 66.67ms 生成インターバル　15fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_15FPS = DELTA_TIME * 4;
        /// <summary>
        /// 83.33ms 生成インターバル　12fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_12FPS = DELTA_TIME * 5;
        /// <summary>
        /// 100.00ms 生成インターバル　10fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_10FPS = DELTA_TIME * 6;
        /// <summary>
        /// 166.67ms 生成インターバル　6fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_6FPS = DELTA_TIME * 10;
        /// <summary>
        /// 200.00ms 生成インターバル　5fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_5FPS = DELTA_TIME * 12;
        /// <summary>
        /// 250.00ms 生成インターバル　4fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_4FPS = DELTA_TIME * 15;
        /// <summary>
        /// 333.33ms 生成インターバル　3fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_3FPS = DELTA_TIME * 20;
        /// <summary>
        /// 500.00ms 生成インターバル　2fps
        /// </summary>
        public static long CYCLE_GEN_SPAN_2FPS = DELTA_TIME * 30;
        /// <summary>
        /// １秒ごと
        /// </summary>
        public static long CYCLE_GEN_SPAN_1FPS = DELTA_TIME * 60;

        // スタンプグループはアンダースコアで繋げる
        // ex. particle_star
        public static string STMP_GRP_SEP_FOR_ALIGN = "_";

        public static float STANDARD_PARTICLE_SIZE = (float)128;

        // スタンプごとの寿命
        public static double DEFAULT_DURATION_OF_LIFE_SEC = 0.5;
        public static long DEFAULT_DURATION_OF_LIFE_NANO = (long)(DEFAULT_DURATION_OF_LIFE_SEC * (double)1000000000);

        public static double DEFAULT_DURATION_OF_LONGLIFE_SEC = 1;
        public static long DEFAULT_DURATION_OF_LONGLIFE_NANO = (long)(DEFAULT_DURATION_OF_LONGLIFE_SEC * (double)1000000000);
        // 突然死シノニム
        public static double SUDDENDEATH_SEC = 1.0 / 60;
    };
}
