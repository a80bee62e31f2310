/*
 * Wraps 2-, 3- and 4-component float vectors whose storage lives in unmanaged memory from
 * Module1.MemAlloc, so the raw pointer can go straight to the native math routines through
 * D3D9_Vector. Each object owns its block and frees it with Module1.MemFree on Dispose, then nulls
 * the pointer so a second Dispose does nothing. The component properties read and write that
 * memory directly, so changes are visible to any native code holding the same pointer. Component i
 * sits at float offset i: x at 0, y at 1, z at 2 and w at 3.
 */
using System;

namespace AudioPlayback
{
    public sealed unsafe partial class Vector2
        : IDeepCopyable, IDisposable
    {
        /// <summary>
        /// Owned block of two floats; it is null after Dispose or after a failed allocation in the
        /// float or Vector4 constructors, and every accessor dereferences it unchecked, so the
        /// object must not be used in either state.
        /// </summary>
        private NativeVector2* vec;
        

        /// <summary>
        /// Copies v's two floats into a fresh block, so the two objects share no memory afterwards
        /// and disposing one leaves the other intact; v must still hold its block.
        /// </summary>
        public Vector2(Vector2 v)
        {
            NativeVector2* temp = (NativeVector2*)Module1.MemAlloc(2 * sizeof(float));
            vec = temp;
            NativeVector2* temp2 = v.vec;
            ((float*)temp)[0] = ((float*)temp2)[0];
            ((float*)temp)[1] = ((float*)temp2)[1];
        }

        /// <summary>
        /// Takes only the first two floats of the four-float vector, so (1, 2, 3, 4) becomes (1,
        /// 2); a failed allocation leaves vec null instead of writing through it.
        /// </summary>
        public Vector2(NativeVector4* pin_vec)
        {
            NativeVector2* temp = (NativeVector2*)Module1.MemAlloc(2 * sizeof(float));
            NativeVector2* temp2;
            if (temp != null)
            {
                ((float*)temp)[0] = ((float*)pin_vec)[0];
                ((float*)temp)[1] = ((float*)pin_vec)[1];
                temp2 = temp;
            }
            else
            {
                temp2 = null;
            }
            vec = temp2;
        }

        /// <summary>
        /// Writes x at offset 0 and y at offset 1, or leaves vec null when allocation fails.
        /// </summary>
        public Vector2(float x, float y)
        {
            NativeVector2* temp = (NativeVector2*)Module1.MemAlloc(2 * sizeof(float));
            NativeVector2* temp2;
            if (temp != null)
            {
                ((float*)temp)[0] = x;
                ((float*)temp)[1] = y;
                temp2 = temp;
            }
            else
            {
                temp2 = null;
            }
            vec = temp2;
        }

        private void finalizeNative()
        {
            if (vec != null)
            {
                Module1.MemFree(vec);
                vec = null;
            }
        }

        private void destroyNative()
        {
            if (vec != null)
            {
                Module1.MemFree(vec);
                vec = null;
            }
        }

        /// <summary>
        /// Builds a new Vector2 from this vector's native pointer; the result is a separate object
        /// that the caller must dispose.
        /// </summary>
        public object deepCopy()
        {
            return new Vector2(vec);
        }

        public float x
        {
            get
            {
                return ((float*)vec)[0];
            }
            set
            {
                ((float*)vec)[0] = value;
            }
        }

        public float y
        {
            get
            {
                return ((float*)vec)[1];
            }
            set
            {
                ((float*)vec)[1] = value;
            }
        }

        /// <summary>
        /// Sets both components to 1, so (3, -2) becomes (1, 1).
        /// </summary>
        public void Identity()
        {
            ((float*)vec)[1] = 1.0f;
            ((float*)vec)[0] = 1.0f;
        }

        /// <summary>
        /// Normalizes in place by passing the same pointer as both destination and source to
        /// Module1.Vec2Normalize.
        /// </summary>
        public void Normalize()
        {
            Module1.Vec2Normalize(vec, vec);
        }

        /// <summary>
        /// Returns the owned pointer itself, not a copy; it stops being valid once Dispose frees
        /// the block, so native code must not keep it past the wrapper's lifetime.
        /// </summary>
        public NativeVector2* D3D9_Vector
        {
            get { return vec;
            }
        }

        /// <summary>
        /// Both branches free the block in the same way, true coming from Dispose() and false going
        /// through finalizeNative; the null check and reset make repeated calls do nothing.
        /// </summary>
        protected void Dispose(bool a)
        {
            if (a)
            {
                if (vec != null)
                {
                    Module1.MemFree(vec);
                    vec = null;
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
            // Once the block is freed there is nothing left for a finalizer to release, so
            // finalization is suppressed.
            GC.SuppressFinalize(this);
        }
    }

    public sealed unsafe class Vector3
        : IDisposable
    {
        /// <summary>
        /// Owned block of three floats, under the same null and lifetime rules as Vector2's.
        /// </summary>
        private NativeVector3* vec;
        public Vector3(Vector3 vector)
        {
            NativeVector3* temp = (NativeVector3*)Module1.MemAlloc(3 * sizeof(float));
            vec = temp;
            NativeVector3* temp2 = vector.vec;
            ((float*)temp)[0] = ((float*)temp2)[0];
            ((float*)temp)[1] = ((float*)temp2)[1];
            ((float*)temp)[2] = ((float*)vector.vec)[2];
        }

        /// <summary>
        /// Writes x, y and z at offsets 0 to 2, or leaves vec null when allocation fails.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            NativeVector3* temp = (NativeVector3*)Module1.MemAlloc(3 * sizeof(float));
            NativeVector3* temp2;
            if (temp != null)
            {
                ((float*)temp)[0] = x;
                ((float*)temp)[1] = y;
                ((float*)temp)[2] = z;
                temp2 = temp;
            }
            else
            {
                temp2 = null;
            }
            vec = temp2;
        }

        private void finalizeNative()
        {
            if (vec != null)
            {
                Module1.MemFree(vec);
                vec = null;
            }
        }

        private void destroyNative()
        {
            if (vec != null)
            {
                Module1.MemFree(vec);
                vec = null;
            }
        }

        public float x
        {
            get
            {
                return ((float*)vec)[0];
            }
            set
            {
                ((float*)vec)[0] = value;
            }
        }

        public float y
        {
            get
            {
                return ((float*)vec)[1];
            }
            set
            {
                ((float*)vec)[1] = value;
            }
        }

        public float z
        {
            get
            {
                return ((float*)vec)[2];
            }
            set
            {
                ((float*)vec)[2] = value;
            }
        }
         
        public void Identity()
        {
            ((float*)vec)[2] = 1.0f;
            ((float*)vec)[1] = 1.0f;
            ((float*)vec)[0] = 1.0f;
        }

        public void Normalize()
        {
            Module1.Vec3Normalize(vec, vec);
        }

        public NativeVector3* D3D9_Vector
        {
            get { return vec;
            }
        }

        /// <summary>
        /// Adds r_ into this vector component by component and leaves r_ unchanged; passing this
        /// vector itself doubles it, so (1, 2, 3) becomes (2, 4, 6).
        /// </summary>
        public void Add(Vector3 r_)
        {
            float* obj2 = (float*)r_.vec;
            float* obj = (float*)vec;
            obj[0] = obj2[0] + obj[0];
            obj[1] = obj2[1] + obj[1];
            obj[2] = obj2[2] + obj[2];
        }

        /// <summary>
        /// Subtracts in place, so (5, 5, 5) minus (1, 2, 3) leaves (4, 3, 2); passing this vector
        /// itself yields zero.
        /// </summary>
        public void Sub(Vector3 r_)
        {
            float* obj2 = (float*)r_.vec;
            float* obj = (float*)vec;
            obj[0] = obj[0] - obj2[0];
            obj[1] = obj[1] - obj2[1];
            obj[2] = obj[2] - obj2[2];
        }

        /// <summary>
        /// Scales each component in place: s_ = 0 gives the zero vector and s_ = -1 reverses the
        /// direction.
        /// </summary>
        public void Scale(float s_)
        {
            float* obj = (float*)vec;
            obj[0] = s_ * obj[0];
            obj[1] = s_ * obj[1];
            obj[2] = s_ * obj[2];
        }

        /// <summary>
        /// Euclidean length, taken with the double-precision Math.Sqrt and narrowed back to float;
        /// (3, 4, 0) gives 5.
        /// </summary>
        public float Mag()
        {
            float* obj = (float*)vec;
            return (float)Math.Sqrt(obj[0] * obj[0] + obj[1] * obj[1] + obj[2] * obj[2]);
        }

        /// <summary>
        /// Squared length with no root, so it is cheaper when only comparing lengths; (3, 4, 0)
        /// gives 25.
        /// </summary>
        public float MagSq()
        {
            float* obj = (float*)vec;
            return obj[0] * obj[0] + obj[1] * obj[1] + obj[2] * obj[2];
        }

        /// <summary>
        /// Sum of the component products, with y added first, which can only change the rounding;
        /// (1, 2, 3) with (4, 5, 6) gives 10 + 4 + 18 = 32.
        /// </summary>
        public float Dot(Vector3 r_)
        {
            float* obj = (float*)r_.vec;
            float* obj2 = (float*)vec;
            return (obj2[1] * obj[1] + obj2[0] * obj[0] + obj2[2] * obj[2]);
        }

        /// <summary>
        /// Exact comparison: a residue such as 1e-7 counts as nonzero, while -0.0 compares equal to
        /// 0 and counts as zero.
        /// </summary>
        public bool IsZero()
        {
            float* obj = (float*)vec;
            return (obj[0] == 0.0f && obj[1] == 0.0f && obj[2] == 0.0f);
        }

        /// <summary>
        /// Stores t_·(1 − r_) + this·r_, so r_ = 1 keeps this vector and r_ = 0 copies t_; with
        /// this x = 10, t_ x = 0 and r_ = 0.25 the new x is 2.5. Each component depends only on its
        /// own old value, so the in-place writes do not disturb one another.
        /// </summary>
        public void Interp(Vector3 t_, float r_)
        {
            float temp = 1.0f - r_;
            float* obj = (float*)vec;
            float* obj2 = (float*)t_.vec;
            obj[0] = obj2[0] * temp + obj[0] * r_;
            obj[1] = obj2[1] * temp + obj[1] * r_;
            float* obj3 = (float*)vec;
            float* p = (float*)t_.vec;
            obj3[2] = p[2] * temp + obj3[2] * r_;
        }

        /// <summary>
        /// Writes one scalar to all three components, so Set(2) gives (2, 2, 2).
        /// </summary>
        public void Set(float t_)
        {
            float* obj = (float*)vec;
            obj[0] = t_;
            obj[1] = t_;
            ((float*)vec)[2] = t_;
        }

        /// <summary>
        /// Copies t_'s values into this vector's existing block; nothing is allocated and the two
        /// objects stay independent.
        /// </summary>
        public void Set(Vector3 t_)
        {
            float* obj = (float*)t_.vec;
            float* obj2 = (float*)vec;
            obj2[0] = obj[0];
            obj2[1] = obj[1];
            ((float*)vec)[2] = ((float*)t_.vec)[2];
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (vec != null)
                {
                    Module1.MemFree(vec);
                    vec = null;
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

    public sealed unsafe class Vector4
        : IDisposable
    {
        /// <summary>
        /// Owned block of four floats, under the same null and lifetime rules as the other vectors.
        /// </summary>
        private NativeVector4* vec;

        /// <summary>
        /// Copies all four components of vector, which must still hold its block, into a newly
        /// allocated block.
        /// </summary>
        public Vector4(Vector4 vector)
        {
            NativeVector4* temp = (NativeVector4*)Module1.MemAlloc(4 * sizeof(float));
            vec = temp;
            NativeVector4* temp2 = vector.vec;
            ((float*)temp)[0] = ((float*)temp2)[0];
            ((float*)temp)[1] = ((float*)temp2)[1];
            ((float*)temp)[2] = ((float*)vector.vec)[2];
            ((float*)temp)[3] = ((float*)vector.vec)[3];
        }

        /// <summary>
        /// Writes x, y, z and w at offsets 0 to 3, or leaves vec null when allocation fails.
        /// </summary>
        public Vector4(float x, float y, float z, float w)
        {
            NativeVector4* temp = (NativeVector4*)Module1.MemAlloc(4 * sizeof(float));
            NativeVector4* temp2;
            if (temp != null)
            {
                ((float*)temp)[0] = x;
                ((float*)temp)[1] = y;
                ((float*)temp)[2] = z;
                ((float*)temp)[3] = w;
                temp2 = temp;
            }
            else
            {
                temp2 = null;
            }
          vec = temp2;
        }

        private void finalizeNative()
        {
            if (vec != null)
            {
                Module1.MemFree(vec);
                vec = null;
            }
        }

        private void destroyNative()
        {
            if (vec != null)
            {
                Module1.MemFree(vec);
                vec = null;
            }
        }

        public float x
        {
            get
            {
                return ((float*)vec)[0];
            }
            set
            {
                ((float*)vec)[0] = value;
            }
        }

        public float y
        {
            get
            {
                return ((float*)vec)[1];
            }
            set
            {
                ((float*)vec)[1] = value;
            }
        }

        public float z
        {
            get
            {
                return ((float*)vec)[2];
            }
            set
            {
                ((float*)vec)[2] = value;
            }
        }

        public float w
        {
            get
            {
                return ((float*)vec)[3];
            }
            set
            {
                ((float*)vec)[3] = value;
            }
        }

        /// <summary>
        /// Sets all four components to 1, w included.
        /// </summary>
        public void Identity()
        {
            ((float*)vec)[3] = 1.0f;
            ((float*)vec)[2] = 1.0f;
            ((float*)vec)[1] = 1.0f;
            ((float*)vec)[0] = 1.0f;
        }

        /// <summary>
        /// Normalizes in place through Module1.Vec4Normalize, with the same pointer as destination
        /// and source.
        /// </summary>
        public void Normalize()
        {
            Module1.Vec4Normalize(vec, vec);
        }

        public NativeVector4* D3D9_Vector
        {
            get { return vec; }
        }

        protected void Dispose(bool a)
        {
            if (a)
            {
                if (vec != null)
                {
                    Module1.MemFree(vec);
                    vec = null;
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
