/*
 * Describes a preset choice for file output; both constructors leave format as noSelect, and the
 * one-argument form also leaves presetType as noSelect and presetFileName null, so callers set
 * those public fields afterwards when needed.
 */
namespace AudioPlayback
{
    public class QTOutPresetInfo
    {
        public QTFILEOUT_DEVICETYPE deviceType;
        public QTFILEOUT_FORMAT format;
        public QTFILEOUT_PRESETTYPE presetType;
        public string presetFileName;

        public QTOutPresetInfo(QTFILEOUT_DEVICETYPE set_deviceType, QTFILEOUT_PRESETTYPE set_presetType, string set_presetFileName)
        {
            this.deviceType = set_deviceType;
            this.format = QTFILEOUT_FORMAT.noSelect;
            this.presetType = set_presetType;
            this.presetFileName = set_presetFileName;
        }

        public QTOutPresetInfo(QTFILEOUT_DEVICETYPE set_deviceType)
        {
            this.deviceType = set_deviceType;
            this.format = QTFILEOUT_FORMAT.noSelect;
            this.presetType = QTFILEOUT_PRESETTYPE.noSelect;
            this.presetFileName = null;
        }

    }
}
