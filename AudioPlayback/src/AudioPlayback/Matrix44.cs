/*
 * Holds a 4x4 float matrix in unmanaged memory aligned to 16 bytes and fills it with Module1's
 * native builders: 2D transform, perspective, off-center orthographic, look-at, inverse and
 * transpose. Allocation reserves 16 extra bytes and records, in the byte just before the aligned
 * start, how far the pointer was moved; every free subtracts that byte to recover the allocated
 * address. D3D9_Matrix hands out the aligned pointer itself, and the indexer, Identity and
 * ToString treat it as 16 floats, four per row.
 */
using System;

namespace AudioPlayback
{
    public sealed unsafe partial class Matrix44
        : IDeepCopyable, IDisposable
    {
        /// <summary>
        /// Aligned start of the owned 64-byte matrix; the byte at mat - 1 holds the alignment
        /// offset and must never be overwritten.
        /// </summary>
        private NativeAlignedMatrix* mat;
        public Matrix44()
        {
            byte* temp = (byte*)Module1.MemAlloc((uint) sizeof(float) * 4 * 4 + 16);
            if (temp != null)
            {
                // The offset is between 1 and 16, never 0: an address ending in 8 gets 8, and one
                // already on a 16-byte boundary gets 16, so there is always a byte in front to
                // store it, and the 16 spare bytes cover the move in every case.
                byte offset = (byte)(16 - ((long)temp & 15));
                temp = temp + offset;
                *(temp - 1) = offset;
            }
            mat = (NativeAlignedMatrix*)temp;
        }

        private void finalizeNative()
        {
            NativeAlignedMatrix* obj = mat;
            if (obj != null)
            {
                // Steps back by the stored offset to reach the pointer Module1.MemAlloc returned,
                // because only that address can be freed.
                Module1.MemFree((byte*)obj - *((byte*)obj - 1));
                mat = null;
            }
        }

        private void destroyNative()
        {
            NativeAlignedMatrix* temp = mat;
            if (temp != null)
            {
                Module1.MemFree((byte*)temp - *((byte*)temp - 1));
                mat = null;
            }
        }

        public object deepCopy()
        {
            return new Matrix44((NativeMatrix*)mat);
        }

        public void SetTransform2D(Vector2 anchor_point, Vector2 scale, float rot_angle, Vector2 trans)
        {
            NativeVector2* anchor = null;
            NativeVector2* scaling = null;
            NativeVector2* translation = null;
            if (anchor_point != null)
            {
                anchor = anchor_point.D3D9_Vector;
            }
            if (scale != null)
            {
                scaling = scale.D3D9_Vector;
            }
            if (trans != null)
            {
                translation = trans.D3D9_Vector;
            }
            // The anchor is passed as both the scaling centre and the rotation centre, with the
            // scaling rotation fixed at 0; a null wrapper argument becomes a null pointer.
            Module1.MatrixTransformation2D((NativeMatrix*)mat, anchor, 0f, scaling, anchor, rot_angle, translation);
           
        }

        public void SetPerspective(float fov_, float ratio_, float near_, float far_)
        {
            // fov_ is multiplied by a fixed factor before the call; the ratio and near and far
            // values pass through unchanged.
            Module1.MatrixPerspectiveFov((NativeMatrix*)mat, fov_ * 0.017453292f, ratio_, near_, far_);
        }

        public void SetOrtho(float l_, float r_, float t_, float b_, float n_, float f_)
        {
            // Callers give top before bottom, but the native call takes bottom first, so the two
            // are swapped here.
            Module1.MatrixOrthoOffCenter((NativeMatrix*)mat, l_, r_, b_, t_, n_, f_);
        }

        public void SetLookAt(Vector3 eye, Vector3 at, Vector3 up)
        {
            Module1.MatrixLookAt((NativeMatrix*)mat, eye.D3D9_Vector, at.D3D9_Vector, up.D3D9_Vector);
        }

        public void Invert()
        {
            // The result goes into a fresh aligned block, so the old matrix is still intact while
            // MatrixInverse reads it; only then is the old block freed and mat pointed at the new
            // one.
            byte* temp = (byte*)Module1.MemAlloc((uint)sizeof(float) * 4 * 4 + 16);
            if (temp != null)
            {
                byte offset = (byte)(16 - ((long)temp & 15));
                temp = temp + offset;
                *(temp - 1) = offset;
            }
            NativeAlignedMatrix* inverse = (NativeAlignedMatrix*)temp;
            Module1.MatrixInverse((NativeMatrix*)inverse, null, (NativeMatrix*)mat);
          
            if (mat != null)
            {
                Module1.MemFree((byte*)mat - *((byte*)mat - 1));
            }
            mat = inverse;
        }

        public void Transpose()
        {
            Module1.MatrixTranspose((NativeMatrix*)mat, (NativeMatrix*)mat);
        }

        /// <summary>
        /// Zeroes the twelve off-diagonal floats and writes 1 at offsets 0, 5, 10 and 15, which is
        /// the diagonal when there are four floats per row.
        /// </summary>
        public void Identity()
        {
            float* values = (float*)mat;
            values[14] = 0f;
            values[13] = 0f;
            values[12] = 0f;
            values[11] = 0f;
            values[9] = 0f;
            values[8] = 0f;
            values[7] = 0f;
            values[6] = 0f;
            values[4] = 0f;
            values[3] = 0f;
            values[2] = 0f;
            values[1] = 0f;
            values[15] = 1f;
            values[10] = 1f;
            values[5] = 1f;
            values[0] = 1f;
        }

        public Vector4 this[int index] { get
        {
            // Row index starts at float offset index × 4, so row 2 covers floats 8 to 11, and
            // valid indices are 0 to 3; the returned Vector4 is a copy with its own block, which
            // the caller must dispose.
            float* row = (float*)mat + index * 4;
            return new Vector4(row[0], row[1], row[2], row[3]);
        } }

        public NativeMatrix* D3D9_Matrix
        {
            get { return (NativeMatrix*)mat;
            }
        }

        public sealed override string ToString()
        {
            int nIndex;
            object[] args;
            float* values = (float*)mat;
            string str2 = "--------\n";
            // The bound is 64 bytes >> 2 >> 2 = 4, one pass per row, each printing four values
            // right-aligned in 12-character fields.
            for (nIndex = 0; nIndex < ((((uint)(sizeof(float) * 4 * 4)) >> 2) >> 2); ++nIndex)
            {
                args = new object[4];
                args[0] = values[nIndex * 4];
                args[1] = values[nIndex * 4 + 1];
                args[2] = values[nIndex * 4 + 2];
                args[3] = values[nIndex * 4 + 3];
                string temp8 = String.Format("{0, 12}, {1, 12}, {2, 12}, {3, 12}\n",args);
                str2 = str2 + temp8;
            }
            return str2 + "--------";
        }

        /// <summary>
        /// Both paths free through the stored offset, then null mat so that later calls do nothing.
        /// </summary>
        protected void Dispose(bool a)
        {
            if (a)
            {
                if (mat != null)
                {
                    Module1.MemFree((byte*)mat - *((byte*)mat - 1));
                    mat = null;
                }
            }
            else
            {
                finalizeNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
