/*
 * Orders file source plugin factories from highest to lowest priority for use in a sort; the
 * use_integrated_codec flag given at construction chooses whether integratedCodecPriority or
 * priority is compared, and it cannot change afterwards.
 */
using System.Collections.Generic;

namespace AudioPlayback
{
    public class FileSourcePluginFactoryComparer : IComparer<FileSourcePluginFactory>
    {
        bool use_integrated_codec;

        public FileSourcePluginFactoryComparer(bool use_integrated_codec)
        {
            this.use_integrated_codec = use_integrated_codec;
        }

        public virtual int Compare(FileSourcePluginFactory x, FileSourcePluginFactory y)
        {
            // When either factory is null the pair is reported equal rather than ordered.
            if (x != null && y != null)
            {
                if (this.use_integrated_codec)
                {
                    if (x.integratedCodecPriority == y.integratedCodecPriority) return 0;

                    int ret_value = 1;
                    // Equal values have already returned 0, so >= acts as >: x=5, y=3 gives -1 and
                    // x sorts first, while x=3, y=5 gives 1.
                    if (x.integratedCodecPriority >= y.integratedCodecPriority)
                        ret_value = -ret_value;
                    return ret_value;
                }
                else
                {
                    if (x.priority == y.priority) return 0;

                    int ret_value = 1;
                    if (x.priority >= y.priority)
                        ret_value = -ret_value;
                    return ret_value;
                }
            }
            else
            {
                return 0;
            }
        }
    }
}
