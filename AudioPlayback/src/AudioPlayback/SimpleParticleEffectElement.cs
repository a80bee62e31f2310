/*
 * Adds an optional masking pass around the subclass's OnDraw. maskVertex follows the source size:
 * it is built in OnCreateInstanceResource, rebuilt in onSourceResized and disposed in
 * OnClearInstanceResource. When the EffectPenSwitch parameter is on, Draw renders the subclass
 * output into a temporary mask texture, renders the element into a second temporary texture, and
 * combines that result, the input and the mask into output with a mask pixel shader; otherwise
 * OnDraw draws straight into output.
 */
namespace AudioPlayback
{
    /// <summary>
    /// 筆オブジェクトの専用エレメントの汎用クラス。
    /// 様々な筆オブジェクトを作成することが可能。
    /// draw等を継承することで、デフォルト筆オブジェクトが持つ
    /// 特殊なマスキング処理を作成エレメントに追加することができる。
    /// ※作成オブジェクトはeo_tipSize{数値}などの独自IDが含まれるので、新たに
    /// パラメータを追加する際はその要素は避けて下さい。
    /// </summary>
    public abstract class SimpleParticleEffectElement : CustomParticleEffectElement
    {
        /// <summary>
        /// このエレメントの元ソースのサイズと等しくなるようにリアルタイムアップデートされる
        /// 頂点オブジェクト。PixelShaderで筆位置をマスキングする際に使用できる。
        /// </summary>
        protected Vertex maskVertex;

        private void createMaskVertex(int width, int height)
        {
            maskVertex = Drawing.CreateRectVertex(3, width, height, false);
        }
        private void deleteMaskVertex()
        {
            if (null != maskVertex)
            {
                maskVertex.Dispose();
                maskVertex = null;
            }
        }
        /// <summary>
        /// The old vertex is disposed before the replacement is sized to the new dimensions, then
        /// the base handler runs.
        /// </summary>
        protected override void onSourceResized(int new_width, int new_height)
        {
            if (null != maskVertex)
            {
                maskVertex.Dispose();
                maskVertex = null;
            }
            maskVertex = Drawing.CreateRectVertex(3, new_width, new_height, false);
            base.onSourceResized(new_width, new_height);
        }
        public override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
        {
            // The vertex is created from the source element's size before the base call runs.
            int height = SourceElement.Height;
            int width = SourceElement.Width;
            this.maskVertex = Drawing.CreateRectVertex(3, width, height, false);
            base.OnCreateInstanceResource(schd, setting);
        }
        public override void OnClearInstanceResource()
        {
            if (null != maskVertex)
            {
                maskVertex.Dispose();
                maskVertex = null;
            }
            base.OnClearInstanceResource();
        }

        public override bool Draw(Texture input, TargetTexture output, DrawSchedule info)
        {
            // Without instance resources nothing is drawn and false is returned.
            if (InstanceResourceState == ResourceState.None)
            {
                return false;
            }
            // The pen switch uses its non-animated value, unlike InvertMask below, which is read
            // at the frame's render time.
            if (((ParamCheckBox)(this.findParam("EffectPenSwitch"))).ValueNotAnimated)
            {
                // Both temporary textures match output's sizes in A8R8G8B8 and are disposed before
                // returning.
                TargetTexture mask_tex = new TargetTexture(output.Width, output.Height,
                    output.actualWidth, output.actualHeight, ColorFmt.A8R8G8B8);
                bool ret = this.OnDraw(input, mask_tex, info);
                if (ret)
                {
                    TargetTexture final_tex = new TargetTexture(output.Width, output.Height,
                        output.actualWidth, output.actualHeight, ColorFmt.A8R8G8B8);
                    this.procAndRender(null, final_tex, info, DrawArg.DestColorOp.Add);
                    DrawArg arg = new DrawArg();
                    arg.RenderingTarget = output;
                    arg.TextureFilter = TextureFiltering.Linear;
                    arg.Vertex = this.maskVertex;
                    arg.Texture0 = final_tex;
                    arg.Texture1 = input;
                    arg.Texture2 = mask_tex;
                    // Chooses between the inverted and the plain color mask shader; the draw
                    // samples final_tex, input and mask_tex as Texture0 to Texture2 through
                    // maskVertex.
                    if (((ParamCheckBox)(this.findParam("InvertMask")))
                                           .GetValue(info.renderTime) == true)
                    {
                        arg.PixelShader = Engine.resource.invColorMask;
                    }
                    else
                    {
                        arg.PixelShader = Engine.resource.colorMask;
                    }
                    Drawing.Draw(arg);
                    if (null != final_tex) final_tex.Dispose();
                }
                if (null != mask_tex) mask_tex.Dispose();
                // When OnDraw fails, output is left untouched and false is returned.
                return ret;
            }
            else
            {
                return InstanceResourceState != ResourceState.None && this.OnDraw(input, output, info);
            }
        }
    }
}
