/*
 * Holds NVENC H.264 settings as public fields, with a text dump for logging and a field-by-field
 * copy for callers that need their own instance.
 */
namespace MediaEncoders
{
    public class NvEncoderH264Settings : IDeepCopyable
    {
        public NvEncPreset encPreset;
        public NvH264Profile h264Profile;
        public NvH264Level h264Level;
        public NvH264BitrateMode bitrateMode;
        public NvMuxType muxType;
        public int avgBitrate;
        public int maxBitrate;
        /// <summary>
        /// QP levels and the picture periods are plain ints with no range check here.
        /// </summary>
        public int IQPLevel;
        public int PQPLevel;
        public int BQPLevel;
        public int PPicInterval;
        public int IDRPeriod;

        /// <summary>
        /// Builds one label and value per line, joined with newlines; muxType is not included.
        /// </summary>
        public override string ToString()
        {
            string info = "";
            info += "Preset     : " + encPreset.ToString();
            info += "\nProfile    : " + h264Profile.ToString();
            info += "\nLevel      : " + h264Level.ToString();
            info += "\nBitRateMode: " + bitrateMode.ToString();
            info += "\nAvgBitRate : " + avgBitrate;
            info += "\nMaxBitRate : " + maxBitrate;
            info += "\nIQPLevel   : " + IQPLevel;
            info += "\nPQPLevel   : " + PQPLevel;
            info += "\nBQPLevel   : " + BQPLevel;
            info += "\nP PicInter : " + PPicInterval;
            info += "\nIDRPeriod  : " + IDRPeriod;
            return info;
        }

        #region IDeepCopyable Members

        /// <summary>
        /// Every field is an enum or an int, so copying them gives a fully independent object; a
        /// field added to the class must be added here as well, or copies will leave it at its
        /// default. The result is returned as object, so callers such as setH264Profile cast it
        /// back.
        /// </summary>
        public virtual object deepCopy()
        {
            NvEncoderH264Settings result = new NvEncoderH264Settings();

            result.encPreset      = this.encPreset     ; 
            result.h264Profile    = this.h264Profile   ; 
            result.h264Level      = this.h264Level     ; 
            result.bitrateMode    = this.bitrateMode   ; 
            result.avgBitrate     = this.avgBitrate    ; 
            result.maxBitrate     = this.maxBitrate    ; 
            result.IQPLevel       = this.IQPLevel      ; 
            result.PQPLevel       = this.PQPLevel      ; 
            result.BQPLevel       = this.BQPLevel      ; 
            result.PPicInterval   = this.PPicInterval  ; 
            result.IDRPeriod      = this.IDRPeriod     ; 
            result.muxType        = this.muxType       ; 
            return result;
        }

        #endregion
    }

}
