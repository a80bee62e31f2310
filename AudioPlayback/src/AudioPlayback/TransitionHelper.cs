/*
 * Looks up transitions by char code and draws a texture through one shared transform effect
 * created when the type initializes.
 */
namespace AudioPlayback
{
    public static class TransitionHelper
    {
        private static readonly DrawingEffect transformEffect =
            new DrawingEffect("Transition\\transform.fxo");
        
        /// <summary>
        /// Linear search of TransitionData.In; getOutTransition does the same over Out, and both
        /// return null when no char code matches exactly.
        /// </summary>
        public static TransitionData getInTransition(string char_code)
        {
            foreach(TransitionData data in TransitionData.In)
            {
                if (data.CharCode == char_code) return data;
            }
            return null;
        }

        public static TransitionData getOutTransition(string char_code)
        {
            foreach (TransitionData data in TransitionData.Out)
            {
                if (data.CharCode == char_code) return data;
            }
            return null;
        }

        public static void applyTransform(TargetTexture target, Texture input, ITransition.Parameter param)
        {
            DrawArg arg = new DrawArg();
            arg.RenderingTarget = target;
            arg.Texture0 = input;
            arg.Vertex = global::VertexCache.GetRectVertex(target.actualWidth, target.actualHeight);
            arg.Effect = transformEffect;
            // Bit 2 of flags picks the filtering value: flags 4 or 5 give 1, flags 3 gives 0.
            TextureFiltering filtering = (TextureFiltering)((param.flags >> 2) & 1);
            arg.TextureFilter = filtering;
            
            // Parameters are set on the shared effect just before drawing, so each call replaces
            // the previous call's values; refResolution takes input's Width and Height, while the
            // vertex uses target's actual size.
            transformEffect.setMatrix("transform", param.transform);
            float[] resolution = new float[2];
            resolution[0] = input.Width;
            resolution[1] = input.Height;
            transformEffect.setFloatArray("refResolution", resolution);
            Drawing.Draw(arg);
        }
    }
}
