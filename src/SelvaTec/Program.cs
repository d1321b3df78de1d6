using System;
using System.IO;
using SelteTec;

namespace SelvaTec
{
    /// <summary>
    /// The program: SelvaTec script runs a script file.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SelvaTec script" + Compiler.EXT);
                return 2;
            }
            return runScript(args[0]);
        }

        /// <summary>
        /// Compiles the script and runs its main(); the exit code is sys.exit's, or 1 after an
        /// error.
        /// </summary>
        public static int runScript(string path)
        {
            Statement.init();
            try
            {
                Statement.start(Compiler.compileMain(path));
            }
            catch (CompileError e)
            {
                PDCon.Write(e + "\n");
                return 1;
            }
            catch (IOException e)
            {
                PDCon.Write(e.Message + "\n");
                return 1;
            }
            while (Statement.run(10000))
                Statement.runCallbacks();
            return Statement.exitCode;
        }
    }
}
