/*
 * Runs a script in a Windows Forms window, or with -c only compiles it to a file. runScript loads
 * the config, sets up the virtual machine and the GUI, input, sound and DOM runtimes on one form,
 * and starts main() from a compiled or a compiled-now script. It then feeds the form's key, mouse,
 * resize and close events into Input and GUI state and drives everything from a 15 ms timer. Each
 * tick runs a bounded slice of the script before callbacks, input, sound and drawing, and the
 * window closes once the machine stops running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LanreLio;
using SelteTec;

namespace SelvaTec
{
    /// <summary>
    /// The program: SelvaTec runs a script file in a window. The script's main() runs in
    /// slices on the window's timer, between which the runtime's input, sound and drawing run.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Caps the Statement.run(1) calls in one tick, so a script that never draws still hands
        /// control back to the message loop.
        /// </summary>
        const int STEPS_PER_TICK = 50000;
        static Form form;
        static Timer timer;
        /// <summary>
        /// Keeps the exception handlers from being added again when runScript is called more than
        /// once, as the tests do.
        /// </summary>
        static bool crashHandlers = false;

        [STAThread]
        public static int Main(string[] args)
        {
            // Exactly three arguments starting with -c only compile; any other count than one
            // prints the usage and returns 2.
            if (args.Length == 3 && args[0] == "-c")
                return compile(args[1], args[2]);
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SelvaTec script" + Compiler.EXT + " | SelvaTec compiled | SelvaTec -c script" + Compiler.EXT + " compiled");
                return 2;
            }
            return runScript(args[0]);
        }

        /// <summary>
        /// Writes the compiled script to a file that runScript runs.
        /// </summary>
        public static int compile(string path, string compiledPath)
        {
            Statement.init();
            try
            {
                // Statement.save turns the main function id from compileMain into text; on a
                // compile or I/O error the message is printed and 1 is returned.
                File.WriteAllText(compiledPath, Statement.save(Compiler.compileMain(path)));
                return 0;
            }
            catch (CompileError e)
            {
                PDCon.Write(e + "\n");
            }
            catch (IOException e)
            {
                PDCon.Write(e.Message + "\n");
            }
            return 1;
        }

        static int compileOrLoad(string path)
        {
            string text = File.ReadAllText(path, BiFunc.codePage437);
            int main = text.TrimStart().StartsWith("{") ? Statement.load(text) : Compiler.compileMain(path);
            if (main < 0)
                throw new CompileError(Compiler.ERR_BADSTATEMENT, path, 1);
            return main;
        }

        static void crash(Exception e)
        {
            // Closing the form ends Application.Run, so runScript returns the exit code of 1 set
            // here.
            File.WriteAllText(Config.crashDumpPath, e.ToString());
            PDCon.Write(e.Message + "\n");
            Statement.running = false;
            Statement.exitCode = 1;
            if (form != null)
                form.Close();
        }

        /// <summary>
        /// Opens the window, compiles the script, or reads a compiled one, and runs its main()
        /// until it returns, calls sys.exit or the window closes. The exit code is sys.exit's, or
        /// 1 after an error.
        /// </summary>
        public static int runScript(string path)
        {
            if (!crashHandlers)
            {
                crashHandlers = true;
                Application.ThreadException += (s, e) => crash(e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => crash((Exception)e.ExceptionObject);
            }
            Config.loadINI();
            Config.ensureAllDefaults();
            Statement.init();
            form = new Form
            {
                Text = Path.GetFileName(path),
                StartPosition = FormStartPosition.Manual,
                Location = new Point(Config.getIntVal("WINDOW_X"), Config.getIntVal("WINDOW_Y")),
                Size = new Size(Config.getIntVal("WINDOW_WIDTH"), Config.getIntVal("WINDOW_HEIGHT")),
                KeyPreview = true
            };
            // Any nonzero FULLSCREEN value gives a borderless, maximised window.
            if (Config.getIntVal("FULLSCREEN") != 0)
            {
                form.FormBorderStyle = FormBorderStyle.None;
                form.WindowState = FormWindowState.Maximized;
                GUI.isFullScreen = true;
            }
            GUI.initGUIFuncs(form);
            Input.initInputFuncs(form);
            Play.initPlayFuncs(form);
            DOMRes.initDOMResFuncs();
            DOMRes.addFormRef(form);
            try
            {
                Statement.start(compileOrLoad(path));
                // the script's size globals and Disp's centre get the window's size at start
                GUI.resizeResources();
            }
            catch (Exception e) when (e is CompileError || e is IOException)
            {
                // Compile errors are printed in full, I/O errors by message only; this return
                // comes before any form event or the timer is attached.
                PDCon.Write((e is CompileError ? e.ToString() : e.Message) + "\n");
                Play.shutDown();
                form.Dispose();
                return 1;
            }
            // The key value is masked to 0–255, and the lock key states are read at the moment of
            // the press.
            form.KeyDown += (s, e) => Input.eventKeyDown(e.KeyValue & 0xFF, Control.IsKeyLocked(Keys.CapsLock), Control.IsKeyLocked(Keys.NumLock), Control.IsKeyLocked(Keys.Scroll));
            form.KeyUp += (s, e) => Input.eventKeyUp(e.KeyValue & 0xFF);
            // Key-ups are not seen while another window has focus, so held keys are cancelled on
            // deactivation.
            form.Deactivate += (s, e) => Input.cancelEventKeyDowns();
            form.MouseMove += (s, e) =>
            {
                Input.mouseX = e.X;
                Input.mouseY = e.Y;
                Input.recvMMove = true;
            };
            form.MouseDown += (s, e) =>
            {
                // The pressed button is ORed in, so it counts even if Control.MouseButtons does
                // not show it yet.
                recordButtonsHeld(e.Button | Control.MouseButtons);
                Input.recvMDown = true;
            };
            form.MouseUp += (s, e) =>
            {
                recordButtonsHeld(Control.MouseButtons);
                Input.recvMUp = true;
            };
            form.MouseWheel += (s, e) =>
            {
                // Wheel deltas add up until Input reads them.
                Input.mWheel += e.Delta;
                Input.recvMWheel = true;
            };
            // The event only records the new client size and sets resizeRequired; nothing is
            // rebuilt here.
            form.ClientSizeChanged += (s, e) =>
            {
                GUI.resizedWidth = form.ClientSize.Width;
                GUI.resizedHeight = form.ClientSize.Height;
                GUI.resizeRequired = true;
            };
            form.FormClosing += (s, e) => closing();
            timer = new Timer { Interval = 15 };
            timer.Tick += (s, e) =>
            {
                try
                {
                    tick();
                }
                catch (Exception x)
                {
                    // An exception in a tick goes to crash, which stops the machine and closes the
                    // window.
                    crash(x);
                }
            };
            timer.Start();
            Application.Run(form);
            return Statement.exitCode;
        }

        static readonly MouseButtons[] buttons = { MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle, MouseButtons.XButton1, MouseButtons.XButton2 };

        /// <summary>
        /// Records the buttons held. Under Mono a mouse event's Button holds every button held
        /// then, and on a release Control.MouseButtons holds those still held.
        /// </summary>
        static void recordButtonsHeld(MouseButtons b)
        {
            // Index i follows the buttons array: for Left|Middle, mDownStatus becomes 1, 0, 1, 0,
            // 0.
            for (int i = 0; i < buttons.Length; i++)
                Input.mDownStatus[i] = (b & buttons[i]) != 0 ? 1 : 0;
        }

        /// <summary>
        /// A slice of the script, which ends early once it has queued a frame, then the queued
        /// callbacks, input, sound and drawing.
        /// </summary>
        static void tick()
        {
            // The slice ends after STEPS_PER_TICK steps, when the machine stops, or as soon as
            // GUI.drawingRequired is set; the rest of the tick runs in every case.
            for (int i = 0; i < STEPS_PER_TICK && Statement.running && !GUI.drawingRequired; i++)
                Statement.run(1);
            Statement.runCallbacks();
            Input.feedRepeat(Environment.TickCount);
            Input.pollDevices();
            Play.processSound();
            GUI.processDrawing();
            // Closing here raises FormClosing, and so closing.
            if (!Statement.running)
                form.Close();
        }

        static void closing()
        {
            // The timer stops first so that no tick runs during shutdown; the geometry is saved
            // only for a normal window, so a maximised or minimised size is never stored.
            timer.Stop();
            Statement.running = false;
            if (form.WindowState == FormWindowState.Normal)
            {
                Config.setVal("WINDOW_X", form.Location.X);
                Config.setVal("WINDOW_Y", form.Location.Y);
                Config.setVal("WINDOW_WIDTH", form.Size.Width);
                Config.setVal("WINDOW_HEIGHT", form.Size.Height);
            }
            Config.saveINI();
            GUI.shutDown();
            Input.shutDown();
            Play.shutDown();
        }
    }
}
