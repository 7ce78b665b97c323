// Pixel shader of UsmEffect (compiled to UsmShader.ps, ps_3_0). Unsharp mask on luminance, as
// EditRenderer.ApplyUnsharpMask does on the CPU: a fine pass (sharpen) and a wide pass (structure),
// each adding amount * (luma - blurred luma) to all three channels. The blur radii are the
// fractions of the image width the view model uses; AspectWH turns them into heights.

sampler2D Input : register(s0);

float SharpenAmt : register(c0);
float StructAmt : register(c1);
float AspectWH : register(c2);

// MainViewModel.SharpenRadiusFrac and StructureRadiusFrac.
static const float SharpenRadius = 0.0008;
static const float StructRadius = 0.005;
static const float3 LumaWeights = float3(0.2126, 0.7152, 0.0722);

float Luma(float2 uv)
{
    return dot(tex2D(Input, uv).rgb, LumaWeights);
}

// Mean of a 3x3 tap grid; taps at 0.7 of the radius give the spread of a box of that radius.
float Blur(float2 uv, float centre, float radius)
{
    float2 d = float2(radius, radius * AspectWH) * 0.7;
    float sum = centre
        + Luma(uv + float2(d.x, 0)) + Luma(uv - float2(d.x, 0))
        + Luma(uv + float2(0, d.y)) + Luma(uv - float2(0, d.y))
        + Luma(uv + d) + Luma(uv - d)
        + Luma(uv + float2(d.x, -d.y)) + Luma(uv + float2(-d.x, d.y));
    return sum / 9;
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 src = tex2D(Input, uv);
    float luma = dot(src.rgb, LumaWeights);
    float delta = SharpenAmt * (luma - Blur(uv, luma, SharpenRadius))
                + StructAmt * (luma - Blur(uv, luma, StructRadius));
    // Premultiplied colour: the offset scales with alpha.
    return float4(saturate(src.rgb + delta * src.a), src.a);
}
