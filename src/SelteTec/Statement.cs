using System;
using System.Collections.Generic;

namespace SelteTec
{
    /// <summary>
    /// The virtual machine. Its state is static: the register stack that built-ins read their
    /// arguments from (stack[sp + k]), the return register rValue, the pending error code, the
    /// static storage of every class and the queues of script callbacks.
    /// </summary>
    public partial class Statement
    {
        public delegate void BIHANDLER();

        public const int STACK_SIZE = 1 << 16;
        public static Register[] stack = newStack();
        public static int sp = 0;
        public static Register rValue = new Register();
        public static int hasError = 0;
        public static bool running = false;

        // script functions to call at the next safe point with (control, value)
        public static List<int> callbackPending = new List<int>();
        public static List<object> ctrlPending = new List<object>();
        public static List<object> cValuePending = new List<object>();

        /// <summary>
        /// Static members of each class, by class id; entry 0 holds the script's globals.
        /// </summary>
        public static List<PDInst> staticVars = new List<PDInst>();

        static Dictionary<string, BIHANDLER> biHandlers = new Dictionary<string, BIHANDLER>();

        static Register[] newStack()
        {
            Register[] s = new Register[STACK_SIZE];
            for (int i = 0; i < s.Length; i++)
                s[i] = new Register();
            return s;
        }

        public static void registerBIHandler(string module, string name, BIHANDLER handler)
        {
            biHandlers[module + ":" + name] = handler;
        }

        /// <summary>
        /// Runs the handler registered as (module, name) on the arguments at stack[sp + 1...];
        /// its result is left in rValue, which starts as None. False when there is no such handler.
        /// </summary>
        public static bool callBIHandler(string module, string name)
        {
            BIHANDLER h;
            if (!biHandlers.TryGetValue(module + ":" + name, out h))
                return false;
            rValue.setNull();
            h();
            return true;
        }

        /// <summary>
        /// The id of the class whose name is className, or -1.
        /// </summary>
        public static int getClassFromToken(string className)
        {
            int t = KW.tokenFromStr(className);
            return t > 0 ? getClassFromTokenAnyNS(t) : -1;
        }

        public static int getClassFromTokenAnyNS(int token)
        {
            for (int i = 1; i < ClassDef.classDefs.Count; i++)
                if (ClassDef.classDefs[i].name == token)
                    return i;
            return -1;
        }

        /// <summary>
        /// The id of the module-level function named by token, in any module; 0 when there is none.
        /// </summary>
        public static int getFuncFromTokenAnyNS(int token)
        {
            for (int i = 1; i < FuncDef.funcDefs.Count; i++)
                if (FuncDef.funcDefs[i].name == token && FuncDef.funcDefs[i].classID == 0)
                    return i;
            return 0;
        }
    }
}
