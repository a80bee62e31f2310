/*
 * Returns the first preset in PresetAnimationData.All whose CharCode equals char_code by ordinal,
 * case-sensitive comparison, or null if none does.
 */
using System.Linq;

namespace AudioPlayback
{
    public static class PresetAnimationHelper
    {
        public static PresetAnimationData getPresetAnimation(string char_code)
        {
            foreach(PresetAnimationData data in PresetAnimationData.All)
            {
                if (data.CharCode == char_code) return data;
            }
            return null;
        }
    }
}
