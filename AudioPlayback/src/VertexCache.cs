/*
 * Keeps one rectangle vertex per width and height for the life of the process: a size seen before
 * returns the same instance, and a new size creates and stores one; entries are never removed.
 */
using System.Collections.Generic;

static class VertexCache
{
    struct VertexKey
    {
        public int Width;

        public int Height;
    }

    static Dictionary<VertexKey, AudioPlayback.Vertex> cache = new Dictionary<VertexKey, AudioPlayback.Vertex>();

    static internal AudioPlayback.Vertex GetRectVertex(int width, int height)
    {
        VertexKey key = new VertexKey();
        key.Width = width;
        key.Height = height;

        AudioPlayback.Vertex value = null;

        if (cache.TryGetValue(key, out value))
            return value;
        
        value = AudioPlayback.Drawing.CreateRectVertex(1, width, height, true);
        cache.Add(key, value);

        return value;

    }
}
