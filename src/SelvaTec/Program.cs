using System;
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
            BiFunc.initFuncs();
            STD.initStdPDLibFuncs();
            return 0;
        }
    }
}
