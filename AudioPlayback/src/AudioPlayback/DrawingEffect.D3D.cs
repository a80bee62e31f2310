/*
 * The rest of DrawingEffect: loading the effect file, choosing its technique and setting its
 * constants, and its part in device loss and reset (the effect keeps its device objects through
 * OnLostDevice / OnResetDevice rather than being made again).
 */
namespace AudioPlayback
{
    public sealed partial class DrawingEffect
    {
        /// <summary>Loads the compiled effect file (.fxo), by path as given.</summary>
        public unsafe DrawingEffect(string fxo)
        {
            NativeEffect* created;
            Drawing.check(D3DX.CreateEffectFromFile(Drawing.D3D9_GetDevice(), fxo, &created), "CreateEffectFromFile " + fxo);
            effect = created;
        }

        internal unsafe NativeEffect* D3D9_GetEffect()
        {
            return effect;
        }

        public unsafe void setTechnique(string technique)
        {
            Drawing.check(D3DX.SetTechnique(effect, technique), "Effect.SetTechnique " + technique);
        }

        public unsafe void setFloat(string name, float value)
        {
            Drawing.check(D3DX.SetFloatArray(effect, name, &value, 1), "Effect.SetFloat " + name);
        }

        public unsafe void setFloatArray(string name, float[] values)
        {
            fixed (float* p = values)
            {
                Drawing.check(D3DX.SetFloatArray(effect, name, p, values.Length), "Effect.SetFloatArray " + name);
            }
        }

        public unsafe void setMatrix(string name, Matrix44 matrix)
        {
            Drawing.check(D3DX.SetMatrix(effect, name, matrix.D3D9_Matrix), "Effect.SetMatrix " + name);
        }

        public sealed override unsafe void onLostDevice()
        {
            D3DX.OnLostDevice(effect);
        }

        public sealed override unsafe void onResetDevice()
        {
            D3DX.OnResetDevice(effect);
        }

        private unsafe void release()
        {
            if (effect != null)
            {
                D3D9.Release(effect);
                effect = null;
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
}
