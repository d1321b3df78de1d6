/*
 * Calls the GUI built-ins as a script would, with arguments on Statement.stack. It then reads
 * pixels back from the primitive texture to check each processed frame: a plain one, a replayed
 * draw list, a kept camera and integer sprite settings.
 */
using System.Windows.Forms;
using LanreLio;
using SelteTec;
using Xunit;

public class GUITests
{
    /// <summary>
    /// Slots 101 up lie just above sp 100, where handlers read their arguments.
    /// </summary>
    static void call(string module, string name, params object[] args)
    {
        Statement.sp = 100;
        for (int i = 0; i < args.Length; i++)
            Statement.stack[101 + i].setAny(args[i]);
        Assert.True(Statement.callBIHandler(module, name));
    }

    public static unsafe uint pixel(int x, int y)
    {
        var dr = GUI.pPrimitiveBuffer.Map(0, SharpDX.Direct3D10.MapMode.WriteDiscard, SharpDX.Direct3D10.MapFlags.None);
        // Pitch counts bytes, so y * Pitch / 4 is row y in 32-bit pixels; for a Pitch of 1280,
        // pixel (12, 22) is element 22 * 320 + 12 = 7052.
        uint p = ((uint*)dr.DataPointer.ToPointer())[((y * dr.Pitch) >> 2) + x];
        GUI.pPrimitiveBuffer.Unmap(0);
        return p;
    }

    [Fact]
    public void QueuedFrameDrawsIntoThePrimitiveLayer()
    {
        using (Form form = new Form { ClientSize = new System.Drawing.Size(320, 240) })
        {
            Assert.True(GUI.initGUIFuncs(form));
            call("GUI", "startDrawing", (object)null);
            call("GUI", "drawClear", 0);
            call("GUI", "drawFillRect", 10, 20, 5, 4, 0xFF0000);
            call("GUI", "drawLine", 50, 60, 70, 60, 0x00FF00);
            call("GUI", "endDrawing", 1);
            GUI.processDrawing();
            Assert.Equal(0xFF0000FFu, pixel(12, 22)); // red in ABGR
            // The rectangle starts at x 10 with width 5, so x 15 lies just past it.
            Assert.Equal(0u, pixel(15, 22));
            Assert.Equal(0xFF00FF00u, pixel(60, 60));
            // a draw list that endDrawing(0) handed back is replayed, and a sprite transform reaches the sprite view
            call("GUI", "startDrawing", (object)null);
            call("GUI", "clearPrimitivePlaceholder");
            call("GUI", "drawFillRect", 0, 0, 4, 4, 0xFF0000);
            call("GUI", "endDrawing", 0);
            call("GUI", "startDrawing", Statement.rValue.o);
            call("GUI", "drawLine", 0, 10, 5, 10, 0xFFFFFF);
            PDList row = new PDList();
            for (int i = 0; i < 4; i++)
                row.append(2.0);
            PDList m = new PDList();
            for (int i = 0; i < 4; i++)
                m.append(row);
            call("GUI", "setSprite3DTransform", m);
            call("GUI", "endDrawing", 1);
            GUI.processDrawing();
            Assert.Equal(0xFF0000FFu, pixel(1, 1));
            // The rectangle at (12, 22) from the first frame is gone, while the replayed 4-by-4
            // rectangle and the line added after replay are drawn.
            Assert.Equal(0u, pixel(12, 22));
            Assert.Equal(0xFFFFFFFFu, pixel(2, 10));
            // Every entry of the matrix given is 2.0, so M43 reads 2.
            Assert.Equal(2.0f, GUI.spViewMatrix.M43);
            // a kept list that holds a camera gives the same view on every replay
            call("GUI", "startDrawing", (object)null);
            call("GUI", "setCamera", 0, 0, -5, 0.5, 0, 0);
            call("GUI", "endDrawing", 0);
            object kept = Statement.rValue.o;
            var views = new SharpDX.Matrix[2];
            for (int i = 0; i < 2; i++)
            {
                call("GUI", "startDrawing", kept);
                call("GUI", "endDrawing", 1);
                GUI.processDrawing();
                views[i] = GUI.viewMatrix;
            }
            Assert.Equal(views[0], views[1]);
            // M11 is cos(pi/2 - 0.5), from the 0.5 that setCamera was given.
            Assert.Equal((float)System.Math.Cos(System.Math.PI / 2 - 0.5), views[0].M11, 5);
            // a sprite depth and scale given as ints
            call("GUI", "startDrawing", (object)null);
            call("GUI", "setSpriteZ", 1);
            call("GUI", "setSpriteScale", 2, 3);
            Assert.Equal(1.0, GUI.depth2DZ);
            GUI.shutDown();
        }
    }
}
