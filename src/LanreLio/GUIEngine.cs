using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D10;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D10.Device;

namespace LanreLio
{
    public partial class GUI
    {
        // Vertices are three float2 values, (x, y), (z, 1) and (u, v): 24 bytes. The view matrix
        // sits in vertex constant slot 0 and the palette tint in pixel constant slot 1.
        const string shaderSource = @"
cbuffer View : register(b0) { float4x4 worldProj; };
cbuffer Pal : register(b1) { float4 tint; };
Texture2D tex : register(t0);
SamplerState smp : register(s0);
struct VSIn { float2 xy : POSITION; float2 z1 : DEPTH; float2 uv : TEXCOORD0; };
struct PSIn { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };
PSIn VS(VSIn i) { PSIn o; o.pos = mul(float4(i.xy, i.z1), worldProj); o.uv = i.uv; return o; }
float4 PS(PSIn i) : SV_Target { return tex.Sample(smp, i.uv) * tint; }";

        /// <summary>
        /// Compiles the shaders, then has regenerateResources create the device and swap chain on
        /// the form, its views and buffers, and the shaders, layout, constant buffers, samplers,
        /// states and sprite object that processDrawing uses. False when the device could not be
        /// made.
        /// </summary>
        public static bool initGraphicsEngine(Form canvasForm)
        {
            spriteInsts = new List<SpriteInstance>();
            srvInsts = new List<ShaderResourceView>();
            if (canvasForm.ClientSize.Width > 2 * 8 && canvasForm.ClientSize.Height > 2 * 8)
            {
                resizedWidth = SURFW = canvasForm.ClientSize.Width;
                resizedHeight = SURFH = canvasForm.ClientSize.Height;
            }
            d3dSCD = new SwapChainDescription
            {
                OutputHandle = canvasForm.Handle,
                BufferCount = 1,
                Width = SURFW,
                Height = SURFH,
                Format = Format.R8G8B8A8_UNorm,
                IsWindowed = true
            };
            rtvSeq = new RenderTargetView[1];
            rvp = new Viewport(0, 0, SURFW, SURFH);
            viewMatrix = Matrix.LookAtLH(eye, viewTarget, upDir);
            perspectiveMatrix = Matrix.PerspectiveFovLH(((float)Math.PI) * 0.25f, (float)SURFW / (float)SURFH, 0.1f, 100.0f);
            // Sprites sit in [-0.5, 0.5] on both axes, seen from far behind.
            spViewMatrix = Matrix.LookAtLH(spEye, Vector3.Zero, upDir);
            spPerspectiveMatrix = Matrix.OrthoLH(1.0f, 1.0f, 1.0f, -spEye.Z * 2.0f);
            vsBytes = ShaderBytecode.Compile(shaderSource, "VS", "vs_4_0");
            psBytes = ShaderBytecode.Compile(shaderSource, "PS", "ps_4_0");
            vsSig = ShaderSignature.GetInputSignature(vsBytes);
            psSig = ShaderSignature.GetInputSignature(psBytes);
            return regenerateResources();
        }

        /// <summary>
        /// Makes the shaders, layout, constant buffers, samplers, states and sprite object on the
        /// device that regenerateResources has just created.
        /// </summary>
        static void createStageObjects()
        {
            vs = new VertexShader(d3dDevice, vsBytes);
            ps = new PixelShader(d3dDevice, psBytes);
            il = new InputLayout(d3dDevice, vsSig, new[] {
                new InputElement("POSITION", 0, Format.R32G32_Float, 0, 0),
                new InputElement("DEPTH", 0, Format.R32G32_Float, 8, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 16, 0) });
            cBufferView = new SharpDX.Direct3D10.Buffer(d3dDevice, Utilities.SizeOf<Matrix>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None);
            cBufferPal = new SharpDX.Direct3D10.Buffer(d3dDevice, Utilities.SizeOf<Vector4>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None);
            ssNorm = new SamplerState(d3dDevice, Filter.MinMagMipPoint);
            ssLinear = new SamplerState(d3dDevice, Filter.MinMagMipLinear);
            bsRef = new BlendState(d3dDevice, true);
            rsRef = new RasterizerState(d3dDevice);
            spriteInterface = new Sprite(d3dDevice, 4096);
        }
    }
}
