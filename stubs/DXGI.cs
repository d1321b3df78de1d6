// Stand-in for SharpDX.DXGI: the swap chain presents nothing; it hands back a back-buffer
// texture of the described size. It declares no MapFlags, so the Direct3D10 one stays unambiguous.
using System;
using SharpDX.Direct3D10;

namespace SharpDX.DXGI
{
    /// <summary>
    /// Present does nothing in this stub, whereas DXGI shows the back buffer in the window.
    /// </summary>
    public enum Format { Unknown = 0, R32G32_Float = 16, R8G8B8A8_UNorm = 28, D32_Float_S8X24_UInt = 20, R32_UInt = 42 }
    [Flags] public enum SwapChainFlags { None = 0 }
    [Flags] public enum PresentFlags { None = 0 }

    public struct SampleDescription
    {
        public int Count, Quality;
        public SampleDescription(int count, int quality) { Count = count; Quality = quality; }
    }

    public struct SwapChainDescription
    {
        public IntPtr OutputHandle;
        public int BufferCount, Width, Height;
        public Format Format;
        public bool IsWindowed;
    }

    public class Resource : DeviceChild { }

    public class SwapChain : DeviceChild
    {
        Device device;
        Texture2D backBuffer;

        public SwapChain(Device dev, SwapChainDescription desc)
        {
            device = dev;
            ResizeBuffers(desc.BufferCount, desc.Width, desc.Height, desc.Format, SwapChainFlags.None);
        }
        public T GetBackBuffer<T>(int index) where T : class { return backBuffer as T; }
        public void ResizeBuffers(int count, int width, int height, Format format, SwapChainFlags flags)
        {
            backBuffer = new Texture2D(device, new Texture2DDescription { Width = width, Height = height, Format = format, MipLevels = 1, ArraySize = 1 });
        }
        public void Present(int syncInterval, PresentFlags flags) { }
    }
}
