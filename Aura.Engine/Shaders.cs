/*
 * HLSL sources kept as string constants, each with a VS and a PS entry point. Every shader builds
 * a quad from six hard-coded corners picked by SV_VertexID, so a draw needs six vertices and no
 * vertex buffer. The particle shader draws one quad per instance. Particles and Card declare the
 * same b0 constant buffer, so the order and packing of its fields must match the data uploaded
 * there. Blit has its own one-value buffer.
 */
namespace Aura.Engine;

internal static class Shaders
{
    /// <summary>
    /// Instance iid reads parts[iid]. Field a is a nebula position rotated about Y at 0.03 +
    /// 0.12/(0.6 + r) radians per time unit, so r = 0 gives 0.23 and r = 1.4 gives 0.09. Field b is
    /// a shape position spun at 0.22 and scaled by the bass pulse. smoothstep of T.y blends
    /// position, size, colour and alpha between the two. The palette index floor(r0 * 3.999) is 0
    /// to 3 for r0 in [0, 1). The pixel shader cuts the quad to a disc and returns premultiplied
    /// colour, with alpha falling as exp(-4d), about 0.018 at the rim.
    /// </summary>
    public const string Particles = @"
struct P { float3 a; float r0; float3 b; float r1; };
StructuredBuffer<P> parts : register(t0);
cbuffer C : register(b0) { row_major float4x4 VP; float4 T; float4 CamR; float4 CamU; float4 Pal[5]; float4 Neb[3]; float4 Bands; row_major float4x4 Card; float4 Light; };
struct O { float4 pos : SV_Position; float2 uv : TEXCOORD0; float4 col : COLOR0; };
O VS(uint vid : SV_VertexID, uint iid : SV_InstanceID)
{
    P p = parts[iid];
    float2 cs[6] = { float2(-1,-1), float2(-1,1), float2(1,1), float2(-1,-1), float2(1,1), float2(1,-1) };
    float2 c = cs[vid];
    float t = T.x, morph = smoothstep(0, 1, T.y), aud = T.z, bass = Bands.x;
    float3 n = p.a; float rr = length(n.xz); float ang = t * (0.03 + 0.12 / (0.6 + rr));
    float s = sin(ang), co = cos(ang);
    n.xz = float2(n.x * co - n.z * s, n.x * s + n.z * co);
    n.y += 0.06 * sin(t * 0.25 + p.r0 * 6.283);
    float3 b = p.b; float pulse = 1 + bass * 0.45 * (0.4 + p.r1) + 0.03 * sin(t * 2.0 + p.r0 * 20);
    float sa = t * 0.22; float ss = sin(sa), sc = cos(sa);
    b.xz = float2(b.x * sc - b.z * ss, b.x * ss + b.z * sc); b *= pulse;
    b.y += 0.08 * sin(t * 1.3 + p.r1 * 12) * (0.3 + aud);
    float3 w = lerp(n, b, morph);
    float size = lerp(0.07 + 0.25 * p.r1 * p.r1, 0.012 + 0.03 * p.r1 + aud * 0.025, morph);
    float3 wp = w + (CamR.xyz * c.x + CamU.xyz * c.y) * size;
    O o; o.pos = mul(float4(wp, 1), VP); o.uv = c;
    uint ci = (uint)(p.r0 * 3.999);
    float3 nc = lerp(Neb[0].rgb, Neb[1].rgb, frac(p.r0 * 3.7)); nc = lerp(nc, Neb[2].rgb, saturate(p.r1 * p.r1 * 1.4));
    float3 sc3 = Pal[ci].rgb * (0.8 + aud * 0.9 + p.r1 * 0.3);
    float twinkle = 0.75 + 0.25 * sin(t * 3 + p.r0 * 40);
    o.col = float4(lerp(nc, sc3, morph), lerp(0.035 + 0.05 * p.r1, 0.5 * twinkle, morph));
    return o;
}
float4 PS(O i) : SV_Target
{
    float d = dot(i.uv, i.uv); if (d > 1) discard;
    float a = exp(-d * 4.0) * i.col.a;
    return float4(i.col.rgb * a, a);
}";

    /// <summary>
    /// The Card matrix maps the unit quad into world space, and the UVs flip y so texture row 0 is
    /// at the top. Lighting assumes a viewer fixed at (0, 0, -5) and turns the normal to face it.
    /// Diffuse runs from 0.35 to 1.1. A rim glow covers the outer 3% of each side, where max(|uv -
    /// 0.5| * 2) exceeds 0.94. T.w scales the texture colour and sets the alpha.
    /// </summary>
    public const string Card = @"
cbuffer C : register(b0) { row_major float4x4 VP; float4 T; float4 CamR; float4 CamU; float4 Pal[5]; float4 Neb[3]; float4 Bands; row_major float4x4 Card; float4 Light; };
Texture2D art : register(t1); SamplerState smp : register(s0);
struct O { float4 pos : SV_Position; float2 uv : TEXCOORD0; float3 n : NORMAL; float3 wp : TEXCOORD1; };
O VS(uint vid : SV_VertexID)
{
    float2 cs[6] = { float2(-1,-1), float2(-1,1), float2(1,1), float2(-1,-1), float2(1,1), float2(1,-1) };
    float2 c = cs[vid];
    float4 w = mul(float4(c.x, c.y, 0, 1), Card);
    O o; o.pos = mul(w, VP); o.uv = float2(c.x * 0.5 + 0.5, 0.5 - c.y * 0.5);
    o.n = normalize(mul(float4(0, 0, -1, 0), Card).xyz); o.wp = w.xyz; return o;
}
float4 PS(O i) : SV_Target
{
    float3 col = art.Sample(smp, i.uv).rgb;
    float3 L = normalize(Light.xyz - i.wp); float3 V = normalize(float3(0, 0, -5) - i.wp);
    float3 N = normalize(i.n); if (dot(N, V) < 0) N = -N;
    float diff = saturate(dot(N, L)) * 0.75 + 0.35;
    float spec = pow(saturate(dot(N, normalize(L + V))), 40) * 0.6;
    float2 e = abs(i.uv - 0.5) * 2; float edge = smoothstep(0.94, 1.0, max(e.x, e.y));
    float3 rim = Pal[2].rgb * edge * (0.8 + Bands.x);
    return float4(col * diff * T.w + spec * Pal[3].rgb + rim, T.w);
}";

    /// <summary>
    /// Stretches a premultiplied BGRA image over the whole viewport; Tint.x is its opacity. The 2D
    /// styles and the song panel are drawn with it.
    /// </summary>
    public const string Blit = @"
cbuffer B : register(b0) { float4 Tint; };
Texture2D img : register(t0); SamplerState smp : register(s0);
struct O { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
O VS(uint vid : SV_VertexID)
{
    float2 cs[6] = { float2(-1,-1), float2(-1,1), float2(1,1), float2(-1,-1), float2(1,1), float2(1,-1) };
    float2 c = cs[vid];
    O o; o.pos = float4(c, 0, 1); o.uv = float2(c.x * 0.5 + 0.5, 0.5 - c.y * 0.5); return o;
}
float4 PS(O i) : SV_Target { return img.Sample(smp, i.uv) * Tint.x; }";
}
