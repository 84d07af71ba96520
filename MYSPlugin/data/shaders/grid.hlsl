// Grid overlay for MYSPlugin.GridDraw: draws the grid texture over the field and tints the spot
// under the mouse. GridDraw sets xViewProjection (projection * view * world) and xMousePos (the
// grid point under the mouse, in the grid's space).
float4x4 xViewProjection;
float3 xMousePos;
sampler2D gridTexture : register(s0);

struct VertexOutput
{
    float4 position : POSITION;
    float2 texCoord : TEXCOORD0;
    float3 gridPos : TEXCOORD1;
};

VertexOutput vertexMain(float4 position : POSITION, float2 texCoord : TEXCOORD0)
{
    VertexOutput output;
    output.position = mul(position, xViewProjection);
    output.texCoord = texCoord;
    output.gridPos = position.xyz;
    return output;
}

float4 pixelMain(VertexOutput input) : COLOR0
{
    float4 color = tex2D(gridTexture, input.texCoord);
    // Points within one unit of the mouse point on X and Z are tinted.
    if (abs(input.gridPos.x - xMousePos.x) < 1.0 && abs(input.gridPos.z - xMousePos.z) < 1.0)
        color.rgb = lerp(color.rgb, float3(1.0, 0.8, 0.2), 0.6);
    return color;
}
