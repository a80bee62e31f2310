namespace AudioPlayback
{
    /// <summary>
    /// プラグイン用リソース。プロジェクトエディタからシリアライズ・デシリアライズして使用する
    /// </summary>
    public abstract class PluginResource
    {
    }
}
