/// <summary>
/// Three fixed categories, Pen, Tuning and Effect, are built once at type initialization, each with
/// a display name fetched through MessageTable.get and the value 1.0. GetCategory maps each key to
/// its shared instance, so repeated calls return the same object, and any other key value returns
/// null. Display names are fixed at first initialization, not refreshed per call.
/// </summary>
static class EffectCategories
{
    private static readonly AudioPlayback.EffectElementCategory penCategory =
        new AudioPlayback.EffectElementCategory(AudioPlayback.EffectElementCategoryKey.Pen,
            AudioPlayback.MessageTable.get("textEffectCategoryPen"), 1.0);

    private static readonly AudioPlayback.EffectElementCategory tuningCategory =
        new AudioPlayback.EffectElementCategory(AudioPlayback.EffectElementCategoryKey.Tuning,
            AudioPlayback.MessageTable.get("textEffectCategoryTuning"), 1.0);

    private static readonly AudioPlayback.EffectElementCategory effectCategory =
        new AudioPlayback.EffectElementCategory(AudioPlayback.EffectElementCategoryKey.Effect,
            AudioPlayback.MessageTable.get("textEffectCategoryEffect"), 1.0);

    internal static AudioPlayback.EffectElementCategory GetCategory(AudioPlayback.EffectElementCategoryKey key)
    {
        switch (key)
        {
            case AudioPlayback.EffectElementCategoryKey.Pen:
                return EffectCategories.penCategory;
            case AudioPlayback.EffectElementCategoryKey.Tuning:
                return EffectCategories.tuningCategory;
            case AudioPlayback.EffectElementCategoryKey.Effect:
                return EffectCategories.effectCategory;
            default:
                return null;
        }
    }
}
