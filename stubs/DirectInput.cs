// Stand-in for SharpDX.DirectInput, which NuGet does not serve here: it finds no game
// controllers, so Input reads the keyboard and mouse from the window alone.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    public enum DeviceClass { GameControl = 4 }
    public enum DeviceEnumerationFlags { AttachedOnly = 1 }
    [Flags] public enum CooperativeLevel { NonExclusive = 2, Background = 8 }

    public class DeviceInstance
    {
        public Guid InstanceGuid;
    }

    public class DirectInput : IDisposable
    {
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags) { return new List<DeviceInstance>(); }
        public void Dispose() { }
    }

    public class Device : IDisposable
    {
        public void SetCooperativeLevel(IntPtr window, CooperativeLevel level) { }
        public void Acquire() { }
        public void Unacquire() { }
        public void Dispose() { }
    }

    public class JoystickState
    {
        public bool[] Buttons = new bool[128];
        public int[] PointOfViewControllers = new int[4];
        public int X, Y, Z, RotationX, RotationY;
    }

    public class Joystick : Device
    {
        public Joystick(DirectInput directInput, Guid instance) { }
        public JoystickState GetCurrentState() { return new JoystickState(); }
    }
}
