/*
 * Enumerations for audio/video sync state and render mode; sync states have explicit values.
 */
namespace melvimex
{
	public enum QT_AVSYNCSTATE : int
		{
		VIDEO_IS_TOO_ADVANCED = 1,
		AUDIO_IS_TOO_ADVANCED = 2,
		NO_PROBLEM = 0
		}

	public enum QT_AVRENDERMODE : int
		{
			NORMAL,
			FULLSPEED,
			VIDEOSYNC,
			AUDIOSYNC
		}
}
