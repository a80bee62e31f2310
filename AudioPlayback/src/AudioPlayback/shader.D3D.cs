/*
 * The rest of the shader classes: building each shader from its source text (shader assembly for
 * VertexShader and PixelShader, HLSL for PixelShaderHLSL) on the device, setting a named HLSL
 * constant, and releasing the native objects.
 */
namespace AudioPlayback
{
    public sealed partial class VertexShader
    {
        /// <summary>Assembles the vertex shader source (vs_x_x assembly text).</summary>
        public unsafe VertexShader(string source)
        {
            filepath = source;
            byte[] function;
            Drawing.check(D3DX.AssembleShader(source, out function), "AssembleShader");
            NativeVertexShader* created;
            Drawing.check(D3D9.CreateVertexShader(Drawing.D3D9_GetDevice(), function, &created), "CreateVertexShader");
            shader = created;
        }

        private unsafe void release()
        {
            if (shader != null)
            {
                D3D9.Release(shader);
                shader = null;
            }
        }

        private void onDestruct()
        {
            release();
        }

        private void onFinalize()
        {
            release();
        }
    }

    public partial class PixelShader
    {
        /// <summary>Assembles the pixel shader source (ps_x_x assembly text).</summary>
        public unsafe PixelShader(string source)
        {
            filepath = source;
            byte[] function;
            Drawing.check(D3DX.AssembleShader(source, out function), "AssembleShader");
            NativePixelShader* created;
            Drawing.check(D3D9.CreatePixelShader(Drawing.D3D9_GetDevice(), function, &created), "CreatePixelShader");
            Shader = created;
        }

        private unsafe void release()
        {
            if (Shader != null)
            {
                D3D9.Release(Shader);
                Shader = null;
            }
        }

        private void onDestruct()
        {
            release();
        }

        private void onFinalize()
        {
            release();
        }
    }

    public partial class PixelShaderHLSL
    {
        /// <summary>Compiles the HLSL file (the plug-ins give a path) and makes the pixel shader from it.</summary>
        public unsafe PixelShaderHLSL(string path)
        {
            this.code = path;
            byte[] function;
            NativeHlslShader* compiled;
            Drawing.check(D3DX.CompileShaderFromFile(path, out function, &compiled), "CompileShaderFromFile " + path);
            shader = compiled;
            NativePixelShader* created;
            Drawing.check(D3D9.CreatePixelShader(Drawing.D3D9_GetDevice(), function, &created), "CreatePixelShader");
            Shader = created;
        }

        /// <summary>Sets the named float constant of the compiled shader.</summary>
        public unsafe void SetFloat(string name, float value)
        {
            Drawing.check(D3DX.SetFloat(shader, Drawing.D3D9_GetDevice(), name, value), "ConstantTable.SetFloat " + name);
        }

        /// <summary>Releases the pixel shader and the compiled HLSL; a second call finds nothing left.</summary>
        private unsafe void Finish()
        {
            if (Shader != null)
            {
                D3D9.Release(Shader);
                Shader = null;
            }
            if (shader != null)
            {
                D3D9.Release(shader);
                shader = null;
            }
        }
    }
}
