namespace melvimex
{
    using System.Xml.Schema;
    using System.Xml.Serialization;

    [EffectElementCategory(EffectElementCategoryKey.Background)]
    [EffectElementPriority(90d)]
    public sealed partial class ParticleEffect : ParticleEffectElement
    {
    }
}
