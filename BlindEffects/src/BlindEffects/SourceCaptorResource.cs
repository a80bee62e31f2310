namespace BlindEffects
{
	/// <summary>
	/// The captor's drawing resources, for YUY2 frames the device cannot upload as they are: the
	/// engine's YUY2 to RGB pixel shader and its mask texture.
	/// </summary>
	public sealed class SourceCaptorResource : PluginResource
	{
		public PixelShader YUY2ToRGBPixelShader;
		public StaticTexture MaskTexture;

		public SourceCaptorResource()
		{
			YUY2ToRGBPixelShader = Engine.resource.psYUY2toRGB;
			MaskTexture = Engine.resource.psYUY2toRGBMask;
		}
	}
}
