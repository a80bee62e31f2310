/*
 * The rest of Vector2: a copy of a native two-float vector (deepCopy makes one from its own).
 */
namespace AudioPlayback
{
    public sealed unsafe partial class Vector2
    {
        /// <summary>Copies the two floats at pin_vec into a fresh block.</summary>
        public Vector2(NativeVector2* pin_vec)
            : this(((float*)pin_vec)[0], ((float*)pin_vec)[1])
        {
        }
    }
}
