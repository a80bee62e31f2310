/*
 * The rest of Drawing: the device's set-up and shutdown, device-lost detection and reset, the
 * rectangle vertices every layer and transition draws with, the default view and projection, and
 * Draw, which puts one DrawArg on the device (target, textures, filtering, blending, matrices,
 * shaders and their constants, the vertex stream, the effect's passes) and draws it.
 *
 * Coordinates are pixels of the render target, x to the right and y down, origin at its top-left
 * corner: a rectangle vertex of w x h covers a w x h target exactly. The default view looks at the
 * target's centre and the default projection is orthographic over the target's actual size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
    public unsafe partial class Drawing
    {
        private const uint D3DUSAGE_RENDERTARGET = 1;

        // the blend factors and operations Draw sets for each DrawArg.DestColorOp
        private enum Blend : uint { Zero = 1, One, SrcColor, InvSrcColor, SrcAlpha, InvSrcAlpha, DestAlpha, InvDestAlpha, DestColor, InvDestColor }
        private enum BlendOp : uint { Add = 1, Subtract, RevSubtract, Min, Max }
        private enum TextureFilterType : uint { None = 0, Point, Linear }

        static internal void check(int hr, string what)
        {
            if (hr < 0)
            {
                ErrorHelper.ThrowForHResult(hr, "Direct3D: " + what + " failed.");
            }
        }

        /// <summary>
        /// Creates the device on the window, with a back buffer of the size given, and reads its
        /// capabilities. Calls nest: each needs one uninitialize.
        /// </summary>
        public static void initialize(IntPtr hwnd, int width, int height)
        {
            if (device_count++ > 0)
            {
                return;
            }
            key = new object();
            target_handle = hwnd;
            back_buffer_width = width;
            back_buffer_height = height;
            is_d3d9ex = false;
            adaptor = D3D9.Direct3DCreate9();
            DrawingCaps.initialize(adaptor);
            Direct3DDevice* dev;
            check(D3D9.CreateDevice(adaptor, 0, getHWND(), width, height, &dev), "CreateDevice");
            device = dev;
            setDefaultStates();
            initProjMatrix(width, height);
            initViewMatrix(width, height);
        }

        public static void uninitialize()
        {
            if (device_count == 0 || --device_count > 0)
            {
                return;
            }
            disposeMatrix(ref proj_matrix);
            disposeMatrix(ref view_matrix);
            disposeMatrix(ref view_matrix_r);
            if (device != null)
            {
                D3D9.Release(device);
                device = null;
            }
            DrawingCaps.unInitialize();
            if (adaptor != null)
            {
                D3D9.Release(adaptor);
                adaptor = null;
            }
        }

        static private void disposeMatrix(ref Matrix44 matrix)
        {
            if (matrix != null)
            {
                matrix.Dispose();
                matrix = null;
            }
        }

        static private void setDefaultStates()
        {
            D3D9.SetRenderState(device, D3D9.RenderState.Lighting, 0);
            D3D9.SetRenderState(device, D3D9.RenderState.ZEnable, 0);
            D3D9.SetRenderState(device, D3D9.RenderState.CullMode, 1);
        }

        /// <summary>True while the device cannot draw (lost, or not yet reset).</summary>
        public static bool isDeviceLost()
        {
            if (device == null)
            {
                return false;
            }
            return D3D9.TestCooperativeLevel(device) != D3D9.S_OK || DrawingResourceManager.isLost;
        }

        /// <summary>
        /// Tells every drawing resource the device is lost (once), then resets the device and has
        /// them rebuild; false while the device cannot be reset yet.
        /// </summary>
        public static bool resetDevice()
        {
            @lock();
            try
            {
                int hr = D3D9.TestCooperativeLevel(device);
                if (hr == D3D9.D3DERR_DEVICELOST)
                {
                    return false;
                }
                if (!DrawingResourceManager.isLost)
                {
                    DrawingResourceManager.onLostDevice();
                }
                if (D3D9.Reset(device, back_buffer_width, back_buffer_height) < 0)
                {
                    return false;
                }
                setDefaultStates();
                DrawingResourceManager.onResetDevice();
                return true;
            }
            finally
            {
                unlock();
            }
        }

        #region matrices
        /// <summary>Orthographic projection of a width x height box centred on the origin, y down.</summary>
        public static Matrix44 getOrthoProjMatrix(float width, float height)
        {
            Matrix44 matrix = new Matrix44();
            matrix.SetOrtho(width * -0.5f, width * 0.5f, height * -0.5f, height * 0.5f, 0.1f, 100.0f);
            return matrix;
        }

        /// <summary>View from in front of the centre of a width x height target.</summary>
        public static Matrix44 getViewMatrix(float width, float height)
        {
            Matrix44 matrix = new Matrix44();
            using (Vector3 eye = new Vector3(width * 0.5f, height * 0.5f, -10.0f))
            using (Vector3 at = new Vector3(width * 0.5f, height * 0.5f, 0.0f))
            using (Vector3 up = new Vector3(0.0f, 1.0f, 0.0f))
            {
                matrix.SetLookAt(eye, at, up);
            }
            return matrix;
        }

        /// <summary>The default view times the default projection of the target's actual size.</summary>
        public static Matrix44 getTargetCenterViewProjectionMatrix(IRenderTarget target)
        {
            Matrix44 matrix = getViewMatrix(target.actualWidth, target.actualHeight);
            using (Matrix44 proj = getOrthoProjMatrix(target.actualWidth, target.actualHeight))
            {
                Module1.MatrixMultiply(matrix.D3D9_Matrix, matrix.D3D9_Matrix, proj.D3D9_Matrix);
            }
            return matrix;
        }
        #endregion

        #region vertices
        /// <summary>
        /// A w x h rectangle as a 4-vertex triangle strip (top-left, top-right, bottom-left,
        /// bottom-right) at depth z, with an optional diffuse colour and texture_count texture
        /// coordinate sets, each mapping u0..u1, v0..v1 across it. With is_point_offset the corners
        /// move half a pixel up and left, so texels land on pixel centres.
        /// </summary>
        static private Vertex createRect(int texture_count, bool use_diffuse, uint color, float w, float h, bool is_point_offset, float z,
            float u0, float v0, float u1, float v1)
        {
            int floats = 3 + (use_diffuse ? 1 : 0) + texture_count * 2;
            float[] data = new float[floats * 4];
            float offset = is_point_offset ? -0.5f : 0.0f;
            for (int i = 0; i < 4; i++)
            {
                bool right = (i & 1) != 0;
                bool bottom = (i & 2) != 0;
                int n = i * floats;
                data[n++] = (right ? w : 0.0f) + offset;
                data[n++] = (bottom ? h : 0.0f) + offset;
                data[n++] = z;
                if (use_diffuse)
                {
                    data[n++] = BitConverter.ToSingle(BitConverter.GetBytes(color), 0);
                }
                for (int t = 0; t < texture_count; t++)
                {
                    data[n++] = right ? u1 : u0;
                    data[n++] = bottom ? v1 : v0;
                }
            }
            fixed (float* p = data)
            {
                return new StaticVertex(PrimType.TRIANGLESTRIP, texture_count, use_diffuse, p, floats * sizeof(float), 4);
            }
        }

        public static Vertex CreateRectVertex(int texture_count, int w, int h, [MarshalAs(UnmanagedType.U1)] bool is_point_offset, float z)
        {
            return createRect(texture_count, false, 0, w, h, is_point_offset, z, 0.0f, 0.0f, 1.0f, 1.0f);
        }

        public static Vertex CreateRectVertexDiffuse(int texture_count, VertexColor color, int w, int h, [MarshalAs(UnmanagedType.U1)] bool is_point_offset)
        {
            return createRect(texture_count, true, color.argb, w, h, is_point_offset, 0.0f, 0.0f, 0.0f, 1.0f, 1.0f);
        }

        /// <summary>
        /// A size x size rectangle showing the size x size cell at pixel (u_px, v_px) of a
        /// tex_w x tex_h texture (one cell of a sprite sheet), its top row at y = size: upright in the
        /// particle systems' y-up view.
        /// </summary>
        public static Vertex CreateRectVertexUVShift(int tex_w, int tex_h, int u_px, int v_px, int size, [MarshalAs(UnmanagedType.U1)] bool is_point_offset)
        {
            return createRect(1, false, 0, size, size, is_point_offset, 0.0f,
                (float)u_px / tex_w, (float)(v_px + size) / tex_h, (float)(u_px + size) / tex_w, (float)v_px / tex_h);
        }
        #endregion

        /// <summary>Fills the target with an ARGB colour (0: transparent black).</summary>
        static public void clearRenderTarget(IRenderTarget render_target, uint color)
        {
            @lock();
            try
            {
                check(D3D9.ColorFill(device, render_target.D3D9_GetSurface(), color), "ColorFill");
            }
            finally
            {
                unlock();
            }
        }

        #region Draw
        static private void setBlend(DrawArg.DestColorOp color_op, DrawArg.DestAlphaOp alpha_op)
        {
            Blend src = Blend.One;
            Blend dest = Blend.Zero;
            BlendOp op = BlendOp.Add;
            switch (color_op)
            {
                case DrawArg.DestColorOp.Alpha:
                    src = Blend.SrcAlpha; dest = Blend.InvSrcAlpha;
                    break;
                case DrawArg.DestColorOp.Add:
                    src = Blend.SrcAlpha; dest = Blend.One;
                    break;
                case DrawArg.DestColorOp.Sub:
                    src = Blend.SrcAlpha; dest = Blend.One; op = BlendOp.RevSubtract;
                    break;
                case DrawArg.DestColorOp.Mul:
                    src = Blend.Zero; dest = Blend.SrcColor;
                    break;
                case DrawArg.DestColorOp.SmoothAdd:
                    src = Blend.InvDestColor; dest = Blend.One;
                    break;
                case DrawArg.DestColorOp.PreMulAlpha:
                    src = Blend.One; dest = Blend.InvSrcAlpha;
                    break;
            }
            D3D9.SetRenderState(device, D3D9.RenderState.AlphaBlendEnable, color_op != DrawArg.DestColorOp.None ? 1u : 0u);
            D3D9.SetRenderState(device, D3D9.RenderState.SrcBlend, (uint)src);
            D3D9.SetRenderState(device, D3D9.RenderState.DestBlend, (uint)dest);
            D3D9.SetRenderState(device, D3D9.RenderState.BlendOp, (uint)op);
            // Max keeps the larger of the source and destination alpha.
            bool alpha_max = alpha_op == DrawArg.DestAlphaOp.Max;
            D3D9.SetRenderState(device, D3D9.RenderState.SeparateAlphaBlendEnable, alpha_max ? 1u : 0u);
            D3D9.SetRenderState(device, D3D9.RenderState.SrcBlendAlpha, (uint)Blend.One);
            D3D9.SetRenderState(device, D3D9.RenderState.DestBlendAlpha, (uint)Blend.One);
            D3D9.SetRenderState(device, D3D9.RenderState.BlendOpAlpha, (uint)BlendOp.Max);
        }

        /// <summary>
        /// Stage n takes TextureN when it is set, else the n-th entry of Textures; every stage
        /// samples with the DrawArg's filter.
        /// </summary>
        static private void setTextures(DrawArg arg)
        {
            Texture[] fixed_textures = { arg.Texture0, arg.Texture1, arg.Texture2, arg.Texture3,
                arg.Texture4, arg.Texture5, arg.Texture6, arg.Texture7 };
            TextureFilterType filter = arg.TextureFilter == TextureFiltering.Linear ? TextureFilterType.Linear : TextureFilterType.Point;
            for (int stage = 0; stage < fixed_textures.Length; stage++)
            {
                Texture texture = fixed_textures[stage];
                if (texture == null && arg.Textures != null && stage < arg.Textures.Count)
                {
                    texture = arg.Textures[stage];
                }
                check(D3D9.SetTexture(device, stage, texture != null ? texture.D3D9_GetTexture() : null), "SetTexture");
                D3D9.SetSamplerState(device, stage, D3D9.SamplerState.MinFilter, (uint)filter);
                D3D9.SetSamplerState(device, stage, D3D9.SamplerState.MagFilter, (uint)filter);
            }
        }

        static private float[] toFloats(List<Vector4> constants)
        {
            float[] values = new float[constants.Count * 4];
            for (int i = 0; i < constants.Count; i++)
            {
                values[i * 4] = constants[i].x;
                values[i * 4 + 1] = constants[i].y;
                values[i * 4 + 2] = constants[i].z;
                values[i * 4 + 3] = constants[i].w;
            }
            return values;
        }

        static private void setShaders(DrawArg arg)
        {
            check(D3D9.SetVertexShader(device, arg.VertexShader != null ? arg.VertexShader.D3D9_GetVertexShader() : null), "SetVertexShader");
            if (arg.VertexShaderConstant != null && arg.VertexShaderConstant.Count > 0)
            {
                fixed (float* p = toFloats(arg.VertexShaderConstant))
                {
                    check(D3D9.SetVertexShaderConstantF(device, 0, p, arg.VertexShaderConstant.Count), "SetVertexShaderConstantF");
                }
            }
            check(D3D9.SetPixelShader(device, arg.PixelShader != null ? arg.PixelShader.D3D9_GetPixelShader() : null), "SetPixelShader");
            if (arg.PixelShaderConstant != null && arg.PixelShaderConstant.Count > 0)
            {
                fixed (float* p = toFloats(arg.PixelShaderConstant))
                {
                    check(D3D9.SetPixelShaderConstantF(device, 0, p, arg.PixelShaderConstant.Count), "SetPixelShaderConstantF");
                }
            }
        }

        /// <summary>
        /// World is LocalWorldMatrix (identity when unset); view and projection default to the
        /// target-centred ones of the render target's actual size.
        /// </summary>
        static private void setTransforms(DrawArg arg)
        {
            IRenderTarget target = arg.RenderingTarget;
            Matrix44 world = arg.LocalWorldMatrix;
            Matrix44 view = arg.ViewMatrix;
            Matrix44 proj = arg.ProjectionMatrix;
            try
            {
                if (world == null)
                {
                    world = new Matrix44();
                    world.Identity();
                }
                if (view == null)
                {
                    view = getViewMatrix(target.actualWidth, target.actualHeight);
                }
                if (proj == null)
                {
                    proj = getOrthoProjMatrix(target.actualWidth, target.actualHeight);
                }
                D3D9.SetTransform(device, D3D9.TransformType.World, world.D3D9_Matrix);
                D3D9.SetTransform(device, D3D9.TransformType.View, view.D3D9_Matrix);
                D3D9.SetTransform(device, D3D9.TransformType.Projection, proj.D3D9_Matrix);
            }
            finally
            {
                if (world != arg.LocalWorldMatrix) world.Dispose();
                if (view != arg.ViewMatrix) view.Dispose();
                if (proj != arg.ProjectionMatrix) proj.Dispose();
            }
        }

        /// <summary>
        /// Draws arg.Vertex into arg.RenderingTarget. A draw that replaces the target's pixels
        /// (no DestColorOp) clears it first unless notClearRenderTarget; a blended draw keeps what
        /// the target holds, since it is drawn over it (the graph's logo and its layers' opacity).
        /// Nothing is drawn while the device is lost; Engine.verifyDevice resets it.
        /// </summary>
        public static void Draw(DrawArg arg)
        {
            @lock();
            try
            {
                if (isDeviceLost())
                {
                    return;
                }
                check(D3D9.SetRenderTarget(device, 0, arg.RenderingTarget.D3D9_GetSurface()), "SetRenderTarget");
                if (!arg.notClearRenderTarget && arg.destColorOp == DrawArg.DestColorOp.None)
                {
                    check(D3D9.Clear(device, 0), "Clear");
                }
                setTextures(arg);
                setBlend(arg.destColorOp, arg.destAlphaOp);
                setTransforms(arg);
                setShaders(arg);

                Vertex vertex = arg.Vertex;
                check(D3D9.SetStreamSource(device, vertex.D3D9_GetVertexBuffer(), vertex.D3D9_GetVertexStrideSize()), "SetStreamSource");
                check(D3D9.SetFVF(device, vertex.D3D9_GetFVF()), "SetFVF");
                if (arg.Effect == null)
                {
                    check(D3D9.DrawPrimitive(device, vertex.D3D9_GetPT(), 0, vertex.D3D9_GetPrimitiveCount()), "DrawPrimitive");
                    return;
                }
                NativeEffect* effect = arg.Effect.D3D9_GetEffect();
                int passes;
                check(D3DX.Begin(effect, &passes), "Effect.Begin");
                try
                {
                    for (int pass = 0; pass < passes; pass++)
                    {
                        check(D3DX.BeginPass(effect, pass), "Effect.BeginPass");
                        try
                        {
                            check(D3D9.DrawPrimitive(device, vertex.D3D9_GetPT(), 0, vertex.D3D9_GetPrimitiveCount()), "DrawPrimitive");
                        }
                        finally
                        {
                            D3DX.EndPass(effect);
                        }
                    }
                }
                finally
                {
                    D3DX.End(effect);
                }
            }
            finally
            {
                unlock();
            }
        }
        #endregion
    }
}
