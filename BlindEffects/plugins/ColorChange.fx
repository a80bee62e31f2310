// ColorChangeEffect's pixel shader (PixelShaderHLSL, entry point main): its OnDraw sets hue
// (0 to 1, a turn of the colour wheel), saturation (-1 grey to 1 doubled, 0 as it is) and value
// (added to every channel).
float hue;
float saturation;
float value;
sampler s0 : register(s0);

float4 main(float2 uv : TEXCOORD0) : COLOR0
{
	float4 c = tex2D(s0, uv);
	float3 k = 0.57735027;
	float a = hue * 6.2831853;
	float3 rgb = c.rgb * cos(a) + cross(k, c.rgb) * sin(a) + k * dot(k, c.rgb) * (1.0 - cos(a));
	float grey = dot(rgb, float3(0.299, 0.587, 0.114));
	c.rgb = saturate(lerp(grey, rgb, 1.0 + saturation) + value);
	return c;
}
