/*
 * Runs compiled scripts on a shared register stack. init() resets the tables, load() or the
 * compiler fills code and the function and class lists, and start() builds the statics and the
 * first frame. run() and callScript() then drive execute(), which calls step() once per
 * instruction. step() decodes each op and its operands from code, reads and writes the stack
 * through top and the current frame's fp, and hands calls to callFunc(), member calls to
 * callMember() and built-in names to intrinsic(). Errors thrown inside a step become script
 * exceptions through raise() and throwException(), which rewind to the innermost try handler or
 * stop the script with exit code 1. All interpreter state lives in static fields, so nested calls
 * from callScript() save and restore pc, top and stopDepth around their own execute loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using K = SelteTec.KW.Keywords;

namespace SelteTec
{
    /// <summary>
    /// The VM's code and its interpreter. Code is a flat list of ints, each op followed by its
    /// operands. A call's frame starts at fp: stack[fp] is the leading slot, then come the
    /// parameters, the locals and the evaluation stack, whose first free slot is top.
    /// </summary>
    public partial class Statement
    {
        // each store op directly follows its load op; Compiler relies on that
        public enum Op
        {
            /// <summary>
            /// The position of each op in this list is its code value and also its index into
            /// opArgs, so adding an op means adding its operand count at the same place in opArgs.
            /// </summary>
            LINE, PUSHNONE, PUSHINT, PUSHFLT, PUSHSTR, PUSHERR,
            LOADL, STOREL, LOADG, STOREG, LOADS, STORES, GETATTR, SETATTR, INDEX, STIDX,
            POP, DUPN, BINOP, UNOP, JMP, JF, JT, JFK, JTK, SLICE,
            CALL, CALLM, CALLV, NEW, INTRIN, MKLIST, MKDICT, RET, RETNONE,
            ITER, FORNEXT, TRY, ENDTRY, EXCEPT, EXCSAVE, RERAISE, RAISE
        }
        /// <summary>
        /// Operand count of each op, in Op order. CALL takes 2 (function id, argument count), so
        /// opLength(CALL) is 3 and the next op starts three ints later.
        /// </summary>
        static readonly int[] opArgs = {
            1, 0, 1, 1, 1, 1,
            1, 1, 1, 1, 2, 2, 1, 1, 0, 0,
            0, 1, 1, 1, 1, 1, 1, 1, 1, 0,
            2, 2, 1, 2, 2, 1, 1, 0, 0,
            1, 2, 1, 0, 2, 1, 1, 1 };
        public static int opLength(int op) { return 1 + opArgs[op]; }

        /// <summary>
        /// INTRIN's id operand is an index into this list. intrinsic() handles 0 print, 2 range and
        /// 8 open separately, and every other entry takes exactly one argument.
        /// </summary>
        public static readonly string[] intrinsics = { "print", "len", "range", "str", "int", "float", "ord", "chr", "open" };

        /// <summary>
        /// The code shared by every frame; jump, handler and except operands are absolute indexes
        /// into it.
        /// </summary>
        public static List<int> code = new List<int>();
        /// <summary>
        /// First free stack slot. It starts at 1 so that the first frame's fp, one below its
        /// arguments, is slot 0.
        /// </summary>
        public static int top = 1;
        /// <summary>
        /// Source line set by the last LINE op. Exceptions report it, and every frame saves it and
        /// ret() restores it.
        /// </summary>
        public static int line = 0;
        /// <summary>
        /// Set to 1 when an exception goes uncaught, or to rValue.i when a built-in ends with error
        /// 288.
        /// </summary>
        public static int exitCode = 0;

        /// <summary>
        /// One active script call. fp is the slot just below its arguments, retPc and retLine are
        /// restored by ret(), and ctor tells ret() to keep the caller's slot, which holds a new
        /// instance.
        /// </summary>
        class Frame
        {
            public FuncDef fd;
            public int fp, retPc, retLine;
            public bool ctor;
        }

        /// <summary>
        /// An open try block: depth is frames.Count when TRY ran, pc is the except code to jump to,
        /// and top is the stack height to restore.
        /// </summary>
        class Handler
        {
            public int depth, pc, top;
        }

        /// <summary>
        /// An exception being handled: the keyword it raises, its run-time code (0 for raise), its
        /// text, and the file and line where it was raised.
        /// </summary>
        public class ScriptException
        {
            public int kw, code, line;
            public string msg, file;
        }

        /// <summary>
        /// Thrown inside step() with a run-time error code; execute() turns it into a script
        /// exception through raise().
        /// </summary>
        class VMError : Exception
        {
            public int code;
            public VMError(int c) { code = c; }
        }

        /// <summary>
        /// Loop state that ITER stores in a local slot. A range walks i toward stop by step, a list
        /// or dict-key list walks items, and a string yields one-character strings.
        /// </summary>
        class ForIter
        {
            public List<object> items;
            public string s;
            public int i, stop, step;
            public bool isRange;

            public bool next(Register dst)
            {
                if (isRange)
                {
                    // The end test depends on the sign of step: range(0, 5, 2) yields 0, 2, 4 and
                    // stops at 6 >= 5, while range(5, 0, -2) yields 5, 3, 1 and stops at -1 <= 0.
                    if (step > 0 ? i >= stop : i <= stop)
                        return false;
                    dst.setInt(i);
                    i += step;
                }
                else if (items != null && i < items.Count)
                    dst.setAny(items[i++]);
                else if (s != null && i < s.Length)
                    dst.setString(s[i++].ToString());
                else
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Active calls, innermost last. Its Count is the call depth that handlers and execute()
        /// compare against.
        /// </summary>
        static List<Frame> frames = new List<Frame>();
        /// <summary>
        /// Open try blocks across all frames, innermost last. ret() drops the blocks of a frame
        /// that returns.
        /// </summary>
        static List<Handler> handlers = new List<Handler>();
        /// <summary>
        /// pc indexes the next int of code. stopDepth is the frame depth at which the current
        /// execute() loop stops, so a handler at that depth or below belongs to an outer loop.
        /// </summary>
        static int pc, stopDepth;
        /// <summary>
        /// The exception most recently caught by a handler, read by EXCEPT and EXCSAVE.
        /// </summary>
        static ScriptException excCur;
        /// <summary>
        /// Built-in handlers already found by handlerFor(), keyed by function id.
        /// </summary>
        static Dictionary<int, BIHANDLER> bound = new Dictionary<int, BIHANDLER>();
        /// <summary>
        /// Parsed float constants by token, filled by floatConst().
        /// </summary>
        static Dictionary<int, double> floats = new Dictionary<int, double>();
        /// <summary>
        /// Scratch registers. ret() copies the return value through retReg before writing it into
        /// the caller's slot; tmp serves print, open and RETNONE.
        /// </summary>
        static Register retReg = new Register(), tmp = new Register();

        /// <summary>
        /// Empties the VM: the token table holds the keywords and member names, class 0 (the
        /// global scope) and the unused function 0 exist, and the built-in modules are registered.
        /// </summary>
        public static void init()
        {
            KW.reset();
            BiFunc.initFuncs();
            STD.initStdPDLibFuncs();
            STD.firstCalcTZ = true;
            FuncDef.funcDefs.Clear();
            FuncDef.nextFunc = 0;
            ClassDef.classDefs.Clear();
            ClassDef.nextClass = 0;
            // Class 0 is the global scope; its static storage is what LOADG and STOREG read and
            // write.
            ClassDef global = new ClassDef(0, 0, 0, 0, 0);
            global.flags = (int)ClassDef.ClassFlags.CF_GLOBAL;
            ClassDef.classDefs.Add(global);
            // Function 0 fills index 0, which callScript() and CALLV reject as an id.
            FuncDef.funcDefs.Add(new FuncDef(0, 0, 0, 0, 0, 0, new List<int>(), new List<int>()));
            code.Clear();
            staticVars.Clear();
            callbackPending.Clear();
            ctrlPending.Clear();
            cValuePending.Clear();
            frames.Clear();
            handlers.Clear();
            bound.Clear();
            floats.Clear();
            hasError = 0;
            running = false;
            exitCode = 0;
        }

        /// <summary>
        /// Float literals are kept as token strings and parsed once per token with the invariant
        /// culture, so a literal such as 1.5 reads the same under any locale; later calls read the
        /// cache.
        /// </summary>
        public static double floatConst(int token)
        {
            double d;
            if (!floats.TryGetValue(token, out d))
                floats[token] = d = double.Parse(KW.str(token), CultureInfo.InvariantCulture);
            return d;
        }

        /// <summary>
        /// A default value by FuncDef's type codes: 1 string, 2 int, 3 float, otherwise None.
        /// </summary>
        public static object defaultValue(int type, int val)
        {
            // For type 2, val itself is the int. For types 1 and 3, val is a token whose text is
            // the string, or the number parsed by floatConst().
            return type == 1 ? KW.str(val) : type == 2 ? (object)val : type == 3 ? (object)floatConst(val) : null;
        }

        /// <summary>
        /// Creates the static storage of every class from its declared defaults.
        /// </summary>
        public static void initStatics()
        {
            // staticVars is rebuilt in class order, so staticVars[n] holds the statics of class n,
            // which LOADS and STORES address by that n.
            staticVars.Clear();
            foreach (ClassDef cd in ClassDef.classDefs)
            {
                PDInst s = new PDInst(cd, null);
                for (int i = 0; i < cd.staticMemberVarCount; i++)
                    s.vArr.Add(defaultValue(cd.staticMemberVarTypes[i], cd.staticMemberDefaultValues[i]));
                staticVars.Add(s);
            }
        }

        /// <summary>
        /// The compiled program as JSON: the token strings, the code, the function and class
        /// definitions (with the globals' initial values in class 0) and the id of main().
        /// </summary>
        public static string save(int mainFid)
        {
            List<string> parts = new List<string>();
            foreach (string s in KW.strings)
                parts.Add(JSON.quote(s));
            // The token strings are written in table order so that load() can rebuild the same ids
            // that the code and the definitions refer to.
            StringBuilder sb = new StringBuilder("{\"main\":" + mainFid + ",\n\"strings\":[" + String.Join(",", parts) + "],\n\"code\":[" + String.Join(",", code) + "],\n\"funcs\":[");
            parts.Clear();
            foreach (FuncDef f in FuncDef.funcDefs)
                parts.Add(f.serialize());
            sb.Append(String.Join(",\n", parts)).Append("],\n\"classes\":[");
            parts.Clear();
            foreach (ClassDef c in ClassDef.classDefs)
                parts.Add(c.serialize());
            return sb.Append(String.Join(",\n", parts)).Append("]}\n").ToString();
        }

        /// <summary>
        /// Reads a program that save() wrote and returns the id of its main(), or -1 when the text
        /// is not such a program.
        /// </summary>
        public static int load(string text)
        {
            PDDict d = JSON.parseJSON(text) as PDDict;
            // Text that is not a JSON object with a code key is not a saved program.
            if (d == null || !d.d.ContainsKey("code"))
                return -1;
            // A missing section or a value of the wrong type throws inside this block and makes
            // load() return -1.
            try
            {
                List<string> strings = new List<string>();
                foreach (object s in (d.d["strings"] as PDList).l)
                    strings.Add((string)s);
                // The token table is rebuilt from the saved strings first, so every token in the
                // code and the definitions keeps its saved meaning.
                KW.reset(strings);
                code.Clear();
                foreach (object i in (d.d["code"] as PDList).l)
                    code.Add((int)i);
                FuncDef.funcDefs.Clear();
                foreach (object f in (d.d["funcs"] as PDList).l)
                    FuncDef.funcDefs.Add(new FuncDef(f as PDDict));
                // New ids continue after the loaded definitions.
                FuncDef.nextFunc = FuncDef.funcDefs.Count;
                ClassDef.classDefs.Clear();
                foreach (object c in (d.d["classes"] as PDList).l)
                    ClassDef.classDefs.Add(new ClassDef(c as PDDict));
                ClassDef.nextClass = ClassDef.classDefs.Count;
                return d.getInt("main", -1);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Starts the script function fid with no arguments; run() then executes it.
        /// </summary>
        public static void start(int fid)
        {
            // Statics are rebuilt on every start, so globals get their declared defaults again.
            initStatics();
            frames.Clear();
            handlers.Clear();
            // Slot 0 stays below the first frame: callFunc with b = 1 sets that frame's fp to 0.
            top = 1;
            running = true;
            hasError = 0;
            stopDepth = 0;
            // The call passes zero arguments, so callFunc fills every parameter with its default,
            // or raises 270 when a parameter is required.
            callFunc(FuncDef.funcDefs[fid], 0, top, false);
        }

        /// <summary>
        /// Runs at most steps instructions; false once the script has ended.
        /// </summary>
        public static bool run(int steps)
        {
            // Depth 0 means the loop runs until the outermost frame returns, the script stops or
            // the steps run out.
            execute(steps, 0);
            return running;
        }

        /// <summary>
        /// Calls the script function fid with the given arguments and runs it to its end.
        /// </summary>
        public static void callScript(int fid, params object[] args)
        {
            if (!running)
                return;
            // The nested execute() below moves pc, stopDepth and top, so they are saved here.
            // depth is the number of frames that existed before this call.
            int b = top, savedPc = pc, savedStop = stopDepth, depth = frames.Count;
            foreach (object a in args)
                stack[top++].setAny(a);
            // Id 0 and ids past the end of the list raise 278 as a script exception.
            if (fid <= 0 || fid >= FuncDef.funcDefs.Count)
                raise(278);
            else if (callFunc(FuncDef.funcDefs[fid], args.Length, b, false))
                execute(int.MaxValue, depth);
            // Only a script function pushes a frame and makes callFunc return true; a built-in has
            // already run inside callFunc. execute(int.MaxValue, depth) stops once the frame count
            // falls back to depth. Resetting top to b then drops the return value left on the
            // stack.
            stopDepth = savedStop;
            pc = savedPc;
            top = b;
        }

        /// <summary>
        /// Calls the script functions queued by events, first in first out, with (control, value).
        /// </summary>
        public static void runCallbacks()
        {
            // The three queues are copied and cleared before any callback runs, so events queued
            // by a callback wait for the next runCallbacks(). Entry i of each queue belongs to the
            // same event.
            List<int> ids = new List<int>(callbackPending);
            List<object> ctrls = new List<object>(ctrlPending), values = new List<object>(cValuePending);
            callbackPending.Clear();
            ctrlPending.Clear();
            cValuePending.Clear();
            for (int i = 0; i < ids.Count; i++)
                callScript(ids[i], ctrls[i], values[i]);
        }

        /// <summary>
        /// Runs step() while the script is running, more than depth frames exist and the step
        /// budget lasts. Any error thrown by a step becomes a script exception: a VMError keeps its
        /// code, and any other exception raises 256.
        /// </summary>
        static void execute(int steps, int depth)
        {
            stopDepth = depth;
            while (running && frames.Count > depth && steps-- > 0)
            {
                try
                {
                    step();
                }
                catch (VMError e)
                {
                    raise(e.code);
                }
                catch (Exception)
                {
                    raise(256);
                }
            }
        }

        /// <summary>
        /// Run-time codes start at 256, and code - 256 indexes both the exception keyword table and
        /// the message table, so raise(270) reads entry 14 of each.
        /// </summary>
        static void raise(int code)
        {
            throwException(new ScriptException { kw = (int)errorLookup.runTimeExceptionIDs[code - 256], code = code, msg = errorLookup.runTimeErrors[code - 256] });
        }

        /// <summary>
        /// Passes control to the innermost try handler of the running call, or ends the script
        /// with the exception's message and line.
        /// </summary>
        static void throwException(ScriptException e)
        {
            // File and line are filled in only the first time an exception is thrown, so RERAISE
            // keeps the place where it was first raised.
            if (e.file == null)
            {
                e.file = frames.Count > 0 ? KW.str(frames[frames.Count - 1].fd.fileID) : "";
                e.line = line;
            }
            // An uncatchable exception skips every handler. A handler at depth stopDepth or below
            // belongs to an outer execute() loop, so the script ends instead of jumping to it.
            if (e.kw != (int)K.K_UNCATCHABLEEXCEPTION && handlers.Count > 0 && handlers[handlers.Count - 1].depth > stopDepth)
            {
                Handler h = handlers[handlers.Count - 1];
                handlers.RemoveAt(handlers.Count - 1);
                // Frames entered after the try are dropped, and top and pc return to the values
                // saved at TRY, so the except code runs in the frame that opened the try.
                frames.RemoveRange(h.depth, frames.Count - h.depth);
                top = h.top;
                pc = h.pc;
                excCur = e;
                return;
            }
            // Uncaught: the message is printed as file, line: text, and the script stops with exit
            // code 1.
            PDCon.Write(String.Format("{0}, line {1}: {2}\n", e.file, e.line, e.msg));
            running = false;
            exitCode = 1;
        }

        /// <summary>
        /// Places a call whose argc arguments start at stack[b]. A script function gets a frame and
        /// the method returns true. A built-in runs at once, leaves its value in stack[b] and
        /// returns false. Any error is raised and also returns false.
        /// </summary>
        static bool callFunc(FuncDef fd, int argc, int b, bool ctor)
        {
            // An argument count below the required count or above the declared count raises 270.
            // For example, paramCount 3 with reqParamCount 1 accepts 1 to 3 arguments.
            if (argc < fd.reqParamCount || argc > fd.paramCount)
            {
                raise(270);
                return false;
            }
            // Missing trailing parameters get their declared defaults: with 3 parameters and argc
            // 1, slots b+1 and b+2 are filled.
            for (int k = argc; k < fd.paramCount; k++)
                stack[b + k].setAny(defaultValue(fd.paramTypes[k], fd.paramDefaultValues[k]));
            if ((fd.flags & (int)FuncDef.FuncFlags.FF_BUILTIN) != 0)
            {
                BIHANDLER h = handlerFor(fd);
                if (h == null)
                {
                    raise(284);
                    return false;
                }
                // sp is set to the slot just below the arguments, and rValue and hasError are
                // cleared before the handler runs, so whatever they hold afterwards comes from
                // this call.
                sp = b - 1;
                rValue.setNull();
                hasError = 0;
                try
                {
                    h();
                }
                catch (Exception)
                {
                    // An exception inside the handler counts as error 274, unless the handler has
                    // already set a code.
                    if (hasError == 0)
                        hasError = 274;
                }
                // The result replaces the arguments: it is written to stack[b] and top becomes b +
                // 1, the same place a script function's return value lands.
                top = b;
                stack[top++].set(rValue);
                int c = hasError;
                hasError = 0;
                // Code 288 is not raised as an exception; it stops the script with rValue.i as the
                // exit code.
                if (c == 288)
                {
                    exitCode = rValue.i;
                    running = false;
                }
                else if (c != 0)
                    raise(c);
                return false;
            }
            // The frame's parameters, locals and evaluation stack must fit below STACK_SIZE with
            // 256 slots to spare; otherwise 259 is raised before any frame is pushed.
            if (b + fd.getStackFrameSize() + 256 >= STACK_SIZE)
            {
                raise(259);
                return false;
            }
            // fp is b - 1, so stack[fp + 1] is the first parameter and a LOADL or STOREL operand k
            // addresses stack[fp + k].
            frames.Add(new Frame { fd = fd, fp = b - 1, retPc = pc, retLine = line, ctor = ctor });
            // Locals start as None; parameters were already written above them.
            for (int k = fd.paramCount; k < fd.paramCount + fd.localCount; k++)
                stack[b + k].setNull();
            // The evaluation stack starts right after the locals.
            top = b + fd.paramCount + fd.localCount;
            pc = fd.entryPoint;
            return true;
        }

        /// <summary>
        /// The handler registered for a built-in declaration: (module, name) for a module-level
        /// function, (module, "Class.name") for a method.
        /// </summary>
        static BIHANDLER handlerFor(FuncDef fd)
        {
            // Only found handlers are cached, so a name that is missing is looked up again on
            // every call.
            BIHANDLER h;
            if (bound.TryGetValue(fd.funcID, out h))
                return h;
            string name = (fd.classID != 0 ? KW.str(ClassDef.classDefs[fd.classID].name) + "." : "") + KW.str(fd.name);
            // For a method f of class C in module m the key is m:C.f; for a module-level function
            // f it is m:f.
            if (biHandlers.TryGetValue(KW.str(fd.modScope) + ":" + name, out h))
                bound[fd.funcID] = h;
            return h;
        }

        static void ret(Register r)
        {
            Frame f = frames[frames.Count - 1];
            frames.RemoveAt(frames.Count - 1);
            // Try blocks opened by the returning frame have a depth greater than the remaining
            // frame count and are discarded, so a later exception cannot jump back into that
            // frame.
            while (handlers.Count > 0 && handlers[handlers.Count - 1].depth > frames.Count)
                handlers.RemoveAt(handlers.Count - 1);
            int b = f.fp + 1;
            // A constructor's slot b holds the new instance that NEW placed there, so its return
            // value is ignored.
            if (!f.ctor)
            {
                retReg.set(r);
                stack[b].set(retReg);
            }
            // Only the result stays: top is one above the caller's slot b, where the first
            // argument was.
            top = b + 1;
            pc = f.retPc;
            line = f.retLine;
            // The script ends when the outermost frame returns.
            if (frames.Count == 0)
                running = false;
        }

        /// <summary>
        /// The value a global or member variable keeps: a range keeps its register, which holds
        /// its stop and step.
        /// </summary>
        static object stored(Register r)
        {
            if (r.typeID != KW.tRange)
                return r.o;
            // A copy rather than r itself, because the stack register is reused once the value is
            // stored.
            Register c = new Register();
            c.set(r);
            return c;
        }

        /// <summary>
        /// Builds the instance, together with a nested instance of the class named by a nonzero
        /// derivedClassID, made the same way. It then pads vArr with None up to memberVarCount.
        /// </summary>
        static PDInst makeInst(ClassDef cd)
        {
            PDInst inst = new PDInst(cd, cd.derivedClassID > 0 ? makeInst(ClassDef.classDefs[cd.derivedClassID]) : null);
            while (inst.vArr.Count < cd.memberVarCount)
                inst.vArr.Add(null);
            return inst;
        }

        /// <summary>
        /// Executes the op at pc and reads its operands in order with pc++. Each case must consume
        /// exactly opArgs of them; jump ops read their target at code[pc] and set pc themselves.
        /// </summary>
        static void step()
        {
            // fp of the running frame. LOADL, STOREL, ITER, FORNEXT, EXCSAVE and RERAISE address
            // stack[fp + operand].
            int fp = frames[frames.Count - 1].fp;
            int n;
            PDInst inst;
            switch ((Op)code[pc++])
            {
                case Op.LINE: line = code[pc++]; break;
                case Op.PUSHNONE: stack[top++].setNull(); break;
                case Op.PUSHINT: stack[top++].setInt(code[pc++]); break;
                case Op.PUSHFLT: stack[top++].setFloat(floatConst(code[pc++])); break;
                case Op.PUSHSTR: stack[top++].setString(KW.str(code[pc++])); break;
                // PUSHERR raises its operand as a run-time error code.
                case Op.PUSHERR: throw new VMError(code[pc++]);
                case Op.LOADL: stack[top++].set(stack[fp + code[pc++]]); break;
                case Op.STOREL: stack[fp + code[pc++]].set(stack[--top]); break;
                case Op.LOADG: stack[top++].setAny(staticVars[0].vArr[code[pc++]]); break;
                // Globals are the statics of class 0.
                case Op.STOREG: staticVars[0].vArr[code[pc++]] = stored(stack[--top]); break;
                // LOADS and STORES take two operands: the class id, then the member index.
                case Op.LOADS: n = code[pc++]; stack[top++].setAny(staticVars[n].vArr[code[pc++]]); break;
                case Op.STORES: n = code[pc++]; staticVars[n].vArr[code[pc++]] = stored(stack[--top]); break;
                case Op.GETATTR:
                    // The object on top is replaced by the member's value.
                    inst = member(stack[top - 1], code[pc++], out n);
                    stack[top - 1].setAny(inst.vArr[n]);
                    break;
                case Op.SETATTR:
                    // SETATTR pops the object and the value above it, and leaves nothing on the
                    // stack.
                    top -= 2;
                    inst = member(stack[top], code[pc++], out n);
                    inst.vArr[n] = stored(stack[top + 1]);
                    break;
                // INDEX pops the index and replaces the container with the element.
                case Op.INDEX: top--; index(stack[top - 1], stack[top]); break;
                // STIDX pops the container, the index and the value, in that order from the
                // bottom, and leaves nothing.
                case Op.STIDX: top -= 3; storeIndex(stack[top], stack[top + 1], stack[top + 2]); break;
                case Op.POP: top--; break;
                case Op.DUPN:
                    n = code[pc++];
                    // Copies the top n values in order: with n = 2 and the stack ending a, b, it
                    // ends a, b, a, b.
                    for (int i = 0; i < n; i++)
                        stack[top + i].set(stack[top - n + i]);
                    top += n;
                    break;
                case Op.BINOP: top--; binop((K)code[pc++], stack[top - 1], stack[top]); break;
                case Op.UNOP: unop((K)code[pc++], stack[top - 1]); break;
                // Jump operands are absolute code indexes.
                case Op.JMP: pc = code[pc]; break;
                // JF pops the condition and skips its target operand when the condition is true;
                // JT does the reverse.
                case Op.JF: pc = truth(stack[--top]) ? pc + 1 : code[pc]; break;
                case Op.JT: pc = truth(stack[--top]) ? code[pc] : pc + 1; break;
                // Short-circuit jumps. When the condition matches, they jump and keep the value as
                // the expression's result; otherwise they pop it and go on. JTK jumps on true and
                // JFK on false, so in a or b a truthy a stays on the stack as the result.
                case Op.JFK:
                case Op.JTK:
                    if (truth(stack[top - 1]) == ((Op)code[pc - 1] == Op.JTK))
                        pc = code[pc];
                    else
                    {
                        top--;
                        pc++;
                    }
                    break;
                // SLICE pops start, stop and step, and the container below them is replaced by the
                // slice.
                case Op.SLICE: top -= 3; slice(stack[top - 1], stack[top], stack[top + 1], stack[top + 2]); break;
                case Op.CALL:
                    {
                        FuncDef fd = FuncDef.funcDefs[code[pc++]];
                        n = code[pc++];
                        // A function whose first parameter is flagged PF_THIS needs a self of its
                        // class. The first argument is checked, or null when there is no argument.
                        if (fd.paramCount > 0 && (fd.paramFlags[0] & (int)FuncDef.ParamFlags.PF_THIS) != 0)
                            checkSelf(fd.classID, n > 0 ? stack[top - n].asInst() : null);
                        callFunc(fd, n, top - n, false);
                    }
                    break;
                case Op.CALLM:
                    {
                        int tok = code[pc++];
                        n = code[pc++];
                        callMember(tok, n, top - n);
                    }
                    break;
                case Op.CALLV:
                    {
                        // The callee is the int function id that sits just below the n arguments.
                        n = code[pc++];
                        int b = top - n;
                        Register c = stack[b - 1];
                        if (c.typeID != KW.tInt || c.i <= 0 || c.i >= FuncDef.funcDefs.Count)
                            throw new VMError(278);
                        int fid = c.i;
                        // The arguments shift down one slot over the id, so the call's result
                        // lands where the id was.
                        for (int k = 0; k < n; k++)
                            stack[b - 1 + k].set(stack[b + k]);
                        top--;
                        callFunc(FuncDef.funcDefs[fid], n, b - 1, false);
                    }
                    break;
                case Op.NEW:
                    {
                        ClassDef cd = ClassDef.classDefs[code[pc++]];
                        n = code[pc++];
                        int b = top - n;
                        // The arguments move up one slot, starting from the top so that none is
                        // overwritten, to make room for the instance at b.
                        for (int k = n - 1; k >= 0; k--)
                            stack[b + k + 1].set(stack[b + k]);
                        stack[b].setInst(makeInst(cd));
                        top = b + n + 1;
                        // __init__ gets the instance as its first argument. ctor = true makes
                        // ret() leave the instance in b as the value of the expression. Without
                        // __init__, any argument raises 270.
                        int i = cd.memberFuncNames.IndexOf(KW.tokenFromStr("__init__"));
                        if (i >= 0)
                            callFunc(FuncDef.funcDefs[cd.memberFuncIDs[i]], n + 1, b, true);
                        else if (n > 0)
                            throw new VMError(270);
                    }
                    break;
                case Op.INTRIN:
                    {
                        int id = code[pc++];
                        n = code[pc++];
                        // The arguments start at top - n; intrinsic() leaves one result there.
                        intrinsic(id, n, top - n);
                    }
                    break;
                case Op.MKLIST:
                    {
                        n = code[pc++];
                        PDList l = new PDList();
                        // Values are appended from bottom to top, so the list keeps source order.
                        top -= n;
                        for (int k = 0; k < n; k++)
                            l.append(stack[top + k]);
                        stack[top++].setList(l);
                    }
                    break;
                case Op.MKDICT:
                    {
                        n = code[pc++];
                        PDDict d = new PDDict();
                        // Each pair is a key then a value; a key that is not a string raises 263.
                        top -= 2 * n;
                        for (int k = 0; k < n; k++)
                        {
                            if (stack[top + 2 * k].typeID != KW.tStr)
                                throw new VMError(263);
                            d.setValue(stack[top + 2 * k].s, stack[top + 2 * k + 1]);
                        }
                        stack[top++].setDict(d);
                    }
                    break;
                // RET returns the top value; RETNONE returns None through tmp.
                case Op.RET: ret(stack[top - 1]); break;
                case Op.RETNONE: tmp.setNull(); ret(tmp); break;
                case Op.ITER:
                    {
                        // Pops the iterable and stores a ForIter in the local slot named by the
                        // operand. A range's start is boxed in o, with its stop and step in extra1
                        // and extra2. A dict is walked over a copy of its keys, and any other type
                        // raises 275.
                        Register r = stack[--top];
                        ForIter it = new ForIter();
                        if (r.typeID == KW.tRange)
                        {
                            it.isRange = true;
                            it.i = (int)r.o;
                            it.stop = r.extra1;
                            it.step = r.extra2;
                        }
                        else if (r.typeID == KW.tList)
                            it.items = (r.o as PDList).l;
                        else if (r.typeID == KW.tDict)
                            it.items = new List<object>((r.o as PDDict).d.Keys);
                        else if (r.typeID == KW.tStr)
                            it.s = r.s;
                        else
                            throw new VMError(275);
                        stack[fp + code[pc++]].setObj(it, KW.tIntrinsic);
                    }
                    break;
                case Op.FORNEXT:
                    // The next value is written into the free slot at top. On success it is pushed
                    // and the jump operand is skipped; when the iterator is done, control goes to
                    // that operand.
                    if ((stack[fp + code[pc++]].o as ForIter).next(stack[top]))
                    {
                        top++;
                        pc++;
                    }
                    else
                        pc = code[pc];
                    break;
                // Records the frame depth, the except target and the current top, which
                // throwException() restores.
                case Op.TRY: handlers.Add(new Handler { depth = frames.Count, pc = code[pc++], top = top }); break;
                // ENDTRY drops the innermost handler when the try body ends normally.
                case Op.ENDTRY: handlers.RemoveAt(handlers.Count - 1); break;
                case Op.EXCEPT:
                    n = code[pc++];
                    // K_EXCEPTION catches anything. Otherwise the clause runs only when its
                    // keyword equals the caught one; if not, control goes to the second operand,
                    // the next clause.
                    pc = n == (int)K.K_EXCEPTION || n == excCur.kw ? pc + 1 : code[pc];
                    break;
                // EXCSAVE stores the caught exception in a local slot so that RERAISE can throw it
                // again later.
                case Op.EXCSAVE: stack[fp + code[pc++]].setObj(excCur, KW.tIntrinsic); break;
                case Op.RERAISE: throwException(stack[fp + code[pc++]].o as ScriptException); break;
                case Op.RAISE:
                    {
                        n = code[pc++];
                        Register m = stack[--top];
                        // The message value is turned into text. A value that prints as None
                        // leaves only the keyword's text; any other value is appended after a
                        // colon.
                        m.toString();
                        throwException(new ScriptException { kw = n, msg = KW.str(n) + (m.s == "None" ? "" : ": " + m.s) });
                    }
                    break;
            }
        }

        /// <summary>
        /// A method called through its class name, Base.method(self, ...), needs an instance of
        /// that class or of a class derived from it.
        /// </summary>
        static void checkSelf(int classID, PDInst self)
        {
            if (self == null)
                throw new VMError(276);
            // Walks from self's class through derivedClassID until it reaches classID. Reaching a
            // class whose derivedClassID is 0 without a match raises 277.
            for (ClassDef cd = self.cd; cd.classID != classID; cd = ClassDef.classDefs[cd.derivedClassID])
                if (cd.derivedClassID == 0)
                    throw new VMError(277);
        }

        /// <summary>
        /// Finds the slot of member tok on an instance. A value that is not an instance raises 261
        /// and an unknown name raises 262; the instance comes back with the slot index.
        /// </summary>
        static PDInst member(Register r, int tok, out int idx)
        {
            PDInst inst = r.asInst();
            if (inst == null)
                throw new VMError(261);
            idx = inst.indexFor(tok);
            if (idx < 0)
                throw new VMError(262);
            return inst;
        }

        /// <summary>
        /// obj.name(args): a method of the instance's class, or a str/list/dict/file method run
        /// by BiFunc with the receiver copy in stack[b - 1] and the arguments chained by next.
        /// </summary>
        static void callMember(int tok, int n, int b)
        {
            Register recv = stack[b - 1];
            if (recv.typeID == KW.tInst)
            {
                PDInst inst = recv.o as PDInst;
                int i = inst.indexForFunc(tok);
                if (i < 0)
                    throw new VMError(262);
                // Instance methods get the receiver as their first argument, so the call starts at
                // b - 1 with n + 1 arguments.
                callFunc(FuncDef.funcDefs[inst.cd.memberFuncIDs[i]], n + 1, b - 1, false);
                return;
            }
            // Member names are tokens at fixed offsets from memberIntStart. List index, count and
            // clear share a name with str methods, so they are mapped to their list ordinals here.
            int ord = tok - BiFunc.memberIntStart;
            if (recv.typeID == KW.tList && ord == (int)BiFunc.memberInts.M_INDEX)
                ord = (int)BiFunc.memberInts.ML_INDEX;
            else if (recv.typeID == KW.tList && ord == (int)BiFunc.memberInts.M_COUNT)
                ord = (int)BiFunc.memberInts.ML_COUNT;
            else if (recv.typeID == KW.tList && ord == (int)BiFunc.memberInts.M_CLEAR)
                ord = (int)BiFunc.memberInts.ML_CLEAR;
            // Each receiver type accepts only its own ordinal ranges; anything else raises 262,
            // like an unknown member.
            bool ok = recv.typeID == KW.tStr && ord >= 5 && ord <= 44
                || recv.typeID == KW.tList && (ord >= 45 && ord <= 52 || ord >= 99 && ord <= 103)
                || recv.typeID == KW.tDict && ord >= 64 && ord <= 80
                || recv.typeID == KW.tFile && ord >= 81 && ord <= 98;
            if (!ok)
                throw new VMError(262);
            // The arguments are linked through next, starting at recv, and the ordinal is passed
            // in extra1.
            recv.next = b;
            for (int k = 0; k < n; k++)
                stack[b + k].next = b + k + 1;
            recv.extra1 = ord;
            BiFunc.runFunc(recv, n);
            // top = b leaves only the receiver's slot as the call's value.
            top = b;
            int c = hasError;
            hasError = 0;
            if (c != 0)
                raise(c);
        }

        /// <summary>
        /// Runs built-in id on the n arguments at stack[b]. The result replaces the first argument
        /// and top becomes b + 1.
        /// </summary>
        static void intrinsic(int id, int n, int b)
        {
            Register a = stack[b];
            if (id == 0)
            { // print
                StringBuilder sb = new StringBuilder();
                for (int k = 0; k < n; k++)
                {
                    // Each argument is copied to tmp before conversion, so the stack values are
                    // not turned into strings.
                    tmp.set(stack[b + k]);
                    tmp.toString();
                    sb.Append(k > 0 ? " " : "").Append(tmp.s);
                }
                PDCon.Write(sb.Append('\n').ToString());
                a.setNull();
            }
            else if (id == 2)
            { // range
                if (n < 1 || n > 3)
                    throw new VMError(270);
                for (int k = 0; k < n; k++)
                    if (stack[b + k].typeID != KW.tInt)
                        throw new VMError(265);
                // One argument is the stop, two are start and stop, and three add the step.
                // range(5) runs 0 to 5 by 1; range(2, 8, 3) gives 2 and 5.
                int start = n > 1 ? a.i : 0, stop = n > 1 ? stack[b + 1].i : a.i, stride = n > 2 ? stack[b + 2].i : 1;
                if (stride == 0)
                    throw new VMError(265);
                // A range is stored unexpanded: start in o, stop in extra1, step in extra2.
                a.setObj(start, KW.tRange);
                a.extra1 = stop;
                a.extra2 = stride;
            }
            else if (id == 8)
            { // open
                if (n < 1 || n > 2)
                    throw new VMError(270);
                // open defaults its mode to r, which is written into the free slot above the path.
                if (n == 1)
                    stack[b + 1].setString("r");
                tmp.setNull();
                int err = BiFunc.openFile(tmp, a, stack[b + 1]);
                if (err != 0)
                    throw new VMError(err);
                a.set(tmp);
            }
            else
            {
                if (n != 1)
                    throw new VMError(270);
                int t = a.typeID;
                switch (id)
                {
                    // len of a range counts its values without expanding it: (stop - start + step
                    // - sign(step)) / step, at least 0. range(0, 10, 3) gives 12 / 3 = 4, and
                    // range(10, 0, -3) gives -12 / -3 = 4.
                    case 1: // len
                        if (t == KW.tStr) a.setInt(a.s.Length);
                        else if (t == KW.tList) a.setInt((a.o as PDList).len);
                        else if (t == KW.tDict) a.setInt((a.o as PDDict).len);
                        else if (t == KW.tRange) a.setInt(Math.Max(0, (a.extra1 - (int)a.o + a.extra2 - Math.Sign(a.extra2)) / a.extra2));
                        else throw new VMError(273);
                        break;
                    case 3: a.toString(); break;
                    case 4: // int
                        // int() truncates toward zero, so -2.7 gives -2.
                        if (t == KW.tFloat) a.setInt((int)Math.Truncate(a.f));
                        else if (t == KW.tStr) a.str2int();
                        else if (t != KW.tInt) throw new VMError(272);
                        break;
                    case 5: // float
                        if (t == KW.tInt) a.int2Float();
                        else if (t == KW.tStr) a.str2Float();
                        else if (t != KW.tFloat) throw new VMError(272);
                        break;
                    case 6: // ord
                        if (t != KW.tStr || a.s.Length != 1) throw new VMError(271);
                        // ord gives the UTF-16 code unit of a one-character string; chr casts an
                        // int back to a char.
                        a.setInt(a.s[0]);
                        break;
                    case 7: // chr
                        if (t != KW.tInt) throw new VMError(285);
                        a.setString(((char)a.i).ToString());
                        break;
                }
            }
            top = b + 1;
        }

        /// <summary>
        /// None, zero, and an empty str, list or dict are false; any other type is true when its
        /// object is set.
        /// </summary>
        public static bool truth(Register r)
        {
            switch (r.typeID)
            {
                case KW.tNone: return false;
                case KW.tInt: return r.i != 0;
                case KW.tFloat: return r.f != 0.0;
                case KW.tStr: return r.s.Length > 0;
                case KW.tList: return (r.o as PDList).len > 0;
                case KW.tDict: return (r.o as PDDict).len > 0;
            }
            return r.o != null;
        }

        static bool isNum(Register r) { return r.typeID == KW.tInt || r.typeID == KW.tFloat; }
        static double num(Register r) { return r.typeID == KW.tInt ? r.i : r.f; }

        /// <summary>
        /// Numbers compare by value across int and float, so 1 == 1.0. Other values need the same
        /// type and either the same reference or Equals.
        /// </summary>
        static bool equal(Register a, Register b)
        {
            if (isNum(a) && isNum(b))
                return num(a) == num(b);
            if (a.typeID == KW.tStr && b.typeID == KW.tStr)
                return a.s == b.s;
            return a.typeID == b.typeID && (a.o == b.o || a.o != null && a.o.Equals(b.o));
        }

        /// <summary>
        /// Orders two numbers, or two strings by ordinal char code; any other pair raises 260.
        /// </summary>
        static int compare(Register a, Register b)
        {
            if (isNum(a) && isNum(b))
                return num(a).CompareTo(num(b));
            if (a.typeID == KW.tStr && b.typeID == KW.tStr)
                return String.CompareOrdinal(a.s, b.s);
            throw new VMError(260);
        }

        /// <summary>
        /// item in c. For strings it is a substring test, and a non-string item raises 286. For
        /// dicts it is a key test, where a non-string item is simply not found. For lists it is an
        /// equal() scan.
        /// </summary>
        static bool contains(Register c, Register item)
        {
            switch (c.typeID)
            {
                case KW.tStr:
                    if (item.typeID != KW.tStr)
                        throw new VMError(286);
                    return c.s.Contains(item.s);
                case KW.tDict:
                    return item.typeID == KW.tStr && (c.o as PDDict).d.ContainsKey(item.s);
                case KW.tList:
                    Register e = new Register();
                    foreach (object o in (c.o as PDList).l)
                    {
                        e.setAny(o);
                        if (equal(e, item))
                            return true;
                    }
                    return false;
            }
            throw new VMError(273);
        }

        /// <summary>
        /// Applies op to a and b and writes the result into a, the lower stack slot.
        /// </summary>
        static void binop(K op, Register a, Register b)
        {
            switch (op)
            {
                // Comparisons are checked before the type cases, so they apply to any pair of
                // values; K_IS compares like K_EQ.
                case K.K_EQ: case K.K_IS: a.setInt(equal(a, b) ? 1 : 0); return;
                case K.K_NE: a.setInt(equal(a, b) ? 0 : 1); return;
                case K.K_LT: a.setInt(compare(a, b) < 0 ? 1 : 0); return;
                case K.K_LE: a.setInt(compare(a, b) <= 0 ? 1 : 0); return;
                case K.K_GT: a.setInt(compare(a, b) > 0 ? 1 : 0); return;
                case K.K_GE: a.setInt(compare(a, b) >= 0 ? 1 : 0); return;
                // K_IN has the container on the right: a in b.
                case K.K_IN: a.setInt(contains(b, a) ? 1 : 0); return;
            }
            if (a.typeID == KW.tInt && b.typeID == KW.tInt)
            {
                int x = a.i, y = b.i;
                // Dividing by zero with /, // or % raises 260.
                if (y == 0 && (op == K.K_DIV || op == K.K_FLOORDIV || op == K.K_MOD))
                    throw new VMError(260);
                switch (op)
                {
                    case K.K_ADD: a.setInt(x + y); return;
                    case K.K_SUB: a.setInt(x - y); return;
                    case K.K_MUL: a.setInt(x * y); return;
                    // / on two ints always yields a float: 7 / 2 is 3.5.
                    case K.K_DIV: a.setFloat((double)x / y); return;
                    // // floors: -7 // 2 is floor(-3.5) = -4.
                    case K.K_FLOORDIV: a.setInt((int)Math.Floor((double)x / y)); return;
                    // % takes the sign of the divisor: -7 % 3 is (-1 + 3) % 3 = 2, and 7 % -3 is
                    // (1 - 3) % -3 = -2.
                    case K.K_MOD: a.setInt(((x % y) + y) % y); return;
                    // A negative exponent gives a float: 2 ** -1 is 0.5.
                    case K.K_POW: if (y >= 0) a.setInt((int)Math.Pow(x, y)); else a.setFloat(Math.Pow(x, y)); return;
                    case K.K_BITAND: a.setInt(x & y); return;
                    case K.K_BITOR: a.setInt(x | y); return;
                    case K.K_BITXOR: a.setInt(x ^ y); return;
                    case K.K_SHL: a.setInt(x << y); return;
                    case K.K_SHR: a.setInt(x >> y); return;
                }
            }
            else if (isNum(a) && isNum(b))
            {
                // Mixed int and float, or two floats, are computed in double and give floats. Bit
                // and shift ops are not handled here and fall through to 260.
                double x = num(a), y = num(b);
                if (y == 0 && (op == K.K_DIV || op == K.K_FLOORDIV || op == K.K_MOD))
                    throw new VMError(260);
                switch (op)
                {
                    case K.K_ADD: a.setFloat(x + y); return;
                    case K.K_SUB: a.setFloat(x - y); return;
                    case K.K_MUL: a.setFloat(x * y); return;
                    case K.K_DIV: a.setFloat(x / y); return;
                    case K.K_FLOORDIV: a.setFloat(Math.Floor(x / y)); return;
                    // Float % floors as well: -7.5 % 2 is -7.5 - 2 * -4 = 0.5.
                    case K.K_MOD: a.setFloat(x - y * Math.Floor(x / y)); return;
                    case K.K_POW: a.setFloat(Math.Pow(x, y)); return;
                }
            }
            else if (op == K.K_ADD && a.typeID == KW.tStr && b.typeID == KW.tStr)
            {
                a.setString(a.s + b.s);
                return;
            }
            else if (op == K.K_ADD && a.typeID == KW.tList && b.typeID == KW.tList)
            {
                a.setList((a.o as PDList) + (b.o as PDList));
                return;
            }
            else if (op == K.K_MUL && (a.typeID == KW.tStr || a.typeID == KW.tList) && b.typeID == KW.tInt)
            {
                if (a.typeID == KW.tStr)
                    a.setString(new StringBuilder().Insert(0, a.s, Math.Max(0, b.i)).ToString());
                else
                {
                    PDList r = new PDList();
                    for (int k = 0; k < b.i; k++)
                        r.l.AddRange((a.o as PDList).l);
                    a.setList(r);
                }
                return;
            }
            throw new VMError(260);
        }

        /// <summary>
        /// not works on any value, ~ needs an int, and unary minus needs an int or float. Unary
        /// plus leaves a number unchanged; every other case raises 260.
        /// </summary>
        static void unop(K op, Register r)
        {
            if (op == K.K_NOT)
                r.setInt(truth(r) ? 0 : 1);
            else if (op == K.K_BITNOT && r.typeID == KW.tInt)
                r.setInt(~r.i);
            else if (op == K.K_SUB && r.typeID == KW.tInt)
                r.setInt(-r.i);
            else if (op == K.K_SUB && r.typeID == KW.tFloat)
                r.setFloat(-r.f);
            else if (op != K.K_ADD || !isNum(r))
                throw new VMError(260);
        }

        /// <summary>
        /// Resolves an int index into 0..len-1, adding len once to a negative index. For len 5, -1
        /// gives 4, while -6 gives -1 and raises 267; a non-int index raises 266.
        /// </summary>
        static int position(Register c, Register i, int len)
        {
            if (i.typeID != KW.tInt)
                throw new VMError(266);
            int k = i.i < 0 ? i.i + len : i.i;
            if (k < 0 || k >= len)
                throw new VMError(267);
            return k;
        }

        /// <summary>
        /// Replaces the container in c with the element. Lists and strings go by position(); dicts
        /// go by string key, with 268 for a non-string key and 269 when the key is absent.
        /// </summary>
        static void index(Register c, Register i)
        {
            if (c.typeID == KW.tList)
                c.setAny((c.o as PDList).getValue(position(c, i, (c.o as PDList).len)));
            else if (c.typeID == KW.tStr)
                c.setString(c.s[position(c, i, c.s.Length)].ToString());
            else if (c.typeID == KW.tDict)
            {
                if (i.typeID != KW.tStr)
                    throw new VMError(268);
                object v;
                if (!(c.o as PDDict).d.TryGetValue(i.s, out v))
                    throw new VMError(269);
                c.setAny(v);
            }
            else
                throw new VMError(273);
        }

        /// <summary>
        /// Lists accept only existing positions. Dict keys must be strings and are set through
        /// setValue.
        /// </summary>
        static void storeIndex(Register c, Register i, Register v)
        {
            if (c.typeID == KW.tList)
                (c.o as PDList).setValue(position(c, i, (c.o as PDList).len), v);
            else if (c.typeID == KW.tDict)
            {
                if (i.typeID != KW.tStr)
                    throw new VMError(268);
                (c.o as PDDict).setValue(i.s, v);
            }
            else
                throw new VMError(273);
        }

        /// <summary>
        /// A None bound takes dflt. An int bound gets len added when negative and is then clamped
        /// into lo..hi.
        /// </summary>
        static int sliceBound(Register r, int len, int dflt, int lo, int hi)
        {
            if (r.typeID == KW.tNone)
                return dflt;
            if (r.typeID != KW.tInt)
                throw new VMError(266);
            int k = r.i < 0 ? r.i + len : r.i;
            return Math.Min(Math.Max(k, lo), hi);
        }

        static void slice(Register c, Register a, Register b, Register st)
        {
            if (c.typeID != KW.tStr && c.typeID != KW.tList)
                throw new VMError(258);
            int len = c.typeID == KW.tStr ? c.s.Length : (c.o as PDList).len;
            // A zero or non-int step is marked by -1000000 and raises 266; None means a step of 1.
            int stride = st.typeID == KW.tNone ? 1 : st.typeID == KW.tInt && st.i != 0 ? st.i : -1000000;
            if (stride == -1000000)
                throw new VMError(266);
            // Positive steps clamp the bounds into 0..len. Negative steps use -1..len-1, so the
            // default stop of -1 lets the walk reach index 0. With len 5, [::-1] gives start 4 and
            // stop -1, visiting 4, 3, 2, 1, 0; [1:-1] gives start 1 and stop 4.
            int start = stride > 0 ? sliceBound(a, len, 0, 0, len) : sliceBound(a, len, len - 1, -1, len - 1);
            int stop = stride > 0 ? sliceBound(b, len, len, 0, len) : sliceBound(b, len, -1, -1, len - 1);
            StringBuilder sb = new StringBuilder();
            PDList l = new PDList();
            for (int k = start; stride > 0 ? k < stop : k > stop; k += stride)
                if (c.typeID == KW.tStr)
                    sb.Append(c.s[k]);
                else
                    l.l.Add((c.o as PDList).l[k]);
            if (c.typeID == KW.tStr)
                c.setString(sb.ToString());
            else
                c.setList(l);
        }
    }
}
