// BrightnessEffect's pixel shader (PixelShaderHLSL, entry point main): its OnDraw sets contrast
// (-0.5 to 0.5, 0 leaves the frame as it is) and bias, the brightness (0 to 3, 1 as it is).
float contrast;
float bias;
sampler s0 : register(s0);

float4 main(float2 uv : TEXCOORD0) : COLOR0
{
	float4 c = tex2D(s0, uv);
	c.rgb = saturate((c.rgb * bias - 0.5) * (1.0 + 2.0 * contrast) + 0.5);
	return c;
}
