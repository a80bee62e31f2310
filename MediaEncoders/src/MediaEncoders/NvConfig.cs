/*
 * Defines integer-valued option sets for codec, muxer, preset, H.264 profile, level and
 * rate-control mode; explicit values keep each member's number fixed if members are reordered.
 */
namespace MediaEncoders
{
    public enum NvCodecType
    {
        WMV   = 4,
        MPEG4 = 3,
        MPEG2 = 2,
        MPEG1 = 1,
        H264  = 0,
    }

    public enum NvMuxType {
        MC_MPEG2TS = 2,
        MC_MP4     = 1,
        MP4Box     = 0,
    }

    public enum NvEncPreset
    {
        HDV    = 4,
        BD     = 3,
        AVCHD  = 2,
        IPOD   = 1,
        PSP    = 0,
        /// <summary>
        /// CUSTOM is set to -1, below the zero-based presets.
        /// </summary>
        CUSTOM = -1,
    }

	public enum NvH264Profile
	{
		HIGH     = 2,
		MAIN     = 1,
		BASELINE = 0,
	}

	public enum NvH264Level
	{
		Level_10   = 10,
		Level_11   = 11,
		Level_12   = 12,
		Level_13   = 13,
		Level_20   = 20,
		Level_21   = 21,
		Level_22   = 22,
		Level_30   = 30,
		Level_31   = 31,
		Level_32   = 32,
		Level_40   = 40,
		Level_41   = 41,
		Level_42   = 42,
		Level_50   = 50,
		Level_51   = 51,
		/// <summary>
		/// Level values are the level number times ten, so Level_31 means 3.1; Level_Auto takes 0.
		/// </summary>
		Level_Auto = 0
	}

	public enum NvH264BitrateMode
	{
		CQP = 0, // Constant Quantization Parameter
		VBR = 1, // Variable Bit Rate
	}
}
