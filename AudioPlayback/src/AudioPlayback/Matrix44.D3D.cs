/*
 * The rest of Matrix44: a copy of a native matrix, and the 3D transform a sprite is placed with.
 */
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace AudioPlayback
{
    public sealed unsafe partial class Matrix44
    {
        /// <summary>A new matrix holding a copy of the 16 floats at source.</summary>
        public Matrix44(NativeMatrix* source)
            : this()
        {
            *(NativeMatrix*)mat = *source;
        }

        /// <summary>
        /// scale, then rotation by rot's yaw (y), pitch (x) and roll (z) in radians, then
        /// translation by pos.
        /// </summary>
        public void SetTransform3D(Vector3 scale, Vector3 rot, Vector3 pos)
        {
            *(Matrix4x4*)mat = Matrix4x4.CreateScale(scale.x, scale.y, scale.z)
                * Matrix4x4.CreateFromYawPitchRoll(rot.y, rot.x, rot.z)
                * Matrix4x4.CreateTranslation(pos.x, pos.y, pos.z);
        }
    }
}
