// Pixel shader of Lut3DEffect (compiled to LutShader.ps, ps_3_0). Applies a 3D LUT packed by
// LutTexturePacker with trilinear interpolation (the texture is sampled nearest-neighbour, so the
// eight grid points are blended here, as Lut3D.Sample does), mixes the result with the input at
// Strength, darkens with the vignette of EditRenderer.ApplyVignette and adds a small dither.

sampler2D Input : register(s0);
sampler2D LutTexture : register(s1);

float Strength : register(c0);
float LutSize : register(c1);
float DitherAmp : register(c2);
float TexWidth : register(c3);
float TexHeight : register(c4);
float GridCols : register(c5);
float Vignette : register(c6);

// Texel origin of the tile that holds blue slice b: tile (b mod cols, b div cols). The 0.5 keeps
// the division clear of rounding at whole multiples.
float2 TileOf(float b)
{
    float ty = floor((b + 0.5) / GridCols);
    return float2(b - ty * GridCols, ty) * LutSize;
}

float3 Fetch(float2 tile, float r, float g)
{
    return tex2D(LutTexture, (tile + float2(r, g) + 0.5) / float2(TexWidth, TexHeight)).rgb;
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 src = tex2D(Input, uv);
    // WPF hands over premultiplied colour.
    float3 c = src.a > 0 ? saturate(src.rgb / src.a) : 0;

    float maxI = LutSize - 1;
    float3 p = c * maxI;
    // At input 1 the lower point is maxI - 1 with weight 0, so the index stays in the grid.
    float3 p0 = min(floor(p), maxI - 1);
    float3 f = p - p0;
    float3 p1 = p0 + 1;
    float2 tile0 = TileOf(p0.b);
    float2 tile1 = TileOf(p1.b);
    float3 lo = lerp(lerp(Fetch(tile0, p0.r, p0.g), Fetch(tile0, p1.r, p0.g), f.r),
                     lerp(Fetch(tile0, p0.r, p1.g), Fetch(tile0, p1.r, p1.g), f.r), f.g);
    float3 hi = lerp(lerp(Fetch(tile1, p0.r, p0.g), Fetch(tile1, p1.r, p0.g), f.r),
                     lerp(Fetch(tile1, p0.r, p1.g), Fetch(tile1, p1.r, p1.g), f.r), f.g);
    float3 outc = lerp(c, lerp(lo, hi, f.b), Strength);

    float slider = saturate(Vignette);
    float amount = min(slider / 0.5, 1);
    float inner = 0.4 * (1 - saturate((slider - 0.5) / 0.5));
    float radius = length(uv - 0.5) / sqrt(0.5);
    outc *= 1 - amount * smoothstep(inner, 1, radius);

    // Centred noise of up to half a level, so smooth gradients do not band.
    float noise = frac(sin(dot(uv, float2(12.9898, 78.233))) * 43758.5453) - 0.5;
    outc = saturate(outc + noise * DitherAmp / 255);
    return float4(outc * src.a, src.a);
}
