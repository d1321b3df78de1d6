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

        /// <summary>
        /// Compiles the script, or reads a compiled one, and runs its main(); the exit code is
        /// sys.exit's, or 1 after an error.
        /// </summary>
        public static int runScript(string path)
        {
            Statement.init();
            try
            {
                string text = File.ReadAllText(path, BiFunc.asciiEncoding);
                int main = text.TrimStart().StartsWith("{") ? Statement.load(text) : Compiler.compileMain(path);
                if (main < 0)
                    throw new CompileError(Compiler.ERR_BADSTATEMENT, path, 1);
                Statement.start(main);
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
