namespace BlindEffects {
    /// <summary>
    /// blind 効果のリソースデータ。
    /// </summary>
    public sealed class BlindEffectResource : ParticleEffectElementResource {

        /// <summary>
        /// 平均化用ピクセルシェーダー。
        /// </summary>
        public PixelShader AveShader;

        /// <summary>
        /// UV シフト用頂点シェーダー。
        /// </summary>
        public VertexShader UVShiftShader;

        /// <summary>
        /// BlindEffectResource クラスのシステム初期化。
        /// </summary>
        public BlindEffectResource() { }
    
    }

}
