/*
 * Carries one export file choice between callers: the constructor copies its seven arguments
 * unchanged into the matching public fields, and no value is checked or derived, so null strings
 * and any uint fileType are kept as given.
 */
namespace AudioPlayback
{
    /// <summary>
    /// QuickTimeファイル入力設定で選択出来るファイルのフィルター。
    /// このクラスに含まれる情報をMainFilter内で設定することで新しい拡張子の
    /// QuickTime形式のファイルを選択可能に出来る。
    /// </summary>
    public class ExportableFileInfo
    {
        public string filter;
        public string extention;
        public uint fileType;
        public QTFILEOUT_DEVICETYPE deviceType;
        public QTFILEOUT_FORMAT format;
        public string presetFileName;
        public bool ignoreUserDialog;

        /// <summary>
        /// Each set_ parameter goes to the field of the same name; the fields stay public, so
        /// callers may change them after construction.
        /// </summary>
        public ExportableFileInfo(string set_filter, string set_extention, uint set_fileType,
            QTFILEOUT_DEVICETYPE set_deviceType, QTFILEOUT_FORMAT set_format, string set_presetFileName, bool set_ignoreUserDialog)
        {
            this.filter = set_filter;
            this.extention = set_extention;
            this.fileType = set_fileType;
            this.deviceType = set_deviceType;
            this.format = set_format;
            this.presetFileName = set_presetFileName;
            this.ignoreUserDialog = set_ignoreUserDialog;
        }
    }
}
