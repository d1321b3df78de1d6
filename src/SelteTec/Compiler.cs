/*
 * Compiles indentation-structured script source into the flat int list Statement.code and
 * registers a FuncDef for each function and a ClassDef for each class. compileMain starts with the
 * main file, and compileFile tokenizes it. declare() then walks the top level once: it loads each
 * import at once through load(), which uses one Compiler per file and caches the result in the
 * static modules table. It also records functions, classes, globals and member variables, skipping
 * each body but keeping its token position. Only afterwards are the bodies compiled by recursive
 * descent, so a body may use anything its file declares. Every file appends to the same code list,
 * so jump targets and entry points are absolute, and globals are the static members of
 * ClassDef.classDefs[0].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using K = SelteTec.KW.Keywords;

namespace SelteTec
{
    /// <summary>
    /// A compile error: code indexes errorLookup.compileErrors.
    /// </summary>
    public class CompileError : Exception
    {
        /// <summary>
        /// code is the index into errorLookup.compileErrors; line is the 1-based source line taken
        /// from the token being read when the error was raised.
        /// </summary>
        public int code, line;
        public string file;

        public CompileError(int errCode, string fileName, int lineNo) : base(errorLookup.compileErrors[errCode])
        {
            code = errCode;
            file = fileName;
            line = lineNo;
        }

        public override string ToString()
        {
            return String.Format("{0}, line {1}: {2}", file, line, Message);
        }
    }

    /// <summary>
    /// Turns a source file into code for the VM (Statement.code) and creates its FuncDef and
    /// ClassDef entries. A file is read in two passes: the first declares its imports, functions,
    /// classes and globals, so that the second can compile the function bodies in any order.
    /// </summary>
    public class Compiler
    {
        // compile error codes, as indexes into errorLookup.compileErrors
        public const int ERR_BADSTATEMENT = 1, ERR_IMPORTERROR = 2, ERR_INCLASS = 3, ERR_IDALREADYDEFINED = 4, ERR_NOSUPERCLASS = 5,
            ERR_INFUNCTION = 6, ERR_FUNCTIONALREADYDEFINED = 7, ERR_ARGSYNTAXERROR = 8, ERR_BADMEMBERFUNCTION = 9, ERR_ELOUTOFCONTEXT = 10,
            ERR_STATEMENTOUTSIDEFUNC = 11, ERR_BREAKOUTSIDECONTROL = 12, ERR_CONTINUEOUTSIDECONTROL = 13, ERR_BADSWITCH = 14,
            ERR_EXOUTOFCONTEXT = 15, ERR_NEEDEXOPERAND = 16, ERR_GLOBALASSIGNMENT = 17, ERR_EXPECTINGBINARYOP = 18, ERR_EXPECTINGEXP = 19,
            ERR_BADUNOP = 20, ERR_UNMATCHEDENCLOSURE = 21, ERR_BADPARENS = 22, ERR_NOTLVALUE = 23, ERR_INDIRECTNOTLVALUE = 24,
            ERR_MODULELOADFAIL = 25, ERR_INDIRECTSYNTAX = 26, ERR_BADMODULENSSYNTAX = 27, ERR_BADMODULEACCESS = 28;

        /// <summary>
        /// Appended to an import name to form the file searched for, first beside the importing
        /// file and then in libDir.
        /// </summary>
        public const string EXT = ".pd";
        /// <summary>
        /// A module found here rather than beside its importer is compiled with isLib set, which
        /// lets pass-only functions become built-ins.
        /// </summary>
        public static string libDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib");

        /// <summary>
        /// kind is one of the KW.T_* categories. For T_KEYWORD, val is the index into
        /// KW.keywordStrs; for T_INT, it is the value itself; for identifiers, strings and floats,
        /// it is the KW.intern id of the text.
        /// </summary>
        public struct Token
        {
            public int kind, val, line;
        }

        /// <summary>
        /// The names a module declares, by token.
        /// </summary>
        public class Module
        {
            /// <summary>
            /// KW.intern id of the import name; the main module made by compileMain keeps 0 here.
            /// </summary>
            public int nameTok;
            /// <summary>
            /// Maps a function's name token to its funcID; funcs and classes share one namespace
            /// per module, checked in declareFunc and declareClass.
            /// </summary>
            public Dictionary<int, int> funcs = new Dictionary<int, int>();
            public Dictionary<int, int> classes = new Dictionary<int, int>();
            /// <summary>
            /// Name token of each import to its Module, so "mod.name" can be resolved while
            /// compiling.
            /// </summary>
            public Dictionary<int, Module> imports = new Dictionary<int, Module>();
        }

        /// <summary>
        /// Keyed by import name, so a module is compiled at most once per compileMain; compileMain
        /// clears it.
        /// </summary>
        public static Dictionary<string, Module> modules = new Dictionary<string, Module>();

        /// <summary>
        /// One enclosing loop: cont is the code address a continue jumps to, tryDepth the number of
        /// try levels open when the loop began, and breaks the jump operands to patch to the loop's
        /// end.
        /// </summary>
        class Loop
        {
            public int cont, tryDepth;
            public List<int> breaks = new List<int>();
        }

        List<Token> toks;
        /// <summary>
        /// Index into toks of the current token; pass 2 rewinds and moves it (tryStatement,
        /// leaveTries), so it is saved and restored around such moves.
        /// </summary>
        int p;
        string file, dir;
        int fileTok;
        /// <summary>
        /// True when the file came from libDir; only then does a pass-only body make a function
        /// FF_BUILTIN.
        /// </summary>
        bool isLib;
        Module mod;
        /// <summary>
        /// Each function declared in pass 1 with the token position just after its colon;
        /// compileFile compiles them in declaration order once declare() has finished.
        /// </summary>
        List<KeyValuePair<FuncDef, int>> bodies = new List<KeyValuePair<FuncDef, int>>();
        int selfTok = KW.intern("self");

        // the function being compiled
        FuncDef fd;
        /// <summary>
        /// Name token to stack slot: parameters take 1..paramCount, and locals made by newLocal
        /// follow them.
        /// </summary>
        Dictionary<int, int> locals;
        List<Loop> loops;
        // the finally block (its token position, or -1) of each try level around the code
        List<int> finallies;
        /// <summary>
        /// One finallies entry is pushed per open try level, so its count is the try nesting depth
        /// inside the current function.
        /// </summary>
        int tryDepth { get { return finallies.Count; } }
        /// <summary>
        /// Start index in code of the last load instruction that an assignment may rewrite into a
        /// store, or -1 when the last operand cannot be assigned to.
        /// </summary>
        int lastLoadPos;

        /// <summary>
        /// Shared by every file and function compiled, so positions recorded here are absolute
        /// addresses.
        /// </summary>
        static List<int> code { get { return Statement.code; } }

        /// <summary>
        /// Compiles the script at path, with what it imports, and returns the id of its main().
        /// </summary>
        public static int compileMain(string path)
        {
            // Clearing the cache makes a second compileMain recompile every import instead of
            // reusing modules from an earlier run.
            modules.Clear();
            Module m = new Module();
            // The main file is never a library file and is not entered in modules.
            new Compiler().compileFile(path, m, false);
            int fid;
            if (!m.funcs.TryGetValue(KW.tokenFromStr("main"), out fid))
                throw new CompileError(ERR_BADSTATEMENT, path, 1);
            return fid;
        }

        static Module load(string name, string fromDir, string file, int line)
        {
            Module m;
            // A module that is still being compiled is returned as is, so a repeated or circular
            // import gets the same partly filled Module.
            if (modules.TryGetValue(name, out m))
                return m;
            string path = Path.Combine(fromDir, name + EXT);
            // A file beside the importer takes precedence; only when it is missing is libDir
            // tried, and that module counts as a library.
            bool lib = !File.Exists(path);
            if (lib)
                path = Path.Combine(libDir, name + EXT);
            // When neither path exists, the error points at the import line in the importing file.
            if (!File.Exists(path))
                throw new CompileError(ERR_MODULELOADFAIL, file, line);
            m = new Module { nameTok = KW.intern(name) };
            // Registered before compiling so that imports reached while compiling it find this
            // Module in the cache.
            modules[name] = m;
            // A new Compiler is needed because toks, p and the other fields describe one file at a
            // time.
            new Compiler().compileFile(path, m, lib);
            return m;
        }

        void compileFile(string path, Module m, bool lib)
        {
            file = path;
            // Stored as an absolute directory, so imports of this file resolve beside it whatever
            // the working directory.
            dir = Path.GetDirectoryName(Path.GetFullPath(path));
            fileTok = KW.intern(path);
            isLib = lib;
            mod = m;
            // Read with BiFunc's code page 437 encoding, so every byte maps to one char.
            toks = tokenize(File.ReadAllText(path, BiFunc.codePage437));
            p = 0;
            declare();
            // Bodies run only after declare(), so a body can call functions and classes declared
            // later in the file.
            foreach (KeyValuePair<FuncDef, int> b in bodies)
                compileBody(b.Key, b.Value);
        }

        // ---------------------------------------------------------------- tokenizer

        List<Token> tokenize(string src)
        {
            // Produces Python-style tokens: INDENT and DEDENT at the start of logical lines,
            // NEWLINE at their end, and no line structure at all inside (), [] or {}.
            List<Token> t = new List<Token>();
            // Column widths of the open indentation levels, with 0 always at the bottom.
            Stack<int> indents = new Stack<int>();
            indents.Push(0);
            Stack<int> opened = new Stack<int>(); // lines of the open brackets
            // depth is the number of open brackets; while it is above 0, newlines emit nothing and
            // indentation is not measured.
            int i = 0, line = 1, depth = 0;
            bool lineStart = true;
            while (i < src.Length)
            {
                char c = src[i];
                // Indentation is measured only at the start of a logical line outside brackets.
                if (lineStart && depth == 0)
                {
                    int col = 0;
                    while (i < src.Length && (src[i] == ' ' || src[i] == '\t'))
                        col += src[i++] == '\t' ? 8 - col % 8 : 1;
                    if (i >= src.Length)
                        break;
                    // Blank and comment-only lines produce no tokens and leave the indentation
                    // levels unchanged; a "\r\n" ending is skipped up to its '\n'.
                    if (src[i] == '\n' || src[i] == '\r' || src[i] == '#')
                    { // blank or comment line
                        while (i < src.Length && src[i] != '\n')
                            i++;
                        i++;
                        line++;
                        continue;
                    }
                    lineStart = false;
                    // A deeper line opens exactly one level, whatever the extra width.
                    if (col > indents.Peek())
                    {
                        indents.Push(col);
                        t.Add(new Token { kind = KW.T_INDENT, line = line });
                    }
                    // A shallower line closes one level per DEDENT, until the top width is not
                    // above col.
                    while (col < indents.Peek())
                    {
                        indents.Pop();
                        t.Add(new Token { kind = KW.T_DEDENT, line = line });
                    }
                    // The line must land on an existing level: with levels 0, 4, 8, a line at
                    // column 2 pops 8 and 4, then 0 differs from 2, so it fails.
                    if (col != indents.Peek())
                        throw new CompileError(ERR_BADSTATEMENT, file, line);
                    // Continue without consuming, so the first character is then read as a normal
                    // token with lineStart cleared.
                    continue;
                }
                if (c == '\n')
                {
                    // Inside brackets a newline only advances the line count, which joins the
                    // bracketed lines into one statement.
                    if (depth == 0)
                    {
                        t.Add(new Token { kind = KW.T_NEWLINE, line = line });
                        lineStart = true;
                    }
                    line++;
                    i++;
                }
                else if (c == ' ' || c == '\t' || c == '\r')
                    i++;
                else if (c == '#')
                {
                    while (i < src.Length && src[i] != '\n')
                        i++;
                }
                else if (c == '\\' && i + 1 < src.Length && (src[i + 1] == '\n' || src[i + 1] == '\r'))
                {
                    // A backslash before a line break joins the next line, skipping past the '\n'
                    // so that "\\\r\n" also works.
                    i = src.IndexOf('\n', i) + 1;
                    line++;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int s = i;
                    while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '_'))
                        i++;
                    string w = src.Substring(s, i - s);
                    // Only indexes between 1 and firstOperator count as word keywords; any other
                    // word becomes an interned identifier.
                    int k = Array.IndexOf(KW.keywordStrs, w);
                    if (k > 0 && k < KW.firstOperator)
                        t.Add(new Token { kind = KW.T_KEYWORD, val = k, line = line });
                    else
                        t.Add(new Token { kind = KW.T_IDENT, val = KW.intern(w), line = line });
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < src.Length && char.IsDigit(src[i + 1])))
                {
                    int s = i;
                    // Hex digits are parsed as 64-bit and cast to int, so 0xFFFFFFFF becomes -1.
                    if (c == '0' && i + 1 < src.Length && (src[i + 1] == 'x' || src[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < src.Length && Uri.IsHexDigit(src[i]))
                            i++;
                        t.Add(new Token { kind = KW.T_INT, val = (int)Convert.ToInt64(src.Substring(s + 2, i - s - 2), 16), line = line });
                        continue;
                    }
                    bool isFloat = false;
                    // Consumes digits, '.', 'e' or 'E', and a sign only right after 'e' or 'E';
                    // any non-digit marks a float, so "12" is an int and "1e-3" a float.
                    while (i < src.Length && (char.IsDigit(src[i]) || src[i] == '.' || src[i] == 'e' || src[i] == 'E'
                        || ((src[i] == '-' || src[i] == '+') && (src[i - 1] == 'e' || src[i - 1] == 'E'))))
                        isFloat |= !char.IsDigit(src[i++]);
                    string n = src.Substring(s, i - s);
                    if (isFloat)
                        t.Add(new Token { kind = KW.T_FLOAT, val = KW.intern(n), line = line });
                    else
                        t.Add(new Token { kind = KW.T_INT, val = (int)long.Parse(n), line = line });
                }
                else if (c == '"' || c == '\'')
                {
                    // Three equal quote characters open a triple-quoted string, which may span
                    // lines and must close with the same three.
                    bool triple = i + 2 < src.Length && src[i + 1] == c && src[i + 2] == c;
                    int startLine = line;
                    i += triple ? 3 : 1;
                    StringBuilder sb = new StringBuilder();
                    while (true)
                    {
                        // An unclosed string, or a single-quoted one reaching a newline, is
                        // reported at the line where it opened.
                        if (i >= src.Length || (!triple && src[i] == '\n'))
                            throw new CompileError(ERR_UNMATCHEDENCLOSURE, file, startLine);
                        char d = src[i++];
                        // For a simple string the matching quote ends it; for a triple string it
                        // must be followed by two more of the same quote.
                        if (d == c && (!triple || (i + 1 < src.Length && src[i] == c && src[i + 1] == c)))
                        {
                            i += triple ? 2 : 0;
                            break;
                        }
                        if (d == '\n')
                            line++;
                        // A lone backslash at the very end of the source is kept as a literal
                        // character.
                        if (d != '\\' || i >= src.Length)
                        {
                            sb.Append(d);
                            continue;
                        }
                        d = src[i++];
                        // \n, \r, \t and \0 map by position to newline, carriage return, tab and
                        // NUL.
                        int e = "nrt0".IndexOf(d);
                        if (e >= 0)
                            sb.Append("\n\r\t\0"[e]);
                        else if (d == 'x' && i + 2 <= src.Length)
                        {
                            sb.Append((char)Convert.ToInt32(src.Substring(i, 2), 16));
                            i += 2;
                        }
                        else if (d == '\n')
                            line++;
                        else
                            sb.Append(d);
                    }
                    // The token carries the opening line, so later errors point at the start of
                    // the string.
                    t.Add(new Token { kind = KW.T_STRING, val = KW.intern(sb.ToString()), line = startLine });
                }
                else
                {
                    int k = 0;
                    // Longest match first: three characters, then two, then one, searching only
                    // the operator part of keywordStrs, so a three-character operator wins over
                    // its shorter prefixes.
                    for (int len = 3; len > 0 && k == 0; len--)
                        if (i + len <= src.Length)
                        {
                            int f = Array.IndexOf(KW.keywordStrs, src.Substring(i, len), KW.firstOperator);
                            if (f > 0)
                            {
                                k = f;
                                i += len;
                            }
                        }
                    // A character that starts no token is an error on its line.
                    if (k == 0)
                        throw new CompileError(ERR_BADSTATEMENT, file, line);
                    // Openers push their line; closers pop one entry, so depth follows the nesting
                    // of brackets.
                    if (k == (int)K.K_LPAREN || k == (int)K.K_LBRACKET || k == (int)K.K_LBRACE)
                        opened.Push(line);
                    else if (k == (int)K.K_RPAREN || k == (int)K.K_RBRACKET || k == (int)K.K_RBRACE)
                    {
                        if (opened.Count == 0)
                            throw new CompileError(ERR_UNMATCHEDENCLOSURE, file, line);
                        opened.Pop();
                    }
                    depth = opened.Count;
                    t.Add(new Token { kind = KW.T_KEYWORD, val = k, line = line });
                }
            }
            // An unclosed bracket is reported at the line of the innermost one still open.
            if (depth != 0)
                throw new CompileError(ERR_UNMATCHEDENCLOSURE, file, opened.Peek());
            // Ensures the last statement ends with NEWLINE even when the file lacks a final
            // newline.
            if (t.Count > 0 && t[t.Count - 1].kind != KW.T_NEWLINE && t[t.Count - 1].kind != KW.T_DEDENT)
                t.Add(new Token { kind = KW.T_NEWLINE, line = line });
            // Closes every indentation level still open, so INDENT and DEDENT tokens always pair
            // up.
            for (; indents.Count > 1; indents.Pop())
                t.Add(new Token { kind = KW.T_DEDENT, line = line });
            // A T_EOF token ends every list, which stops declare() and skipBlock at the end of the
            // file.
            t.Add(new Token { kind = KW.T_EOF, line = line });
            return t;
        }

        // ---------------------------------------------------------------- token helpers

        Token cur { get { return toks[p]; } }
        /// <summary>
        /// ahead may be negative: simpleStatement uses -1 to look at the token just accepted.
        /// </summary>
        bool isKw(K k, int ahead = 0) { return toks[p + ahead].kind == KW.T_KEYWORD && toks[p + ahead].val == (int)k; }
        /// <summary>
        /// Consumes the token only when it is keyword k.
        /// </summary>
        bool accept(K k)
        {
            if (!isKw(k))
                return false;
            p++;
            return true;
        }
        void expect(K k, int err)
        {
            if (!accept(k))
                fail(err);
        }
        /// <summary>
        /// The error carries the line of the token at p, not of the statement's first token.
        /// </summary>
        void fail(int err) { throw new CompileError(err, file, cur.line); }
        int ident(int err)
        {
            if (cur.kind != KW.T_IDENT)
                fail(err);
            return toks[p++].val;
        }
        /// <summary>
        /// Leftover tokens on a line are reported as ERR_EXPECTINGBINARYOP; for example, "x = 1 2"
        /// fails at the 2.
        /// </summary>
        void endStatement()
        {
            if (cur.kind != KW.T_NEWLINE)
                fail(ERR_EXPECTINGBINARYOP);
            p++;
        }
        bool isAssignOp(int ahead = 0)
        {
            Token t = toks[p + ahead];
            return t.kind == KW.T_KEYWORD && (t.val == (int)K.K_ASSIGN || augOp(t.val) != 0);
        }
        /// <summary>
        /// Maps each augmented assignment to its binary operator and returns 0 for anything else,
        /// so a nonzero result also means "augmented".
        /// </summary>
        static int augOp(int k)
        {
            switch ((K)k)
            {
                case K.K_ADDASSIGN: return (int)K.K_ADD;
                case K.K_SUBASSIGN: return (int)K.K_SUB;
                case K.K_MULASSIGN: return (int)K.K_MUL;
                case K.K_DIVASSIGN: return (int)K.K_DIV;
                case K.K_MODASSIGN: return (int)K.K_MOD;
                case K.K_FLOORDIVASSIGN: return (int)K.K_FLOORDIV;
                case K.K_POWASSIGN: return (int)K.K_POW;
                case K.K_SHLASSIGN: return (int)K.K_SHL;
                case K.K_SHRASSIGN: return (int)K.K_SHR;
            }
            return 0;
        }

        /// <summary>
        /// A literal as a default value: (token kind, value) as FuncDef reads them.
        /// </summary>
        bool literal(out int kind, out int val)
        {
            // A minus sign is consumed first; when the function then returns false, that minus is
            // already consumed.
            bool neg = accept(K.K_SUB);
            Token t = cur;
            kind = t.kind;
            val = t.val;
            if (t.kind == KW.T_INT)
                val = neg ? -val : val;
            else if (t.kind == KW.T_FLOAT)
                val = neg ? KW.intern("-" + KW.str(val)) : val;
            else if (neg || !(t.kind == KW.T_STRING || t.kind == KW.T_KEYWORD && t.val <= (int)K.K_FALSE && t.val >= (int)K.K_NULL))
                return false;
            else if (t.kind == KW.T_KEYWORD && t.val != (int)K.K_NULL)
            { // True and False are the ints 1 and 0
                kind = KW.T_INT;
                val = t.val == (int)K.K_TRUE ? 1 : 0;
            }
            p++;
            return true;
        }

        /// <summary>
        /// The value type code FuncDef gives a literal's token kind: 1 string, 2 int, 3 float, 6 None.
        /// </summary>
        static int literalType(int kind)
        {
            // For example, a T_FLOAT default gives 3, and any non-literal kind (None's keyword)
            // gives 6.
            return kind == KW.T_STRING ? 1 : kind == KW.T_INT ? 2 : kind == KW.T_FLOAT ? 3 : 6;
        }

        static int addStatic(ClassDef cd, int name, int kind, int val)
        {
            // An existing name reuses its slot, so a repeated assignment overwrites the type and
            // default instead of adding a second entry.
            int i = cd.staticMemberVarNames.IndexOf(name);
            if (i < 0)
            {
                cd.staticMemberVarNames.Add(name);
                cd.staticMemberVarTypes.Add(0);
                cd.staticMemberDefaultValues.Add(0);
                // The new index is the old count; the count then grows by one to match the three
                // lists.
                i = cd.staticMemberVarCount++;
            }
            cd.staticMemberVarTypes[i] = literalType(kind);
            cd.staticMemberDefaultValues[i] = kind == KW.T_KEYWORD ? 0 : val;
            return i;
        }

        // ---------------------------------------------------------------- pass 1: declarations

        void declare()
        {
            // Walks the file's top level only; every function and class body is skipped by
            // declareFunc and declareClass.
            while (cur.kind != KW.T_EOF)
            {
                if (cur.kind == KW.T_NEWLINE)
                    p++;
                else if (accept(K.K_IMPORT))
                {
                    // Accepts "import a, b": each module is loaded, and so fully compiled, before
                    // this file's declarations continue.
                    do
                    {
                        int line = cur.line;
                        int n = ident(ERR_IMPORTERROR);
                        mod.imports[n] = load(KW.str(n), dir, file, line);
                    } while (accept(K.K_COMMA));
                    endStatement();
                }
                else if (isKw(K.K_DEF))
                    declareFunc(null, false);
                else if (accept(K.K_CLASS))
                    declareClass();
                else if (cur.kind == KW.T_STRING && toks[p + 1].kind == KW.T_NEWLINE)
                    p += 2; // docstring
                else if (cur.kind == KW.T_IDENT && isKw(K.K_ASSIGN, 1))
                {
                    // A top-level "name = literal" becomes a global: a static member of
                    // classDefs[0], where globalIndex looks names up.
                    int name = ident(0);
                    int kind, val;
                    p++;
                    // Only a single literal may follow, for example "x = -3"; an expression such
                    // as "x = 1 + 2" fails.
                    if (!literal(out kind, out val) || cur.kind != KW.T_NEWLINE)
                        fail(ERR_GLOBALASSIGNMENT);
                    addStatic(ClassDef.classDefs[0], name, kind, val);
                }
                else
                {
                    // Scans the rest of the line for "=" so that an assignment statement gets
                    // ERR_GLOBALASSIGNMENT instead of the generic error.
                    for (int q = p; toks[q].kind != KW.T_NEWLINE && toks[q].kind != KW.T_EOF; q++)
                        if (toks[q].kind == KW.T_KEYWORD && toks[q].val == (int)K.K_ASSIGN)
                            fail(ERR_GLOBALASSIGNMENT);
                    fail(ERR_STATEMENTOUTSIDEFUNC);
                }
            }
        }

        void declareFunc(ClassDef cd, bool isStatic)
        {
            // Called with p on "def"; the line is kept for the FuncDef and for duplicate-name
            // errors.
            int line = cur.line;
            p++;
            int name = ident(ERR_BADSTATEMENT);
            expect(K.K_LPAREN, ERR_ARGSYNTAXERROR);
            // defs holds two ints per parameter, kind then value; a parameter without a default
            // gets 0, 0.
            List<int> names = new List<int>(), defs = new List<int>();
            while (!accept(K.K_RPAREN))
            {
                names.Add(ident(ERR_ARGSYNTAXERROR));
                int kind = 0, val = 0;
                if (accept(K.K_ASSIGN) && !literal(out kind, out val))
                    fail(ERR_ARGSYNTAXERROR);
                defs.Add(kind);
                defs.Add(val);
                // A trailing comma is allowed: in "def f(a,):" the comma is taken and ")" then
                // ends the list.
                if (!isKw(K.K_RPAREN))
                    expect(K.K_COMMA, ERR_ARGSYNTAXERROR);
            }
            expect(K.K_COLON, ERR_BADSTATEMENT);
            // Free functions pass class id 0.
            FuncDef f = new FuncDef(fileTok, mod.nameTok, cd == null ? 0 : cd.classID, name, line, 0, names, defs);
            FuncDef.funcDefs.Add(f);
            if (cd == null)
            {
                // A function may not reuse the name of a function or class already declared in
                // this module.
                if (mod.funcs.ContainsKey(name) || mod.classes.ContainsKey(name))
                    throw new CompileError(ERR_FUNCTIONALREADYDEFINED, file, line);
                mod.funcs[name] = f.funcID;
            }
            else if (isStatic)
            {
                f.flags |= (int)FuncDef.FuncFlags.FF_STATIC;
                cd.staticMemberFuncNames.Add(name);
                cd.staticMemberFuncIDs.Add(f.funcID);
                cd.staticMemberFuncCount++;
            }
            else
            {
                // Member functions must take self as their first parameter, which is flagged
                // PF_THIS.
                if (names.Count == 0 || names[0] != selfTok)
                    throw new CompileError(ERR_BADMEMBERFUNCTION, file, line);
                f.paramFlags[0] |= (int)FuncDef.ParamFlags.PF_THIS;
                f.flags |= (int)FuncDef.FuncFlags.FF_MEMBER;
                // A method named __init__ marks both the function as constructor and its class as
                // having one.
                if (KW.str(name) == "__init__")
                {
                    f.flags |= (int)FuncDef.FuncFlags.FF_CONSTRUCTOR;
                    cd.flags |= (int)ClassDef.ClassFlags.CF_CONSTRUCTOR;
                }
                // A second def of the same name in this class also replaces the earlier id in the
                // same slot.
                int i = cd.memberFuncNames.IndexOf(name);
                if (i >= 0)
                    cd.memberFuncIDs[i] = f.funcID; // overrides the inherited one
                else
                {
                    cd.memberFuncNames.Add(name);
                    cd.memberFuncIDs.Add(f.funcID);
                    cd.memberFuncCount++;
                }
            }
            // Position just after the colon, where compileBody later resumes.
            int start = p;
            skipBlock(cd);
            // a library function whose body is only pass is a built-in, bound to its handler
            bool onlyPass = toks[start].kind == KW.T_NEWLINE && toks[start + 2].kind == KW.T_KEYWORD && toks[start + 2].val == (int)K.K_PASS && p == start + 5
                || toks[start].kind == KW.T_KEYWORD && toks[start].val == (int)K.K_PASS && p == start + 2;
            // The pass-only shapes are NEWLINE INDENT pass NEWLINE DEDENT (5 tokens) or "pass
            // NEWLINE" on the def line (2 tokens). In a non-library file such a body is compiled
            // like any other.
            if (isLib && onlyPass)
                f.flags |= (int)FuncDef.FuncFlags.FF_BUILTIN;
            else
                bodies.Add(new KeyValuePair<FuncDef, int>(f, start));
        }

        /// <summary>
        /// Skips a block; in a method, each self.NAME assigned there becomes a member variable.
        /// </summary>
        void skipBlock(ClassDef cd)
        {
            // depth counts the INDENTs minus DEDENTs seen inside the block.
            int depth = 0;
            // When the line ends after the colon, an indented block must follow.
            if (cur.kind == KW.T_NEWLINE && toks[p + 1].kind != KW.T_INDENT)
                fail(ERR_BADSTATEMENT);
            // The NEWLINE before an indented body is skipped; a body on the same line starts right
            // at its first token.
            p += cur.kind == KW.T_NEWLINE ? 1 : 0;
            // Stops after the first NEWLINE or DEDENT seen at depth 0: after "pass NEWLINE" for a
            // same-line body, or after the DEDENT that closes an indented one.
            do
            {
                Token t = toks[p++];
                if (t.kind == KW.T_EOF)
                    fail(ERR_BADSTATEMENT);
                if (t.kind == KW.T_INDENT)
                    depth++;
                else if (t.kind == KW.T_DEDENT)
                    depth--;
                else if (cd != null && t.kind == KW.T_IDENT && t.val == selfTok && isKw(K.K_DOT) && toks[p + 1].kind == KW.T_IDENT && isAssignOp(2)
                    && !cd.memberVarNames.Contains(toks[p + 1].val))
                {
                    cd.memberVarNames.Add(toks[p + 1].val);
                    cd.memberVarCount++;
                }
            } while (depth > 0 || toks[p - 1].kind != KW.T_NEWLINE && toks[p - 1].kind != KW.T_DEDENT);
        }

        void declareClass()
        {
            // Called with p on the class name, after "class" has been accepted.
            int line = cur.line;
            int name = ident(ERR_BADSTATEMENT);
            // 0 means no base class, which is also the result of "class A():".
            int baseTok = 0;
            if (accept(K.K_LPAREN))
            {
                if (!isKw(K.K_RPAREN))
                    baseTok = ident(ERR_NOSUPERCLASS);
                expect(K.K_RPAREN, ERR_BADPARENS);
            }
            expect(K.K_COLON, ERR_BADSTATEMENT);
            if (mod.classes.ContainsKey(name) || mod.funcs.ContainsKey(name))
                throw new CompileError(ERR_IDALREADYDEFINED, file, line);
            ClassDef cd = new ClassDef(fileTok, mod.nameTok, name, baseTok, line);
            // A named base that leaves derivedClassID at 0 is reported as a missing superclass.
            if (baseTok != 0 && cd.derivedClassID == 0)
                throw new CompileError(ERR_NOSUPERCLASS, file, line);
            ClassDef.classDefs.Add(cd);
            mod.classes[name] = cd.classID;
            // A class body must be an indented block, not a same-line body.
            if (cur.kind != KW.T_NEWLINE || toks[p + 1].kind != KW.T_INDENT)
                fail(ERR_BADSTATEMENT);
            p += 2;
            // Nested blocks are consumed by declareFunc's skipBlock, so the first DEDENT reached
            // here closes the class.
            while (cur.kind != KW.T_DEDENT)
            {
                if (cur.kind == KW.T_NEWLINE)
                    p++;
                else if (cur.kind == KW.T_STRING && toks[p + 1].kind == KW.T_NEWLINE)
                    p += 2;
                else if (accept(K.K_PASS))
                    endStatement();
                else if (isKw(K.K_CLASS))
                    fail(ERR_INCLASS);
                else if (isKw(K.K_DEF))
                    declareFunc(cd, false);
                else if (accept(K.K_AT))
                {
                    // "@staticmethod" must stand on its own line, directly followed by a def.
                    if (cur.kind != KW.T_IDENT || KW.str(cur.val) != "staticmethod")
                        fail(ERR_BADSTATEMENT);
                    p++;
                    endStatement();
                    if (!isKw(K.K_DEF))
                        fail(ERR_BADSTATEMENT);
                    declareFunc(cd, true);
                }
                else if (cur.kind == KW.T_IDENT && isKw(K.K_ASSIGN, 1))
                {
                    int n = ident(0);
                    int kind, val;
                    p++;
                    if (!literal(out kind, out val))
                        fail(ERR_GLOBALASSIGNMENT);
                    addStatic(cd, n, kind, val);
                    endStatement();
                }
                else
                    fail(ERR_BADSTATEMENT);
            }
            // Consumes the class's closing DEDENT.
            p++;
        }

        // ---------------------------------------------------------------- pass 2: code

        void emit(Statement.Op op, params int[] args)
        {
            // An instruction is its opcode followed by its operands, inline in code.
            code.Add((int)op);
            code.AddRange(args);
        }

        /// <summary>
        /// Returns the index of the target operand so that patch can fill it once the destination
        /// is known.
        /// </summary>
        int emitJump(Statement.Op op, int target = 0)
        {
            emit(op, target);
            return code.Count - 1;
        }

        /// <summary>
        /// Points the operand at code.Count, the address of the next instruction to be emitted.
        /// </summary>
        void patch(int at) { code[at] = code.Count; }

        /// <summary>
        /// Hidden temporaries pass name 0, so they get a slot and a localNames entry but cannot be
        /// found by name.
        /// </summary>
        int newLocal(int name)
        {
            fd.localNames.Add(name);
            // Slots continue after the parameters: with 2 parameters and no locals yet, the first
            // local gets 2 + 0 + 1 = 3.
            int slot = fd.paramCount + fd.localCount++ + 1;
            if (name != 0)
                locals[name] = slot;
            return slot;
        }

        int globalIndex(int name)
        {
            // -1 when the name is not a global.
            return ClassDef.classDefs[0].staticMemberVarNames.IndexOf(name);
        }

        void compileBody(FuncDef f, int start)
        {
            fd = f;
            p = start;
            locals = new Dictionary<int, int>();
            // Parameters occupy slots 1..paramCount in declaration order.
            for (int i = 0; i < f.paramCount; i++)
                locals[f.paramNames[i]] = i + 1;
            loops = new List<Loop>();
            finallies = new List<int>();
            f.entryPoint = code.Count;
            body();
            // Falling off the end of a body returns None.
            emit(Statement.Op.RETNONE);
            // exitPoint is one past the function's last instruction.
            f.exitPoint = code.Count;
        }

        void block()
        {
            expect(K.K_COLON, ERR_BADSTATEMENT);
            body();
        }

        /// <summary>
        /// Either one simple statement on the colon's line or an indented block of statements.
        /// </summary>
        void body()
        {
            if (cur.kind != KW.T_NEWLINE)
            {
                // A compound statement on the colon's line, such as "if x: while y:", is compiled
                // here as an expression and fails.
                simpleStatement();
                return;
            }
            p++;
            if (cur.kind != KW.T_INDENT)
                fail(ERR_BADSTATEMENT);
            p++;
            while (cur.kind != KW.T_DEDENT)
                statement();
            // Consumes the block's closing DEDENT.
            p++;
        }

        void statement()
        {
            if (cur.kind == KW.T_NEWLINE)
            {
                p++;
                return;
            }
            // Each statement in an indented block gets a LINE instruction with its source line
            // before its code; a same-line body gets none.
            emit(Statement.Op.LINE, cur.line);
            if (cur.kind != KW.T_KEYWORD)
            {
                simpleStatement();
                return;
            }
            switch ((K)cur.val)
            {
                case K.K_IF: ifStatement(); break;
                case K.K_WHILE: whileStatement(); break;
                case K.K_FOR: forStatement(); break;
                case K.K_SWITCH: switchStatement(); break;
                case K.K_TRY: tryStatement(); break;
                // Nested function and class definitions are rejected inside a body.
                case K.K_DEF: fail(ERR_INFUNCTION); break;
                case K.K_CLASS: fail(ERR_INCLASS); break;
                case K.K_ELIF: case K.K_ELSE: fail(ERR_ELOUTOFCONTEXT); break;
                case K.K_CASE: case K.K_DEFAULT: fail(ERR_BADSWITCH); break;
                case K.K_EXCEPT: case K.K_FINALLY: fail(ERR_EXOUTOFCONTEXT); break;
                default: simpleStatement(); break;
            }
        }

        void simpleStatement()
        {
            if (accept(K.K_PASS))
            {
            }
            else if (accept(K.K_BREAK) || accept(K.K_CONTINUE))
            {
                // The keyword was already consumed, so the previous token tells break from
                // continue.
                bool isBreak = isKw(K.K_BREAK, -1);
                if (loops.Count == 0)
                    fail(isBreak ? ERR_BREAKOUTSIDECONTROL : ERR_CONTINUEOUTSIDECONTROL);
                Loop l = loops[loops.Count - 1];
                // Emits ENDTRY and the finally code of every try level opened inside the loop, but
                // none of those outside it.
                leaveTries(l.tryDepth);
                if (isBreak)
                    l.breaks.Add(emitJump(Statement.Op.JMP));
                else
                    emit(Statement.Op.JMP, l.cont);
            }
            else if (accept(K.K_RETURN))
            {
                if (cur.kind == KW.T_NEWLINE)
                {
                    // A return leaves every try level of the function; the value, when present, is
                    // computed first, so finally blocks run after it.
                    leaveTries(0);
                    emit(Statement.Op.RETNONE);
                }
                else
                {
                    expr();
                    leaveTries(0);
                    emit(Statement.Op.RET);
                }
            }
            else if (accept(K.K_GLOBAL))
            {
                do
                {
                    int n = ident(ERR_BADSTATEMENT);
                    // forcedGlobal makes storeName and primary use the global even where a local
                    // of that name existed.
                    fd.forcedGlobal.Add(n);
                    // The name's slot is dropped from locals, so loadName then finds the global.
                    locals.Remove(n);
                    // A name that is not yet global gets a slot with a None default.
                    if (globalIndex(n) < 0)
                        addStatic(ClassDef.classDefs[0], n, KW.T_KEYWORD, 0);
                } while (accept(K.K_COMMA));
            }
            else if (accept(K.K_RAISE))
            {
                int kw = cur.val;
                // The operand must be one of the exception keywords from K_EXCEPTION to K_IOERROR.
                if (cur.kind != KW.T_KEYWORD || kw < (int)K.K_EXCEPTION || kw > (int)K.K_IOERROR)
                    fail(ERR_NEEDEXOPERAND);
                p++;
                // "raise E" and "raise E()" push None; "raise E(x)" pushes the value of x.
                if (accept(K.K_LPAREN) && !accept(K.K_RPAREN))
                {
                    expr();
                    expect(K.K_RPAREN, ERR_BADPARENS);
                }
                else
                    emit(Statement.Op.PUSHNONE);
                emit(Statement.Op.RAISE, kw);
            }
            else if (cur.kind == KW.T_IDENT && isAssignOp(1))
            { // name = value, name op= value
                int n = ident(0);
                // Skips the operator token; aug is 0 for a plain "=".
                int aug = augOp(toks[p++].val);
                if (aug != 0)
                {
                    // For "n += e": load n, evaluate e, apply the operator, then store the result
                    // below.
                    loadName(n);
                    expr();
                    emit(Statement.Op.BINOP, aug);
                }
                else
                    expr();
                // Storing to a name that is neither a local nor forced global creates a new local,
                // even when a global of that name exists.
                storeName(n);
            }
            else
            {
                // General case: the target is compiled as an expression first, then its last load
                // instruction is rewritten into a store.
                expr();
                if (isAssignOp())
                {
                    int aug = augOp(toks[p++].val);
                    int pos = lastLoadPos;
                    // The load must be the last instruction emitted: in "a + b = 1" the BINOP
                    // follows b's load, and a call leaves -1, so both fail.
                    if (pos < 0 || pos + Statement.opLength(code[pos]) != code.Count)
                        fail(ERR_NOTLVALUE);
                    Statement.Op op = (Statement.Op)code[pos];
                    // Only the load itself is removed; any object or key it reads is already on
                    // the stack.
                    List<int> load = code.GetRange(pos, code.Count - pos);
                    code.RemoveRange(pos, load.Count);
                    if (aug != 0)
                    {
                        // The operands pushed for the load are duplicated: 2 for INDEX (container
                        // and key), 1 for GETATTR (object), 0 for a name or static load. The load
                        // then reads the old value for the operator.
                        emit(Statement.Op.DUPN, op == Statement.Op.INDEX ? 2 : op == Statement.Op.GETATTR ? 1 : 0);
                        code.AddRange(load);
                        expr();
                        emit(Statement.Op.BINOP, aug);
                    }
                    else
                        expr();
                    // The copied operands (slot, index, name or class id) are reused unchanged by
                    // the store.
                    load[0] = (int)op + 1; // each store op follows its load op
                    code.AddRange(load);
                }
                else
                    emit(Statement.Op.POP);
            }
            endStatement();
        }

        void loadName(int n)
        {
            // Looks up locals, then globals; an unknown name compiles to PUSHERR 280 rather than
            // failing.
            int slot;
            if (locals.TryGetValue(n, out slot))
                emit(Statement.Op.LOADL, slot);
            else if (globalIndex(n) >= 0)
                emit(Statement.Op.LOADG, globalIndex(n));
            else
                emit(Statement.Op.PUSHERR, 280);
            // Each of these is a two-int instruction, so it starts two ints back.
            lastLoadPos = code.Count - 2;
        }

        void storeName(int n)
        {
            int slot;
            // A name declared global stores into its global slot; otherwise it gets a local slot,
            // made on first store.
            if (fd.forcedGlobal.Contains(n))
                emit(Statement.Op.STOREG, globalIndex(n));
            else
                emit(Statement.Op.STOREL, locals.TryGetValue(n, out slot) ? slot : newLocal(n));
        }

        void ifStatement()
        {
            List<int> ends = new List<int>();
            do
            {
                // Skips "if" or "elif".
                p++;
                expr();
                // JF skips this branch when the condition is false.
                int jf = emitJump(Statement.Op.JF);
                block();
                // A jump to the end is needed only when another branch follows.
                if (isKw(K.K_ELIF) || isKw(K.K_ELSE))
                    ends.Add(emitJump(Statement.Op.JMP));
                // The false jump lands after that jump, at the next elif test or at the else body.
                patch(jf);
            } while (isKw(K.K_ELIF));
            if (accept(K.K_ELSE))
                block();
            // Every branch that ran jumps here, past the else.
            foreach (int e in ends)
                patch(e);
        }

        void loopBody(int cont)
        {
            // The current try depth is recorded so that break and continue leave only the try
            // levels opened inside the loop.
            Loop l = new Loop { cont = cont, tryDepth = tryDepth };
            loops.Add(l);
            block();
            loops.RemoveAt(loops.Count - 1);
            // Jumps back to the loop top after the body.
            emit(Statement.Op.JMP, cont);
            // Break jumps land after the back jump, at the loop's exit.
            foreach (int b in l.breaks)
                patch(b);
        }

        void whileStatement()
        {
            p++;
            // top is the condition's first instruction, so each iteration and every continue test
            // it again.
            int top = code.Count;
            expr();
            int jf = emitJump(Statement.Op.JF);
            loopBody(top);
            // A false condition exits to just past the loop.
            patch(jf);
        }

        void forStatement()
        {
            p++;
            int n = ident(ERR_BADSTATEMENT);
            expect(K.K_IN, ERR_BADSTATEMENT);
            // The iterable is evaluated once; a hidden local holds the iterator made by ITER.
            expr();
            int it = newLocal(0);
            emit(Statement.Op.ITER, it);
            int top = code.Count;
            emit(Statement.Op.FORNEXT, it, 0);
            int end = code.Count - 1;
            storeName(n);
            loopBody(top);
            patch(end);
        }

        void switchStatement()
        {
            p++;
            expr();
            // The subject is evaluated once and kept in a hidden local for every case test.
            int subject = newLocal(0);
            emit(Statement.Op.STOREL, subject);
            expect(K.K_COLON, ERR_BADSWITCH);
            if (cur.kind != KW.T_NEWLINE || toks[p + 1].kind != KW.T_INDENT)
                fail(ERR_BADSWITCH);
            p += 2;
            List<int> ends = new List<int>();
            while (cur.kind != KW.T_DEDENT)
            {
                if (cur.kind == KW.T_NEWLINE)
                    p++;
                else if (accept(K.K_CASE))
                {
                    // For "case 1, 2:" each value is compared with == in order, and any match
                    // jumps to the body.
                    List<int> hits = new List<int>();
                    do
                    {
                        emit(Statement.Op.LOADL, subject);
                        expr();
                        emit(Statement.Op.BINOP, (int)K.K_EQ);
                        hits.Add(emitJump(Statement.Op.JT));
                    } while (accept(K.K_COMMA));
                    // When no value matches, the body is skipped and the next case is tested.
                    int skip = emitJump(Statement.Op.JMP);
                    foreach (int h in hits)
                        patch(h);
                    block();
                    // Each body ends with a jump to the end of the switch, so no case falls into
                    // the next.
                    ends.Add(emitJump(Statement.Op.JMP));
                    patch(skip);
                }
                else if (accept(K.K_DEFAULT))
                    block();
                else
                    fail(ERR_BADSWITCH);
            }
            // Consumes the switch's closing DEDENT.
            p++;
            foreach (int e in ends)
                patch(e);
        }

        /// <summary>
        /// try: body; except clauses; finally. An exception leaving the body or an except clause
        /// runs the finally block and is raised again; the normal path runs it once more, so the
        /// finally block is compiled twice, and once more where return, break or continue leaves
        /// the try.
        /// </summary>
        void tryStatement()
        {
            // start is the position of the try's colon; the first pass over the clauses only finds
            // where the finally block begins.
            int start = ++p;
            p++;
            skipBlock(null);
            while (accept(K.K_EXCEPT))
            {
                // Skips the colon of "except:" or the type and colon of "except E:".
                p += isKw(K.K_COLON) ? 1 : 2;
                skipBlock(null);
            }
            // fin is the position of the finally's colon, which block() expects, or -1 when there
            // is no finally.
            int fin = accept(K.K_FINALLY) ? p : -1;
            p = start;
            // TRY's operand is patched to the handler, where an exception raised in the body
            // arrives.
            int handler = emitJump(Statement.Op.TRY);
            // While the body is compiled, a return, break or continue inside it emits this finally
            // block.
            finallies.Add(fin);
            block();
            finallies.RemoveAt(tryDepth - 1);
            emit(Statement.Op.ENDTRY);
            // Each normal exit jumps to the second copy of the finally block at the end.
            List<int> normal = new List<int> { emitJump(Statement.Op.JMP) };
            patch(handler);
            // Hidden local that holds the caught exception until it is raised again.
            int saved = newLocal(0);
            emit(Statement.Op.EXCSAVE, saved);
            // A second TRY guards the except clauses, so an exception raised inside one goes to
            // the inExcept handler.
            int inExcept = emitJump(Statement.Op.TRY);
            finallies.Add(fin);
            while (accept(K.K_EXCEPT))
            {
                int next = -1;
                if (!isKw(K.K_COLON))
                {
                    int kw = cur.val;
                    if (cur.kind != KW.T_KEYWORD || kw < (int)K.K_EXCEPTION || kw > (int)K.K_IOERROR)
                        fail(ERR_NEEDEXOPERAND);
                    p++;
                    // The placeholder operand is patched to the next clause, so a clause for
                    // another exception type is skipped; a bare "except:" emits no test.
                    emit(Statement.Op.EXCEPT, kw, 0);
                    next = code.Count - 1;
                }
                block();
                // A clause that completes closes the guard and takes the normal path, and the
                // exception is not raised again.
                emit(Statement.Op.ENDTRY);
                normal.Add(emitJump(Statement.Op.JMP));
                if (next >= 0)
                    patch(next);
            }
            // Reached when no clause handled the exception: the guard is closed and the second
            // EXCSAVE is jumped over.
            finallies.RemoveAt(tryDepth - 1);
            emit(Statement.Op.ENDTRY);
            int noMatch = emitJump(Statement.Op.JMP);
            // An exception raised inside an except clause replaces the saved one.
            patch(inExcept);
            emit(Statement.Op.EXCSAVE, saved);
            patch(noMatch);
            // First copy of the finally block, on the exception path, followed by raising the
            // saved exception again.
            if (accept(K.K_FINALLY))
                block();
            emit(Statement.Op.RERAISE, saved);
            // Normal exits land after RERAISE.
            foreach (int n in normal)
                patch(n);
            if (fin >= 0)
            {
                // Second copy for the normal path; compiling again from fin leaves p after the
                // finally block, where the first copy also ended.
                p = fin;
                block();
            }
        }

        /// <summary>
        /// Leaves the try levels above depth, innermost first, running the finally block of each.
        /// </summary>
        void leaveTries(int depth)
        {
            // Each finally block is compiled by moving p to it, so p is restored afterwards.
            int at = p;
            List<int> outer = finallies;
            // For a return inside two nested tries with finally blocks this emits ENDTRY, the
            // inner finally, ENDTRY, the outer finally.
            for (int i = outer.Count - 1; i >= depth; i--)
            {
                emit(Statement.Op.ENDTRY);
                // Only the outer levels stay open while level i's finally is compiled, so a return
                // inside it does not run that block again.
                finallies = outer.GetRange(0, i);
                p = outer[i];
                // A level without a finally (-1) gets only its ENDTRY.
                if (p >= 0)
                    block();
            }
            finallies = outer;
            p = at;
        }

        // ---------------------------------------------------------------- expressions

        void expr()
        {
            andExpr();
            while (accept(K.K_OR))
            {
                // Short circuit: the jump's target is patched to just after the right operand's
                // code.
                int j = emitJump(Statement.Op.JTK);
                andExpr();
                patch(j);
            }
        }

        void andExpr()
        {
            notExpr();
            while (accept(K.K_AND))
            {
                int j = emitJump(Statement.Op.JFK);
                notExpr();
                patch(j);
            }
        }

        void notExpr()
        {
            // not binds looser than comparisons, so "not a == b" is not (a == b).
            if (accept(K.K_NOT))
            {
                notExpr();
                emit(Statement.Op.UNOP, (int)K.K_NOT);
            }
            else
                binary(0);
        }

        /// <summary>
        /// Binary precedence, loosest first; comparisons, in, is and the "not" of "not in" share
        /// one level, so "a &lt; b &lt; c" compiles as (a &lt; b) &lt; c.
        /// </summary>
        static readonly K[][] levels = {
            new[] { K.K_EQ, K.K_NE, K.K_LT, K.K_LE, K.K_GT, K.K_GE, K.K_IN, K.K_IS, K.K_NOT },
            new[] { K.K_BITOR }, new[] { K.K_BITXOR }, new[] { K.K_BITAND }, new[] { K.K_SHL, K.K_SHR },
            new[] { K.K_ADD, K.K_SUB }, new[] { K.K_MUL, K.K_DIV, K.K_FLOORDIV, K.K_MOD } };

        void binary(int level)
        {
            if (level == levels.Length)
            {
                unary();
                return;
            }
            // The left operand is parsed at the next tighter level, and the loop makes each level
            // left-associative: "a - b - c" is (a - b) - c.
            binary(level + 1);
            while (cur.kind == KW.T_KEYWORD && Array.IndexOf(levels[level], (K)cur.val) >= 0)
            {
                K op = (K)toks[p++].val;
                // "not in" becomes IN then NOT, and "is not" becomes IS then NOT.
                bool negate = op == K.K_NOT || (op == K.K_IS && accept(K.K_NOT));
                if (op == K.K_NOT)
                {
                    // A "not" after an operand must be followed by "in".
                    expect(K.K_IN, ERR_EXPECTINGBINARYOP);
                    op = K.K_IN;
                }
                binary(level + 1);
                emit(Statement.Op.BINOP, (int)op);
                if (negate)
                    emit(Statement.Op.UNOP, (int)K.K_NOT);
            }
        }

        void unary()
        {
            // Prefix -, + and ~ nest by recursion and apply after their operand.
            if (accept(K.K_SUB) || accept(K.K_ADD) || accept(K.K_BITNOT))
            {
                int op = toks[p - 1].val;
                unary();
                emit(Statement.Op.UNOP, op);
                return;
            }
            primary();
            // ** sits below every binary level and takes a unary right operand, so "2 ** 3 ** 2"
            // is 2 ** (3 ** 2) and "-2 ** 2" is -(2 ** 2).
            if (accept(K.K_POW))
            {
                unary();
                emit(Statement.Op.BINOP, (int)K.K_POW);
            }
        }

        /// <summary>
        /// What a name chain refers to: VALUE when it is already on the stack; otherwise something
        /// known while compiling, named by id or m, that is not yet pushed.
        /// </summary>
        enum Ref { VALUE, MODULE, CLASS, FUNC, INTRINSIC, UNKNOWN }

        int args()
        {
            // Arguments are pushed left to right, a trailing comma is allowed, and the count is
            // returned for the call instruction.
            int n = 0;
            while (!accept(K.K_RPAREN))
            {
                expr();
                n++;
                if (!isKw(K.K_RPAREN))
                    expect(K.K_COMMA, ERR_BADPARENS);
            }
            return n;
        }

        /// <summary>
        /// An operand with its calls, subscripts and member accesses. Names of modules, classes,
        /// functions and intrinsics are resolved here, while compiling.
        /// </summary>
        void primary()
        {
            // Cleared first, so only loads made by this operand can become assignment targets.
            lastLoadPos = -1;
            Ref r = Ref.VALUE;
            int id = 0;
            Module m = null;
            Token t = toks[p++];
            int slot;
            if (t.kind == KW.T_INT)
                emit(Statement.Op.PUSHINT, t.val);
            else if (t.kind == KW.T_FLOAT)
                emit(Statement.Op.PUSHFLT, t.val);
            else if (t.kind == KW.T_STRING)
            {
                string s = KW.str(t.val);
                // Adjacent string literals are joined while compiling: "a" "b" pushes "ab".
                while (cur.kind == KW.T_STRING)
                    s += KW.str(toks[p++].val);
                emit(Statement.Op.PUSHSTR, KW.intern(s));
            }
            else if (t.kind == KW.T_IDENT)
            {
                // Name lookup order: local (unless declared global), global, module function,
                // class, import, intrinsic, and otherwise UNKNOWN.
                if (locals.TryGetValue(t.val, out slot) && !fd.forcedGlobal.Contains(t.val))
                {
                    emit(Statement.Op.LOADL, slot);
                    lastLoadPos = code.Count - 2;
                }
                else if (globalIndex(t.val) >= 0)
                    loadName(t.val);
                else if (mod.funcs.TryGetValue(t.val, out id))
                    r = Ref.FUNC;
                else if (mod.classes.TryGetValue(t.val, out id))
                    r = Ref.CLASS;
                else if (mod.imports.TryGetValue(t.val, out m))
                    r = Ref.MODULE;
                else if ((id = Array.IndexOf(Statement.intrinsics, KW.str(t.val))) >= 0)
                    r = Ref.INTRINSIC;
                else
                    r = Ref.UNKNOWN;
            }
            else if (t.kind == KW.T_KEYWORD && t.val == (int)K.K_NULL)
                emit(Statement.Op.PUSHNONE);
            else if (t.kind == KW.T_KEYWORD && (t.val == (int)K.K_TRUE || t.val == (int)K.K_FALSE))
                emit(Statement.Op.PUSHINT, t.val == (int)K.K_TRUE ? 1 : 0);
            else if (t.kind == KW.T_KEYWORD && t.val == (int)K.K_LPAREN)
            {
                expr();
                expect(K.K_RPAREN, ERR_BADPARENS);
            }
            else if (t.kind == KW.T_KEYWORD && t.val == (int)K.K_LBRACKET)
            {
                int n = 0;
                // "[a, b]" pushes each element and emits MKLIST 2; a trailing comma is allowed.
                for (; !accept(K.K_RBRACKET); n++)
                {
                    expr();
                    if (!isKw(K.K_RBRACKET))
                        expect(K.K_COMMA, ERR_UNMATCHEDENCLOSURE);
                }
                emit(Statement.Op.MKLIST, n);
            }
            else if (t.kind == KW.T_KEYWORD && t.val == (int)K.K_LBRACE)
            {
                int n = 0;
                // Each entry pushes its key and then its value; MKDICT gets the number of pairs.
                for (; !accept(K.K_RBRACE); n++)
                {
                    expr();
                    expect(K.K_COLON, ERR_UNMATCHEDENCLOSURE);
                    expr();
                    if (!isKw(K.K_RBRACE))
                        expect(K.K_COMMA, ERR_UNMATCHEDENCLOSURE);
                }
                emit(Statement.Op.MKDICT, n);
            }
            else
            {
                // Steps back so the error reports the offending token's line; an operator token
                // gives ERR_BADUNOP.
                p--;
                fail(t.kind == KW.T_KEYWORD && t.val >= KW.firstOperator ? ERR_BADUNOP : ERR_EXPECTINGEXP);
            }

            // Postfix loop for ".", calls and subscripts, applied left to right.
            while (true)
            {
                if (accept(K.K_DOT))
                {
                    int name = ident(ERR_INDIRECTSYNTAX);
                    if (r == Ref.MODULE)
                    {
                        Module mm = m;
                        // "mod.name" is resolved statically: a function, a class or a nested
                        // import, and nothing is emitted.
                        if (mm.funcs.TryGetValue(name, out id))
                            r = Ref.FUNC;
                        else if (mm.classes.TryGetValue(name, out id))
                            r = Ref.CLASS;
                        else if (!mm.imports.TryGetValue(name, out m))
                            fail(ERR_BADMODULEACCESS);
                        continue;
                    }
                    if (r == Ref.CLASS)
                    {
                        ClassDef cd = ClassDef.classDefs[id];
                        int i;
                        if ((i = cd.staticMemberVarNames.IndexOf(name)) >= 0)
                        {
                            // LOADS is a three-int instruction, so it starts three ints back, and
                            // the static variable can be assigned to.
                            emit(Statement.Op.LOADS, id, i);
                            lastLoadPos = code.Count - 3;
                            r = Ref.VALUE;
                        }
                        else if ((i = cd.staticMemberFuncNames.IndexOf(name)) >= 0)
                        {
                            id = cd.staticMemberFuncIDs[i];
                            r = Ref.FUNC;
                        }
                        else if ((i = cd.memberFuncNames.IndexOf(name)) >= 0)
                        {
                            // A member function named through its class yields its function id, as
                            // a plain function would.
                            id = cd.memberFuncIDs[i];
                            r = Ref.FUNC;
                        }
                        else
                        {
                            emit(Statement.Op.PUSHERR, 262);
                            r = Ref.VALUE;
                        }
                        continue;
                    }
                    // Any other reference is pushed first; then ".name(args)" becomes CALLM and
                    // ".name" a GETATTR that can be assigned to.
                    value(r, id);
                    r = Ref.VALUE;
                    if (accept(K.K_LPAREN))
                        emit(Statement.Op.CALLM, name, args());
                    else
                    {
                        emit(Statement.Op.GETATTR, name);
                        lastLoadPos = code.Count - 2;
                    }
                }
                else if (accept(K.K_LPAREN))
                {
                    if (r == Ref.MODULE)
                        fail(ERR_BADMODULENSSYNTAX);
                    // The arguments are pushed even when the call target is UNKNOWN.
                    int n = args();
                    if (r == Ref.FUNC)
                        emit(Statement.Op.CALL, id, n);
                    else if (r == Ref.CLASS)
                        emit(Statement.Op.NEW, id, n);
                    else if (r == Ref.INTRINSIC)
                        emit(Statement.Op.INTRIN, id, n);
                    else if (r == Ref.UNKNOWN)
                        emit(Statement.Op.PUSHERR, 279);
                    else
                        emit(Statement.Op.CALLV, n);
                    r = Ref.VALUE;
                }
                else if (accept(K.K_LBRACKET))
                {
                    value(r, id);
                    r = Ref.VALUE;
                    bool slice = false;
                    // A slice always pushes start, stop and step, with None for each one omitted:
                    // "a[:2]" pushes None, 2, None, and "a[::2]" None, None, 2.
                    if (isKw(K.K_COLON))
                        emit(Statement.Op.PUSHNONE);
                    else
                        expr();
                    if (accept(K.K_COLON))
                    {
                        slice = true;
                        if (isKw(K.K_COLON) || isKw(K.K_RBRACKET))
                            emit(Statement.Op.PUSHNONE);
                        else
                            expr();
                        if (accept(K.K_COLON) && !isKw(K.K_RBRACKET))
                            expr();
                        else
                            emit(Statement.Op.PUSHNONE);
                    }
                    expect(K.K_RBRACKET, ERR_UNMATCHEDENCLOSURE);
                    emit(slice ? Statement.Op.SLICE : Statement.Op.INDEX);
                    // INDEX has no operand, so it starts one int back and can be assigned to; a
                    // slice cannot.
                    lastLoadPos = slice ? -1 : code.Count - 1;
                }
                else
                    break;
            }
            // A reference left at the end of the chain is turned into a value.
            value(r, id);
        }

        void value(Ref r, int id)
        {
            // A function used as a value pushes its id.
            if (r == Ref.FUNC)
                emit(Statement.Op.PUSHINT, id); // a function's value is its id
            else if (r == Ref.MODULE || r == Ref.CLASS)
                fail(ERR_BADMODULENSSYNTAX);
            else if (r != Ref.VALUE)
                emit(Statement.Op.PUSHERR, 280);
        }
    }
}
