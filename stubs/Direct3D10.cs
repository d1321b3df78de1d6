// Stand-in for SharpDX.Direct3D10, which NuGet does not serve here and which needs native
// Direct3D 10. It draws nothing: textures hold real CPU memory, and everything else only exists
// so that LanreLio's renderer runs.
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D10
{
    [Flags] public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ConstantBuffer = 4, ShaderResource = 8, DepthStencil = 64 }
    [Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
    public enum ResourceUsage { Default, Dynamic, Staging }
    [Flags] public enum ResourceOptionFlags { None = 0 }
    public enum MapMode { Read = 1, WriteDiscard = 4 }
    [Flags] public enum MapFlags { None = 0 }
    [Flags] public enum DeviceCreationFlags { SingleThreaded = 1, BgraSupport = 32 }
    public enum DriverType { Hardware }
    [Flags] public enum DepthStencilClearFlags { Depth = 1 }
    [Flags] public enum SpriteFlags { None = 0, SaveState = 1, SortDepthBackToFront = 4 }
    public enum Filter { MinMagMipPoint, MinMagMipLinear }

    public class DeviceChild : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class Device : DeviceChild
    {
        public InputAssemblerStage InputAssembler = new InputAssemblerStage();
        public OutputMergerStage OutputMerger = new OutputMergerStage();
        public RasterizerStage Rasterizer = new RasterizerStage();
        public ShaderStage<VertexShader> VertexShader = new ShaderStage<VertexShader>();
        public ShaderStage<PixelShader> PixelShader = new ShaderStage<PixelShader>();

        public static void CreateWithSwapChain(DriverType driverType, DeviceCreationFlags flags, SwapChainDescription desc, out Device device, out SwapChain swapChain)
        {
            device = new Device();
            swapChain = new SwapChain(device, desc);
        }
        public void ClearState() { }
        /// <summary>
        /// Neither clear writes any memory in this stub, whereas Direct3D 10 fills the view with
        /// the given depth or color.
        /// </summary>
        public void ClearDepthStencilView(DepthStencilView view, DepthStencilClearFlags flags, float depth, byte stencil) { }
        public void ClearRenderTargetView(RenderTargetView view, RawColor4 color) { }
        /// <summary>
        /// The data is ignored here, whereas Direct3D 10 copies it into the buffer.
        /// </summary>
        public void UpdateSubresource<T>(ref T data, Buffer resource, int subresource, int rowPitch, int depthPitch) where T : struct { }
        /// <summary>
        /// Draws nothing in this stub, unlike Direct3D 10, which renders the indexed primitives
        /// into the bound targets.
        /// </summary>
        public void DrawIndexed(int indexCount, int startIndex, int baseVertex) { }
        public void CopyResource(Texture2D source, Texture2D destination) { source.copyTo(destination); }
    }

    public class InputAssemblerStage
    {
        public InputLayout InputLayout;
        public PrimitiveTopology PrimitiveTopology;
        public void SetVertexBuffers(int slot, VertexBufferBinding binding) { }
        public void SetIndexBuffer(Buffer buffer, Format format, int offset) { }
    }

    public class OutputMergerStage
    {
        public void SetRenderTargets(int count, RenderTargetView[] views, DepthStencilView depthView) { }
        public void SetBlendState(BlendState state, RawColor4 factor, int mask) { }
    }

    public class RasterizerStage
    {
        public RasterizerState State;
        public void SetViewports(Viewport viewport) { }
    }

    public class ShaderStage<T>
    {
        public void Set(T shader) { }
        public void SetConstantBuffer(int slot, Buffer buffer) { }
        public void SetSampler(int slot, SamplerState state) { }
        public void SetShaderResource(int slot, ShaderResourceView view) { }
    }

    public struct Texture2DDescription
    {
        public int Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    /// <summary>
    /// Four bytes a pixel in unmanaged memory that keeps its contents from one Map to the next.
    /// </summary>
    public class Texture2D : DeviceChild
    {
        public Texture2DDescription Description;
        IntPtr pixels;

        public Texture2D(Device device, Texture2DDescription description)
        {
            Description = description;
            // Four bytes a pixel whatever the Format, MipLevels or ArraySize, whereas Direct3D 10
            // sizes a texture by all three.
            int size = Math.Max(1, description.Width * description.Height * 4);
            pixels = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
                Marshal.WriteByte(pixels, i, 0);
        }
        /// <summary>
        /// Subresource, mode and flags are ignored, and the row pitch is exactly Width times four,
        /// where Direct3D 10 may pad rows.
        /// </summary>
        public DataRectangle Map(int subresource, MapMode mode, MapFlags flags)
        {
            return new DataRectangle(pixels, Description.Width * 4);
        }
        public void Unmap(int subresource) { }
        internal void copyTo(Texture2D destination)
        {
            byte[] bytes = new byte[Description.Width * Description.Height * 4];
            Marshal.Copy(pixels, bytes, 0, bytes.Length);
            Marshal.Copy(bytes, 0, destination.pixels, bytes.Length);
        }
        public override void Dispose()
        {
            if (pixels != IntPtr.Zero)
                Marshal.FreeHGlobal(pixels);
            pixels = IntPtr.Zero;
            base.Dispose();
        }
    }

    public class Buffer : DeviceChild
    {
        public Buffer(Device device, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags cpuFlags, ResourceOptionFlags optionFlags) { }
        public static Buffer Create<T>(Device device, BindFlags bindFlags, T[] data, int sizeInBytes, ResourceUsage usage, CpuAccessFlags cpuFlags, ResourceOptionFlags optionFlags, int structureStride) where T : struct
        {
            // The contents of data are not kept here, whereas Direct3D 10 fills the new buffer
            // with them.
            return new Buffer(device, data.Length * Utilities.SizeOf<T>(), usage, bindFlags, cpuFlags, optionFlags);
        }
    }

    public struct VertexBufferBinding
    {
        public VertexBufferBinding(Buffer buffer, int stride, int offset) { }
    }

    public class RenderTargetView : DeviceChild
    {
        public RenderTargetView(Device device, Texture2D resource) { }
    }

    public class DepthStencilView : DeviceChild
    {
        public DepthStencilView(Device device, Texture2D resource) { }
    }

    public class ShaderResourceView : DeviceChild
    {
        public ShaderResourceView(Device device, Texture2D resource) { }
    }

    public class VertexShader : DeviceChild
    {
        public VertexShader(Device device, D3DCompiler.ShaderBytecode bytecode) { }
    }

    public class PixelShader : DeviceChild
    {
        public PixelShader(Device device, D3DCompiler.ShaderBytecode bytecode) { }
    }

    public struct InputElement
    {
        public InputElement(string name, int index, Format format, int offset, int slot) { }
    }

    public class InputLayout : DeviceChild
    {
        public InputLayout(Device device, D3DCompiler.ShaderSignature signature, InputElement[] elements) { }
    }

    public class SamplerState : DeviceChild
    {
        public SamplerState(Device device, Filter filter) { }
    }

    public class BlendState : DeviceChild
    {
        public BlendState(Device device, bool blendEnabled) { }
    }

    public class RasterizerState : DeviceChild
    {
        public RasterizerState(Device device) { }
    }

    public struct SpriteInstance
    {
        public RawColor4 Color;
        public ShaderResourceView Texture;
        public int TextureIndex;
        public RawVector2 TextureCoordinates, TextureDimensions;
        public RawMatrix Transform;
    }

    public class Sprite : DeviceChild
    {
        public RawMatrix ViewTransform, ProjectionTransform;
        public Sprite(Device device, int bufferSize) { }
        public void Begin(SpriteFlags flags) { }
        /// <summary>
        /// Draws nothing in this stub, whereas Direct3D 10 renders the sprites.
        /// </summary>
        public void DrawSpritesBuffered(SpriteInstance[] instances) { }
        public void Flush() { }
        public void End() { }
    }
}
