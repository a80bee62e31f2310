/*
 * Sorts graph layers by ascending Priority, lower values first; equal priorities compare as 0, and
 * a null layer throws when its Priority is read.
 */
using System.Collections.Generic;

namespace AudioPlayback
{
    public class LayerSort : IComparer<GraphLayer>
    {
        public virtual int Compare(GraphLayer a, GraphLayer b)
        {
            if (a.Priority < b.Priority) return -1;
            if (a.Priority > b.Priority) return 1;
            return 0;
        }
    }
}
