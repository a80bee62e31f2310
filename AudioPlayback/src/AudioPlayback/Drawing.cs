/*
 * Holds the static device state that initialize fills and uninitialize releases: raw adaptor and
 * device pointers, the back-buffer size, the window handle, a nesting count and the lock object.
 * It also holds the default matrices. @lock and unlock serialise device use on key, which
 * initialize creates. The rectangle overloads here fill in the defaults: a half-pixel offset, z 0
 * and, for VertexType, an opaque white diffuse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace AudioPlayback
{
    public unsafe partial class Drawing
    {
        private const uint D3DUSAGE_DYNAMIC = 512;

        static private DrawArg draw_arg;
        static private Direct3DState* d3d;
        static private Direct3D9* adaptor;
        static private Direct3DTexture* destop_disp_mode;
        static private Direct3DSwapChain* dev_cap;
        static private Direct3DDevice* device;
        /// <summary>
        /// Counts initialize calls that have no matching uninitialize yet; the device exists only
        /// while this is above zero.
        /// </summary>
        static private uint device_count;
        static private Direct3DBuffer* direct_3d_device9ex;
        static private NativeHandle* texture_manager;
        static private int back_buffer_width;
        static private int back_buffer_height;
        static private IntPtr target_handle;
        static private object key;
        static private bool is_d3d9ex;

        /// <summary>
        /// Built by initialize for the back-buffer size; uninitialize disposes them.
        /// </summary>
        static private Matrix44 proj_matrix;
        static private Matrix44 view_matrix;
        static private Matrix44 view_matrix_r;

        static private void initProjMatrix(float width, float height)
        {
            proj_matrix = getOrthoProjMatrix(width, height);
        }
        static private void initViewMatrix(float width, float height)
        {
            view_matrix = getViewMatrix(width, height);
        }
        public unsafe static Direct3D9* GetD3D9()
        {
            return adaptor;
        }
        /// <summary>
        /// Gives IntPtr.Zero while no adaptor exists, before initialize or after the last
        /// uninitialize.
        /// </summary>
        public unsafe static IntPtr GetD3D9IntPtr()
        {
            IntPtr ptr = new IntPtr(adaptor);
            return ptr;
        }
        public static Direct3DDevice* D3D9_GetDevice()
        {
            return device;
        }
        public static IntPtr D3D9_GetDeviceIntPtr()
        {
            return new IntPtr(device);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool D3D9_isD3D9Ex()
        {
            return is_d3d9ex;
        }

        /// <summary>
        /// initialize sets is_d3d9ex to false, so after it this returns m_managed.
        /// D3D9_getManagedUsageFlag likewise returns 0.
        /// </summary>
        public static global::Direct3DPool D3D9_getManagedPool()
        {
            if (is_d3d9ex)
            {
                return global::Direct3DPool.m_default;
            }
            else
            {
                return global::Direct3DPool.m_managed;
            }
        }

        public static uint D3D9_getManagedUsageFlag()
        {
            if (is_d3d9ex)
            {
                return D3DUSAGE_DYNAMIC;
            }
            else
            {
                return 0;
            }
        }

        public static int Func()
        {
            return 0;
        }

        /// <summary>
        /// Turns the window handle stored by initialize into the pointer that CreateDevice takes.
        /// </summary>
        public static unsafe WindowHandle* getHWND()
        {
            return (WindowHandle*)target_handle.ToPointer();
        }

        public static Vertex CreateRectVertex(int texture_count, int w, int h, [MarshalAs(UnmanagedType.U1)] bool is_point_offset)
        {
            return CreateRectVertex(texture_count, w, h, is_point_offset, 0);
        }
        /// <summary>
        /// Defaults to the half-pixel offset, so texels land on pixel centres.
        /// </summary>
        public static Vertex CreateRectVertex(int texture_count, int w, int h)
        {
            return CreateRectVertex(texture_count, w, h, true, 0);
        }

        public static Vertex CreateRectVertexDiffuse(int texture_count, VertexColor color, int w, int h)
        {
            return CreateRectVertexDiffuse(texture_count, color, w, h, true);
        }

        public static Vertex CreateRectVertex(VertexType type, int w, int h, [MarshalAs(UnmanagedType.U1)] bool is_point_offset)
        {
            // RgbaPlusTwoUv gives two texture-coordinate sets and any other type gives one. The
            // diffuse 0xffffffff is opaque white, so the colour leaves the textures untinted. For
            // example, RgbaPlusTwoUv gives 3 + 1 + 2*2 = 8 floats per vertex.
            return createRect(type == VertexType.RgbaPlusTwoUv ? 2 : 1, true, 0xffffffff, w, h, is_point_offset, 0.0f, 0.0f, 0.0f, 1.0f, 1.0f);
        }
        public static Vertex CreateRectVertex(VertexType type, int w, int h)
        {
            return CreateRectVertex(type, w, h, true);
        }

        /// <summary>The near plane of the default view (eye at z -10) and projection (near 0.1) is z -9.9.</summary>
        public static Vertex CreateRectVertex(Draw3DResourceReplaceVertexMode mode, int w, int h, [MarshalAs(UnmanagedType.U1)] bool is_point_offset)
        {
            // Only the Z_NEAR_FLAG bit of mode is read, and the rectangle always gets one texture
            // set.
            float z = (mode & Draw3DResourceReplaceVertexMode.Z_NEAR_FLAG) != 0 ? -9.9f : 0.0f;
            return CreateRectVertex(1, w, h, is_point_offset, z);
        }

        static public void clearRenderTarget(IRenderTarget render_target)
        {
            clearRenderTarget(render_target, 0);
        }

        static public void @lock()
        {
            // Monitor is re-entrant, so a thread that holds the lock can call Draw or
            // clearRenderTarget, which lock again.
            Monitor.Enter(key);
        }
        static public void unlock()
        {
            Monitor.Exit(key);
        }

        unsafe public static void MatrixToVertexShaderConstant(List<Vector4> constant_list, Matrix44 matrix)
        {
            // After the transpose, four Vector4 entries are appended. setShaders uploads the list
            // as one float4 register per entry from register 0, so a matrix added first fills c0
            // to c3.
            matrix.Transpose();
            constant_list.Add(matrix[0]);
            constant_list.Add(matrix[1]);
            constant_list.Add(matrix[2]);
            constant_list.Add(matrix[3]);
        }
    }
}
