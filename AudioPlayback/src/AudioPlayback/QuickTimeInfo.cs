namespace AudioPlayback
{
    /// <summary>
    /// QuickTimeファイルにて拡張属性として入力されている情報を保持するクラス。
    /// </summary>
    public class QuickTimeInfo
    {
    }
}
