// Stand-in for SharpDX.DirectSound, which NuGet does not serve here: the secondary buffer keeps
// what is written to it, and while it plays its play cursor moves at the rate of its format,
// but no sound reaches a device.
using System;
using System.Diagnostics;
using SharpDX.Multimedia;

namespace SharpDX.DirectSound
{
    public enum CooperativeLevel { Normal = 1 }
    [Flags] public enum BufferFlags { LocateInSoftware = 8, GlobalFocus = 0x8000 }
    [Flags] public enum LockFlags { None = 0 }
    [Flags] public enum PlayFlags { None = 0, Looping = 1 }

    public class DirectSound : IDisposable
    {
        public void SetCooperativeLevel(IntPtr window, CooperativeLevel level) { }
        public void Dispose() { }
    }

    public class SoundBufferDescription
    {
        public WaveFormat Format;
        public int BufferBytes;
        public BufferFlags Flags;
    }

    public class SecondarySoundBuffer : IDisposable
    {
        public byte[] Contents;
        WaveFormat format;
        int startPosition;
        Stopwatch clock = new Stopwatch();

        public SecondarySoundBuffer(DirectSound device, SoundBufferDescription desc)
        {
            Contents = new byte[desc.BufferBytes];
            format = desc.Format;
        }

        int playPosition()
        {
            long frames = clock.ElapsedTicks * format.SampleRate / Stopwatch.Frequency;
            return (int)((startPosition + frames * format.BlockAlign) % Contents.Length);
        }

        public void GetCurrentPosition(out int play, out int write)
        {
            play = playPosition();
            write = (play + format.AverageBytesPerSecond / 100) % Contents.Length; // 10 ms ahead
        }

        public int CurrentPosition
        {
            set { startPosition = value % Contents.Length; if (clock.IsRunning) clock.Restart(); }
        }

        public void Write<T>(T[] data, int startIndex, int count, int bufferOffset, LockFlags flags) where T : struct
        {
            int size = Utilities.SizeOf<T>();
            byte[] bytes = new byte[count * size];
            System.Buffer.BlockCopy(data, startIndex * size, bytes, 0, bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
                Contents[(bufferOffset + i) % Contents.Length] = bytes[i];
        }

        /// <summary>
        /// Flags are ignored, so the play cursor wraps forever here, whereas DirectSound stops a
        /// buffer at its end unless Looping is given.
        /// </summary>
        public void Play(int priority, PlayFlags flags) { clock.Start(); }

        public void Stop()
        {
            startPosition = playPosition();
            clock.Reset();
        }

        public void Dispose() { }
    }
}
