/*
 * Runs scripts in a real window and drives it from outside. WinForms timers act on the window's
 * thread while a script runs, and xdotool sends keys and mouse events to the window, found by its
 * title, which is the script file's name. header declares the globals the GUI module writes into,
 * such as the surface size and scale. The INI under XDG_CONFIG_HOME keeps the window's placement
 * between runs.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using LanreLio;
using Xunit;

public class WindowTests
{
    const string header = "import GUI\nimport Input\n\ndefaultZoom = 1.0\nminZoom = 0.5\nACTSURFW = 0\nACTSURFH = 0\nSX = 1.0\nSY = 1.0\n";

    /// <summary>
    /// Runs action on the window's thread once, after ms, while the script runs.
    /// </summary>
    static void after(int ms, System.Action action)
    {
        Timer t = new Timer { Interval = ms };
        // Stopping the timer first makes it fire only once.
        t.Tick += (s, e) => { t.Stop(); action(); };
        t.Start();
    }

    static void xdotool(string args)
    {
        // xdotool finds the window by its title, so each script is given a matching file name.
        Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
    }

    [Fact]
    public void FramesAreDrawnAndTheWindowKeepsItsPlacement()
    {
        // a new account's settings folder does not exist yet
        string fresh = Path.Combine(Script.dir, "fresh");
        if (Directory.Exists(fresh))
            Directory.Delete(fresh, true);
        // Pointing XDG_CONFIG_HOME at a missing folder checks that the folder and its INI get
        // created. The finally block restores the variable for the other runs.
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", fresh);
        try
        {
            Assert.Equal(0, Script.run("def main():\n    pass\n", out _));
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Script.dir);
        }
        Assert.True(File.Exists(Path.Combine(fresh, "SELVATEC.INI")));
        // The placement written here must be used for the run and written back unchanged.
        File.WriteAllText(Path.Combine(Script.dir, "SELVATEC.INI"), "WINDOW_X=10\r\nWINDOW_Y=20\r\nWINDOW_WIDTH=640\r\nWINDOW_HEIGHT=480\r\nFULLSCREEN=\r\n");
        uint seen = 0;
        Timer t = new Timer { Interval = 50 };
        // Reads one pixel inside the red rectangle once the drawing buffer exists.
        t.Tick += (s, e) => { if (seen == 0 && GUI.pPrimitiveBuffer != null) seen = GUITests.pixel(12, 12); };
        t.Start();
        string output;
        int code = Script.run(header + @"
def main():
    for frame in range(60):
        GUI.startDrawing()
        GUI.drawClear(0)
        GUI.drawFillRect(10, 10, 50, 50, 0xFF0000)
        GUI.drawLine(0, 100, 100, 100, 0x00FF00)
        GUI.drawEllipse(200, 200, 30, 20, 0x0000FF)
        GUI.drawPolyline([0, 50, 100], [300, 350, 300], 0xFFFFFF)
        GUI.drawPolygon([300, 350, 400], [300, 250, 300], 0xFFFF00)
        GUI.endDrawing(1)
    print(ACTSURFW, SX == ACTSURFW / 800.0, GUI.Disp.gHalfWidth * 2 - ACTSURFW)
", out output, "draw.pd");
        t.Stop();
        Assert.Equal(0, code);
        // SX is the surface width over 800, and gHalfWidth * 2 equals the width, so the last two
        // values print 1 and 0.
        Assert.Equal(GUI.SURFW + " 1 0\n", output);
        Assert.InRange(GUI.SURFW, 600, 640); // the client area of a 640 pixel wide window
        Assert.Equal(0xFF0000FFu, seen);
        string ini = File.ReadAllText(Path.Combine(Script.dir, "SELVATEC.INI"));
        Assert.Contains("WINDOW_WIDTH=640\r\n", ini);
        Assert.Contains("WINDOW_X=10\r\n", ini);
    }

    [Fact]
    public void KeysTypedIntoTheWindowReachTheScript()
    {
        // Once the window exists, types a and b, then holds c for 0.3 seconds. Slot 0 is bound to
        // the key the script labels "C key", so the hold counts as one tap.
        after(700, () => Process.Start("sh", "-c 'xdotool search --sync --name keys.pd windowfocus --sync type ab; xdotool keydown c sleep 0.3 keyup c'"));
        string output;
        Script.run(header + @"
def main():
    Input.setSlotProfile(0, [0, 0, 0, 67, 0, ""C key""])
    keys = """"
    taps = 0
    frame = 0
    while frame < 600 and (len(keys) < 3 or taps == 0):
        GUI.startDrawing()
        GUI.endDrawing(1)
        k = Input.readKeyBuffer()
        if k != None:
            keys += Input.keyCode2Char(k[0], k[1])
        taps = Input.readInputs(0)[0][1]
        frame += 1
    Input.writeInputs(0, [[1, 1, 0, 0]])
    print(keys, taps, Input.readInputs(0)[0][1])
", out output, "keys.pd");
        Assert.Equal("abc 1 2\n", output);
    }

    [Fact]
    public void MouseClickCallsTheScriptBack()
    {
        // Clicks at 30, 40, then holds left, adds right, releases right and then left. The
        // expected list shows the button state as 1 for left, 3 for both and 0 for none.
        after(700, () => xdotool("search --sync --name mouse.pd mousemove --window %1 30 40 click 1 sleep 0.3 mousedown 1 sleep 0.3 mousedown 3 sleep 0.3 mouseup 3 sleep 0.3 mouseup 1"));
        string output;
        Script.run(header + @"
clicked = 0

def onPress(ctrl, value):
    global clicked
    if clicked:
        return
    clicked = 1
    m = Input.readMouseInfo()
    print(""pressed"", ctrl, value, m[0], m[1])

def main():
    Input.setMousePressedCallback(onPress)
    frame = 0
    buttons = [0]
    while frame < 600 and not (3 in buttons and buttons[-1] == 0):
        GUI.startDrawing()
        GUI.endDrawing(1)
        b = Input.readMouseInfo()[2]
        if clicked and b != buttons[-1]:
            buttons.append(b)
        frame += 1
    print(buttons[-4:])
", out output, "mouse.pd");
        // The callback prints only on its first call, with no control and value 0. The list keeps
        // the last four button states seen after that click.
        Assert.Equal("pressed None 0 30 40\n[ 1,3,1,0]\n", output);
    }
}
