/*
 * Implements the built-in functions that scripts call in the math, os, os.path, sys, struct and
 * datetime modules, each as a static handler with no parameters. A handler reads its arguments
 * from the shared interpreter stack at Statement.sp + 1, sp + 2 and, for path joining, further
 * slots, and leaves its result in Statement.rValue. initStdPDLibFuncs registers each handler under
 * a module and a name. A datetime value is a script instance whose member array holds the date
 * fields, a zone offset and a millisecond count from the start of 1900. The GET_INST/SET_INST
 * helpers reach that array through the static tInst, which must be set first, and getCurTZOffset
 * records the datetime class index, so it has to run before datetime_from_cnt builds an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelteTec {
    /// <summary>
    /// Has only static members: the argument and result helpers, the handlers, and the calendar
    /// arithmetic the datetime handlers share.
    /// </summary>
    public class STD {
        /// <summary>
        /// Instance whose member array GET_INST_* and SET_INST address. Handlers that take a
        /// datetime assign it from their first argument before reading fields. datetime_from_cnt
        /// points it at the instance it creates, so a SET_INST right after that call writes into
        /// the new instance.
        /// </summary>
        public static PDInst tInst = null;

        static public Register GET_R1() { return Statement.stack[Statement.sp + 1]; }
        static public Register GET_R2() { return Statement.stack[Statement.sp + 2]; }
        static public double GET_F1() { return Statement.stack[Statement.sp + 1].f; }
        static public double GET_F2() { return Statement.stack[Statement.sp + 2].f; }
        static public int GET_I1() { return Statement.stack[Statement.sp + 1].i; }
        static public int GET_I2() { return Statement.stack[Statement.sp + 2].i; }
        static public string GET_S1() { return Statement.stack[Statement.sp + 1].s; }
        static public string GET_S2() { return Statement.stack[Statement.sp + 2].s; }

        /// <summary>
        /// The (int) and (double) casts unbox vArr[n], so the slot must hold a boxed value of
        /// exactly that type; a boxed int read with GET_INST_F throws InvalidCastException.
        /// GET_INST_S uses as and gives null for a non-string.
        /// </summary>
        static public int GET_INST_I(int n) { return (int)tInst.vArr[n]; }
        static public double GET_INST_F(int n) { return (double)tInst.vArr[n]; }
        static public string GET_INST_S(int n) { return tInst.vArr[n] as string; }
        static public void SET_INST(int n, object v) { tInst.vArr[n] = v; }

        /// <summary>
        /// Each overload stores the handler's result in Statement.rValue; a later RETURN or rValue
        /// write in the same handler replaces it.
        /// </summary>
        static public void RETURN(int i) { Statement.rValue.setInt(i); }
        static public void RETURN(double f) { Statement.rValue.setFloat(f); }
        static public void RETURN(string s) { Statement.rValue.setString(s); }
        static public void RETURN(PDList l) { Statement.rValue.setList(l); }

        /// <summary>
        /// These convert the stack slot in place and only when its typeID matches (KW.tInt or
        /// KW.tFloat), so GET_F1/GET_I1 read the right field afterwards.
        /// </summary>
        static public void INT2FLOAT1() { if (Statement.stack[Statement.sp + 1].typeID == KW.tInt) Statement.stack[Statement.sp + 1].int2Float(); }
        static public void INT2FLOAT2() { if (Statement.stack[Statement.sp + 2].typeID == KW.tInt) Statement.stack[Statement.sp + 2].int2Float(); }
        static public void FLOAT2INT1() { if (Statement.stack[Statement.sp + 1].typeID == KW.tFloat) Statement.stack[Statement.sp + 1].float2Int(); }
        static public void FLOAT2INT2() { if (Statement.stack[Statement.sp + 2].typeID == KW.tFloat) Statement.stack[Statement.sp + 2].float2Int(); }

        /// <summary>
        /// Directory separator of the running platform, '\' on Windows and '/' elsewhere; the path
        /// handlers insert it and trim it.
        /// </summary>
        static public readonly char PATH_DELIM = Path.DirectorySeparatorChar;

        # region math
        /// <summary>
        /// Converting an int argument first means GET_F1 reads a valid float. The result is always
        /// a float, so ceil(2) returns 2.0 rather than an int; the other one-argument math handlers
        /// follow the same pattern.
        /// </summary>
        static public void math_ceil()
        {
            INT2FLOAT1();
            RETURN(Math.Ceiling(GET_F1()));
        }

        static public void math_floor()
        {
            INT2FLOAT1();
            RETURN(Math.Floor(GET_F1()));
        }

        static public void math_trunc()
        {
            INT2FLOAT1();
            RETURN(Math.Truncate(GET_F1()));
        }

        static public void math_fmod()
        {
            INT2FLOAT1();
            INT2FLOAT2();
            double a = GET_F1();
            double b = GET_F2();
            
            // C# % on doubles keeps the sign of the dividend: -7 % 3 gives -1 and 7 % -3 gives 1.
            // A zero divisor gives NaN.
            RETURN(a % b);            
        }

        /// <summary>
        /// Answers 1.0 for positive or negative infinity and 0.0 otherwise, as a float, not an int.
        /// </summary>
        static public void math_isinf()
        {
            RETURN((double.IsInfinity(GET_F1()))? 1.0 : 0.0);
        }

        static public void math_isnan()
        {
            RETURN((double.IsNaN(GET_F1()))? 1.0 : 0.0);
        }

        static public void math_exp()
        {
            INT2FLOAT1();
            RETURN(Math.Exp(GET_F1()));
        }

        /// <summary>
        /// Divisors of the erf series. Entry i is (2i + 1) times i! with alternating sign; for
        /// example, entry 3 is 7 * 6 = 42 with a minus. Index 0 belongs to the leading term a
        /// itself, and the loop never reads it.
        /// </summary>
        static public double[] erfFacConstants = {
            1, -3, 10, -42, 216,
            -1320, 9360, -75600, 685440, -6894720
        };

        /// <summary>
        /// Adds ten terms of a power series in a, each term being the previous power times a*a,
        /// divided by the next entry in erfFacConstants. The sum is then scaled by 2/sqrt(pi).
        /// </summary>
        static public void math_erf()
        {
            INT2FLOAT1();

            double a = GET_F1();
            double v = a;
            double z = a;

            // The loop starts at 1 because v already holds the first term. For a = 0.5 the terms
            // are 0.5, -0.041667, 0.003125, -0.000186, 0.000009 and smaller, summing to about
            // 0.461281. Scaling by 2/sqrt(pi) = 1.128379 then returns about 0.5205.
            for (int i = 1; i < 10; i++) {
                z = z * a * a;
                v = v + (z/erfFacConstants[i]);
            }

            a = v * 2 / Math.Sqrt(Math.PI);
            
            RETURN(a);
        }

        static public void math_log()
        {
            INT2FLOAT1();
            INT2FLOAT2();
            double a = GET_F1();
            double b = GET_F2();

            // Math.Log(a, b) takes b as the base, so log(8, 2) returns 3.
            RETURN(Math.Log(a, b));
        }

        static public void math_log10()
        {
            INT2FLOAT1();
            RETURN(Math.Log10(GET_F1()));
        }

        static public void math_sqrt()
        {
            INT2FLOAT1();
            RETURN(Math.Sqrt(GET_F1()));
        }

        /// <summary>
        /// Euclidean length of the two arguments; 3 and 4 give 5.0.
        /// </summary>
        static public void math_dist()
        {
            INT2FLOAT1();
            INT2FLOAT2();
            double a = GET_F1();
            double b = GET_F2();

            RETURN(Math.Sqrt(a*a + b*b));
        }

        static public void math_acos()
        {
            INT2FLOAT1();
            RETURN(Math.Acos(GET_F1()));
        }

        static public void math_asin()
        {
            INT2FLOAT1();
            RETURN(Math.Asin(GET_F1()));
        }

        static public void math_atan()
        {
            INT2FLOAT1();
            RETURN(Math.Atan(GET_F1()));
        }

        static public void math_atan2()
        {
            INT2FLOAT1();
            INT2FLOAT2();
            double a = GET_F1();
            double b = GET_F2();

            // The first argument is y and the second x, so (1, 1) gives pi/4 and (1, -1) gives
            // 3*pi/4.
            RETURN(Math.Atan2(a, b));
        }

        static public void math_cos()
        {
            INT2FLOAT1();
            RETURN(Math.Cos(GET_F1()));
        }

        static public void math_sin()
        {
            INT2FLOAT1();
            RETURN(Math.Sin(GET_F1()));
        }

        static public void math_tan()
        {
            INT2FLOAT1();
            RETURN(Math.Tan(GET_F1()));
        }

        static public void math_acosh()
        {
            INT2FLOAT1();
            double a = GET_F1();

            // Computes ln(a + sqrt(a*a - 1)). a = 1 gives 0, and any a below 1 gives NaN, through
            // either the square root or the logarithm.
            RETURN(Math.Log(a + Math.Sqrt(a * a - 1.0)));
        }

        static public void math_asinh()
        {
            INT2FLOAT1();
            double a = GET_F1();

            // Computes ln(a + sqrt(a*a + 1)); a = 0 gives 0.
            RETURN(Math.Log(a + Math.Sqrt(a * a + 1.0)));
        }

        static public void math_atanh()
        {
            INT2FLOAT1();
            double a = GET_F1();

            // Half of ln((1 + a) / (1 - a)). a = 1 divides by zero and gives +infinity, and |a|
            // above 1 makes the quotient negative, so the log is NaN.
            a = (1.0/2) * Math.Log((1 + a) / (1 - a));

            RETURN(a);
        }

        static public void math_cosh()
        {
            INT2FLOAT1();
            RETURN(Math.Cosh(GET_F1()));
        }

        static public void math_sinh()
        {
            INT2FLOAT1();
            RETURN(Math.Sinh(GET_F1()));
        }

        static public void math_tanh()
        {
            INT2FLOAT1();
            RETURN(Math.Tanh(GET_F1()));
        }

        static public void math_factorial()
        {
            INT2FLOAT1();

            double a = GET_F1();
            double r = 1.0;

            // Multiplies a, a - 1, a - 2 ... while the factor is at least 2, so anything below 2
            // returns 1.0. A fractional a still runs the loop: 4.5 gives 4.5 * 3.5 * 2.5 = 39.375.
            while (a >= 2.0) {
                r = r * a;
                --a;
            }

            RETURN(r);
        }

        static public void math_perm()
        {
            INT2FLOAT1();
            INT2FLOAT2();
            double a = GET_F1();
            double b = GET_F2();
            double r = 1.0;

            // b now holds the stopping point a - b, so the loop multiplies the top b factors.
            // perm(5, 2) stops at 3 and returns 5 * 4 = 20, and a second argument of 0 returns
            // 1.0.
            b = a - b;

            while (a > b) {
                r = r * a;
                --a;
            }

            RETURN(r);
        }

        static public void math_comb()
        {
            INT2FLOAT1();
            INT2FLOAT2();
            double a = GET_F1();
            double b = GET_F2();
            // The first loop builds a!/b! from the factors a down to b + 1, and the second divides
            // by q! with q = a - b. For comb(5, 2): 5 * 4 * 3 = 60, then 60 / 3 / 2 = 10.
            double q = a - b;
            double r = 1.0;

            while (a > b) {
                r = r * a;
                --a;
            }

            while (q >= 2.0) {
                r = r / q;
                --q;
            }

            RETURN(r);
        }

        #endregion
        #region os
        static public void os_chdir()
        {
            // Unlike mkdir or remove, this call has no try block, so a failure throws out of the
            // handler rather than giving a return code.
            Directory.SetCurrentDirectory(GET_S1());
        }

        static public void os_getcwd()
        {
            RETURN(Directory.GetCurrentDirectory());
        }

        static public void os_chmod()
        {
            string s = GET_S1();
            int m = GET_I2();

            try {
                // FileAttributes carries no permission bits apart from ReadOnly, so the mode only
                // toggles that flag. 0o644 (0x1A4) clears it and 0o444 (0x124) sets it.
                FileAttributes a = File.GetAttributes(s);

                // 0x80 is the owner's write bit, octal 200.
                if ((m & 0x80) == 0) {
                    a = a | FileAttributes.ReadOnly;
                }
                else {
                    a = a & ~FileAttributes.ReadOnly;
                }

                File.SetAttributes(s, a);

                RETURN(0);
            }
            catch {
                // 0 means success and 1 means any exception, such as a missing file; mkdir,
                // remove, rmdir and rename use the same convention.
                RETURN(1);
            }
        }

        static public void os_mkdir()
        {
            string s = GET_S1();

            try {
                // CreateDirectory also creates missing parent directories and does not fail when
                // the directory already exists, so both cases return 0.
                Directory.CreateDirectory(s);
                RETURN(0);
            }
            catch {
                RETURN(1);
            }
        }

        static public void os_listdir()
        {
            string d = GET_S1();
            PDList l = new PDList();
            string s;

            try {
                foreach (string a in Directory.EnumerateFileSystemEntries(d)) {
                    if (a != "." && a != "..") {
                        s = a;

                        // EnumerateFileSystemEntries yields paths joined to d, such as
                        // 'data/a.txt' for d = 'data'. Removing the d prefix and any leading
                        // separators leaves the entry name 'a.txt'.
                        if (s.StartsWith(d)) {
                            s = s.Substring(d.Length).TrimStart(PATH_DELIM);
                        }

                        l.append(s);
                    }
                }
            }
            catch {
            }

            // Because the catch is empty, an unreadable or missing directory returns the entries
            // gathered before the exception, usually an empty list, rather than an error.
            RETURN(l);
        }
        
        /// <summary>
        /// Visits pt and the directories found below it, adding one [path, dirs, files] list per
        /// visited directory. list1 holds the paths still to visit. A nonzero bt takes the next one
        /// from the front (breadth-first), and zero takes it from the back (depth-first). The
        /// do-while always visits the root once, so a missing root yields a single entry with empty
        /// lists.
        /// </summary>
        static public void os_walk()
        {
            string pt = GET_S1();
            int bt = GET_I2();
            List<string> list1 = new List<string>();
            PDList tuple1 = new PDList();

            list1.Add(pt);

            do {
                string parentPath;

                if (bt != 0) {
                    parentPath = list1[0];
                    list1.RemoveAt(0);
                }
                else {
                    // Taking the last entry makes list1 a stack. Subdirectories are pushed in
                    // listing order, so the last-listed one is walked first.
                    int c = list1.Count - 1;
                    parentPath = list1[c];
                    list1.RemoveAt(c);
                }

                PDList files = new PDList();
                PDList dirs = new PDList();
                
                try {
                    foreach (string a in Directory.EnumerateDirectories(parentPath)) {
                        if (a != "." && a != "..") {
                            string s = a;

                            if (s.StartsWith(parentPath)) {
                                // Same prefix stripping as listdir, leaving only the subdirectory
                                // name.
                                s = a.Substring(parentPath.Length).TrimStart(PATH_DELIM);
                            }

                            dirs.append(s);
                        }
                    }

                    foreach (string a in Directory.EnumerateFiles(parentPath)) {
                        string s = a;

                        if (s.StartsWith(parentPath)) {
                            s = a.Substring(parentPath.Length).TrimStart(PATH_DELIM);
                        }

                        files.append(s);
                    }
                }
                catch {
                }

                // The entry is appended even when listing failed, holding whatever names were
                // gathered before the exception.
                PDList tuple2 = new PDList();
                tuple2.append(parentPath);
                tuple2.append(dirs);
                tuple2.append(files);
                tuple1.append(tuple2);

                for (int i = 0; i < dirs.len; i++) {
                    // Children are queued as parentPath + separator + name, so every path in the
                    // result starts with pt as given, relative or absolute.
                    list1.Add(parentPath + PATH_DELIM + (dirs.l[i] as string));
                }
            }
            while (list1.Count > 0);

            Statement.rValue.setList(tuple1);
        }


        static public void os_remove()
        {
            string s = GET_S1();

            try {
                // File.Delete does not throw when the file itself is missing (only when its
                // directory is), so removing an absent file returns 0.
                File.Delete(s);
                Statement.rValue.setInt(0);
            }
            catch {
                Statement.rValue.setInt(1);
            }
        }

            static public void os_unlink()
        {
            // Calls os_remove without moving the stack pointer, so the path is read from the same
            // slot.
            os_remove();
        }

            static public void os_rmdir()
        {
            string s = GET_S1();

            try {
                // Directory.Delete without the recursive flag throws for a non-empty directory,
                // which returns 1.
                Directory.Delete(s);
                Statement.rValue.setInt(0);
            }
            catch {
                Statement.rValue.setInt(1);
            }
        }

            static public void os_rename()
        {
            string a = GET_S1();
            string b = GET_S2();

            try {
                // Directory.Move throws when the destination already exists, which returns 1.
                Directory.Move(a, b);
                Statement.rValue.setInt(0);
            }
            catch {
                Statement.rValue.setInt(1);
            }
        }
        
        /// <summary>
        /// Unix epoch in UTC; stat and utime count seconds from it.
        /// </summary>
        static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Times are whole seconds counted from 1970. Fields with no counterpart are 0. If the call
        /// fails, the result is an empty dict.
        /// </summary>
        static public void os_stat()
        {
            string s = GET_S1();
            PDDict d = new PDDict();

            try {
                // The attributes decide which info class to build. A missing path throws here,
                // leaving the dict empty.
                if ((File.GetAttributes(s) & FileAttributes.Directory) != 0) {
                    System.IO.DirectoryInfo e = new DirectoryInfo(s);

                    // st_mode holds FileAttributes flags, not Unix permission bits, so a
                    // directory's value includes the Directory flag 0x10.
                    d.setValue("st_mode", (int)e.Attributes);
                    d.setValue("st_ino", 0);
                    d.setValue("st_dev", 0);
                    d.setValue("st_nlink", 0);
                    d.setValue("st_uid", 0);
                    d.setValue("st_gid", 0);
                    d.setValue("st_size", 0);
                    // Seconds since the epoch are cast to int, dropping the fraction.
                    d.setValue("st_atime", (int)(e.LastAccessTimeUtc - epoch).TotalSeconds);
                    d.setValue("st_mtime", (int)(e.LastWriteTimeUtc - epoch).TotalSeconds);
                    d.setValue("st_ctime", (int)(e.CreationTimeUtc - epoch).TotalSeconds);
                    d.setValue("st_rdev", 0);
                }
                else {
                    System.IO.FileInfo f = new System.IO.FileInfo(s);

                    d.setValue("st_mode", (int)f.Attributes);
                    d.setValue("st_ino", 0);
                    d.setValue("st_dev", 0);
                    d.setValue("st_nlink", 0);
                    d.setValue("st_uid", 0);
                    d.setValue("st_gid", 0);
                    // The size is stored as a double, so lengths above the int range are kept;
                    // directories report 0.
                    d.setValue("st_size", (double)f.Length);
                    d.setValue("st_atime", (int)(f.LastAccessTimeUtc - epoch).TotalSeconds);
                    d.setValue("st_mtime", (int)(f.LastWriteTimeUtc - epoch).TotalSeconds);
                    d.setValue("st_ctime", (int)(f.CreationTimeUtc - epoch).TotalSeconds);
                    d.setValue("st_rdev", 0);
                }
            }
            catch {
            }            

            Statement.rValue.setDict(d);
        }

        /// <summary>
        /// Sets a file's access and modification times from [atime, mtime] in seconds since 1970,
        /// or to the current time when times is None.
        /// </summary>
        static public void os_utime()
        {
            string s = GET_S1();
            PDList t = GET_R2().asList();

            File.SetLastAccessTimeUtc(s, t == null ? DateTime.UtcNow : epoch.AddSeconds(Convert.ToDouble(t.getValue(0))));
            File.SetLastWriteTimeUtc(s, t == null ? DateTime.UtcNow : epoch.AddSeconds(Convert.ToDouble(t.getValue(1))));
        }

        static public void os_getenv()
        {
            string v = Environment.GetEnvironmentVariable(GET_S1());

            // An unset variable returns the second argument register unchanged, so getenv('X',
            // None) falls back to None.
            if (v == null) {
                Register d = GET_R2();

                Statement.rValue.set(d);
                return;
            }

            Statement.rValue.setString(v);
        }

        #region os.path
            
        /// <summary>
        /// Collapses doubled separators, '.' segments and 'name/..' pairs, then drops one trailing
        /// separator or a trailing '/.'. Each edit restarts the scan, so removing a pair can create
        /// a doubled separator that the next pass collapses.
        /// </summary>
        static public void os_path_normpath()
        {
            string p = GET_S1();
                        
            // On Windows '/' becomes '\'. Where both separator chars are '/', backslashes are left
            // alone.
            p = p.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            // Empty input comes back as an empty string.
            if (p.Length == 0) { 
                Statement.rValue.setString(p); 
                return; 
            }

            bool f;
            string delim = new string(PATH_DELIM, 1);
            
            // f records an edit in the current pass; the loop ends after a full pass with no edit.
            do {
                f = false;

                int start = 0;
                int i;

                // Scanning from 1 to Length - 2 keeps p[i + 1] in range and never examines index
                // 0, so a leading pair such as '//a' is kept.
                for (i = 1; i < p.Length - 1; i++) {
                    if (p[i] == PATH_DELIM) {
                        // 'a//b' becomes 'a/b' by dropping the second separator.
                        if (p[i + 1] == PATH_DELIM) {
                            p = p.Substring(0, i) + p.Substring(i + 1);
                            f = true;
                            break;
                        }

                        // start is the index where the current segment begins, and it stays 0
                        // until a separator has been passed. So a '.' or '..' right after the
                        // first separator is kept: 'a/../c' comes back unchanged.
                        if (start != 0 && p[i + 1] == '.' && (i + 2) < p.Length) {
                            // For 'a/b/./c', the '/.' at the separator before the dot is cut,
                            // giving 'a/b/c'.
                            if (p[i + 2] == PATH_DELIM) {
                                p = p.Substring(0, i) + p.Substring(i + 2);
                                f = true;
                                break;
                            }

                            if (p[i + 2] == '.') {
                                if (i > start) {
                                    // A '..' after the separator removes the previous segment
                                    // along with it. 'a/b/../c' keeps 'a/' and '/c', giving
                                    // 'a//c', which the next pass turns into 'a/c'.
                                    p = p.Substring(0, start) + p.Substring(i + 3);
                                    f = true;
                                    break;
                                }

                                i += 2;
                            }
                        }
                        else {
                            // Otherwise the next segment begins just after this separator.
                            start = i + 1;
                        }
                    }
                }
            }
            while (f);

           // One trailing separator is dropped unless the path is only the root: 'a/b/' becomes
           // 'a/b' and '/' stays.
           if (p.EndsWith(delim) && 1 < p.Length) {
                p = p.Substring(0, p.Length - 1);
            }
            else if (3 <= p.Length && p.EndsWith(PATH_DELIM + ".")) {
                p = p.Substring(0, p.Length - 2);
            }

           Statement.rValue.setString(p);
        }

        static public void os_path_isabs()
        {
            string s = GET_S1();

            // A leading '/' or '\' counts as absolute regardless of platform, so '\tmp' gives 1 on
            // Linux too.
            if ((s != "") && ((s[0] == '/') || (s[0] == '\\'))) {
                Statement.rValue.setInt(1);
                return;
            }

            // Otherwise only a drive letter followed by a colon and a separator counts: 'C:\x' and
            // 'c:/' give 1, while 'C:' and 'C:x' give 0.
            if (s.Length >= 3) {
                char d = s[0];

                if (s[1] == ':') {
                    if ((s[2] == '/') || (s[2] == '\\')) {
                        if (((d >= 'A') && (d <= 'Z')) || ((d >= 'a') && (d <= 'z'))) {
                            Statement.rValue.setInt(1);
                            return;
                        }
                    }
                }
            }

            Statement.rValue.setInt(0);            
        }

        static public void os_path_abspath()
        {
            GET_S1();
            // normpath reads slot 1 and leaves the normalized string in rValue. It is copied to p
            // before isabs overwrites rValue with its 0 or 1.
            os_path_normpath();
            string p = Statement.rValue.s;

            Statement.rValue.setString(p);
            // os_path_isabs reads slot 1, so the test is made on the argument as given rather than
            // on p.
            os_path_isabs();

            if (Statement.rValue.i != 0) {
                Statement.rValue.setString(p);
                return;
            }

            // A relative path is appended to the working directory without another normalization;
            // with working directory '/home/u', 'a//b' gives '/home/u/a/b'.
            string resolvedPath = Directory.GetCurrentDirectory() + PATH_DELIM + p;

            Statement.rValue.setString(resolvedPath);
        }

        static public void os_path_basename()
        {
            string p = GET_S1();
            string pt = p;
            int fl = p.Length - 1;
            
            // Either separator char ends the name on any platform: 'a/b.txt' and 'a\b.txt' both
            // give 'b.txt'. A trailing separator gives '', and a string with no separator is
            // returned whole.
            for (int i = fl; i >= 0; i--) {
                if ((pt[i] == '/') || (pt[i] == '\\')) {
                    Statement.rValue.setString(pt.Substring(i + 1));
                    return;
                }
            }

            Statement.rValue.setString(p);
        }
        
        static public void os_path_dirname()
        {
            string p = GET_S1();
            int fl = p.Length - 1;
            
            for (int i = fl; i >= 0; i--) {
                if ((p[i] == '/') || (p[i] == '\\')) {
                    // 'a/b/c' gives 'a/b'. '/a' gives '' because the separator is at index 0, and
                    // a string with no separator also gives ''.
                    Statement.rValue.setString(p.Substring(0, i));
                    return;
                }
            }        

            Statement.rValue.setString("");
        }

        /// <summary>
        /// Pairs dirname and basename from one scan: 'a/b' gives ['a', 'b'] and 'b' gives ['',
        /// 'b'].
        /// </summary>
        static public void os_path_split()
        {
            string p = GET_S1();
            PDList l = new PDList();
            string pt = p;
            int fl = p.Length - 1;
            
            for (int i = fl; i >= 0; i--) {
                if ((pt[i] == '/') || (pt[i] == '\\')) {
                    l.append(pt.Substring(0, i));
                    l.append(pt.Substring(i + 1));
                    Statement.rValue.setList(l);
                    return;
                }
            }

            l.append("");
            l.append(p);
            Statement.rValue.setList(l);
        }

        static public void os_path_splitext()
        {
            string p = GET_S1();
            PDList l = new PDList();
            string pt = p;
            int fl = p.Length - 1;
            
            for (int i = fl; i >= 0; i--) {
                // Splits at the last '.' anywhere in the string and drops the dot: 'a.tar.gz'
                // gives ['a.tar', 'gz'] and '.bashrc' gives ['', 'bashrc']. With no dot the
                // extension is ''.
                if (pt[i] == '.') {
                    l.append(pt.Substring(0, i));
                    l.append(pt.Substring(i + 1));
                    Statement.rValue.setList(l);
                    return;
                }
            }

            l.append(p);
            l.append("");
            Statement.rValue.setList(l);
        }

        /// <summary>
        /// Up to five more arguments are appended, each after a separator. The first argument whose
        /// typeID is not KW.tStr ends the list.
        /// </summary>
        static public void os_path_join()
        {
            string p = GET_S1();

            // Slots sp + 2 through sp + 6 are tried in order; join('a', 'b', 'c') gives 'a/b/c'
            // where '/' is the separator.
            for (int i = 2; i <= 6; i++) {
                if (Statement.stack[Statement.sp + i].typeID != KW.tStr) break;
                p = p + PATH_DELIM + Statement.stack[Statement.sp + i].s;
            }

            Statement.rValue.setString(p);
        }

        static public void os_path_exists()
        {
            string p = GET_S1();

            if (File.Exists(p) || Directory.Exists(p)) {
                Statement.rValue.setInt(1);
                return;
            }

            Statement.rValue.setInt(0);
        }

        static public void os_path_isfile()
        {
            if (File.Exists(GET_S1())) {
                Statement.rValue.setInt(1);
                return;
            }

            Statement.rValue.setInt(0);
        }

        static public void os_path_isdir()
        {
            if (Directory.Exists(GET_S1())) {
                Statement.rValue.setInt(1);
                return;
            }

            Statement.rValue.setInt(0);
        }

        static public void os_path_getsize()
        {
            string s = GET_S1();

            try {
                System.IO.FileInfo f = new System.IO.FileInfo(s);

                // FileInfo.Length throws for a missing file or a directory, and that case returns
                // 0. The long length is cast to int.
                Statement.rValue.setInt((int)(f.Length));
            }
            catch {
                Statement.rValue.setInt(0);
            }
        }
        #endregion

        #endregion
        #region sys
        /// <summary>
        /// Clears Statement.running and sets Statement.hasError before leaving the exit code in
        /// rValue; the handler itself returns normally.
        /// </summary>
        static public void sys_exit()
        {
            int c = GET_I1();
            Statement.hasError = 288;
            Statement.running = false;
            
            RETURN(c);
        }
        #endregion
        #region struct

        /// <summary>
        /// Turns the items of the list in slot 2 into bytes, following the format in slot 1.
        /// struct_calcsize reads slot 1 as well, so the format must still be there when it is
        /// called. The buffer gets exactly the calcsize length, and the result is returned as a
        /// string of one code page 437 character per byte.
        /// </summary>
        static public void struct_packItems()
        {
            string fmt = GET_S1();
            PDList pl = Statement.stack[Statement.sp + 2].asList();
            
            // calcsize reads the same format from slot 1 and reports the byte count in rValue.
            // That count sizes dest before the result string replaces rValue.
            struct_calcsize();
            byte[] dest = new byte[(int)(Statement.rValue.o)];
            
            int p = 0;
            int sl = pl.len;
            int s = 0;
            string ss;
            // msb stays false until a '>' or '!' appears in the format. While it is false,
            // multi-byte values keep BitConverter's order, which is the machine's byte order.
            bool msb = false;

            // m is the pending repeat count, built from digits. Each item decrements it, so it is
            // -1 after a single uncounted item, and the digit branch resets it to 0 before adding
            // digits.
            int m = 0;
            
            int fl = fmt.Length;
            // The loop also stops once every list item has been used, so codes after the last
            // item, such as a trailing 'x', are not visited. Their bytes stay 0 because a new byte
            // array starts zeroed.
            for (int i = 0; (i < fl) && (s < sl); i++) {
                char c = fmt[i];

                switch (c) {
                  case '<':
                    msb = false;
                    break;
                  case '>':
                  case '!':
                    msb = true;
                    break;

                  // alignment is not supported so treat as taking one full byte
                  case 'x':
                    dest[p++] = 0;
                    // Repeat counts work by stepping i back. With '3h', the digit sets m = 3, and
                    // the 'h' case then runs three times as m goes to 2, 1 and 0, stepping back
                    // only while m stays above 0.
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'c':
                    // Only the first character of the item is stored, cast straight to a byte.
                    dest[p++] = (byte)((pl.getValue(s++) as string)[0]);
                    if ((m -= 1) > 0) --i;
                    break;

                  // For 's' the count is a byte length, not a repeat count (none is 1). The string
                  // is copied up to the count, and the rest of the field is filled with zeros.
                  case 's':
                    ss = pl.getValue(s++) as string;
                    if (m <= 0) m = 1;
                    if (ss.Length > m) ss = ss.Substring(0, m);
                    Array.Copy(BiFunc.codePage437.GetBytes(ss), 0, dest, p, ss.Length);
                    p += ss.Length;
                    m -= ss.Length;

                    while (m-- > 0) {
                        dest[p++] = 0;
                    }

                    m = 0;
                    break;
                    
                  case '?':
                  case 'B':
                  case 'b':
                    // Only the low 8 bits are kept, so -1 and 255 both pack as 0xFF, and 300 packs
                    // as 0x2C.
                    dest[p++] = (byte)((int)(pl.getValue(s++)) & 0xff);
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'H':
                  case 'h':
                    // The int is narrowed to 16 bits first. On a little-endian machine 0x1234 is
                    // written as 34 12, and the swap below makes it 12 34 for '>'.
                    Array.Copy(BitConverter.GetBytes((Int16)(int)(pl.getValue(s++))), 0, dest, p, 2);

                    if (msb) {
                        byte t = dest[p];

                        dest[p] = dest[p + 1];
                        dest[p + 1] = t;
                    }

                    p += 2;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'N':
                  case 'I':
                  case 'L':
                  case 'l':
                  case 'i':
                  case 'n':
                    // Writes four bytes. With msb set, the outer and inner byte pairs are swapped
                    // to reverse the order, so on a little-endian machine 1 packs as 01 00 00 00,
                    // or 00 00 00 01 with '>'.
                    Array.Copy(BitConverter.GetBytes((int)(pl.getValue(s++))), 0, dest, p, 4);

                    if (msb) {
                        byte t;

                        t = dest[p];
                        dest[p] = dest[p + 3];
                        dest[p + 3] = t;

                        t = dest[p + 1];
                        dest[p + 1] = dest[p + 2];
                        dest[p + 2] = t;
                    }

                    p += 4;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'q':
                  case 'Q':
                    // The item is read as an int and widened to long, so the eight bytes carry its
                    // sign extension. The four swaps reverse all eight bytes.
                    Array.Copy(BitConverter.GetBytes((long)(int)(pl.getValue(s++))), 0, dest, p, 8);

                    if (msb) {
                        byte t;

                        t = dest[p];
                        dest[p] = dest[p + 7];
                        dest[p + 7] = t;

                        t = dest[p + 1];
                        dest[p + 1] = dest[p + 6];
                        dest[p + 6] = t;

                        t = dest[p + 2];
                        dest[p + 2] = dest[p + 5];
                        dest[p + 5] = t;

                        t = dest[p + 3];
                        dest[p + 3] = dest[p + 4];
                        dest[p + 4] = t;
                    }

                    p += 8;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'f':
                  case 'F':
                    // The item is read as a double and narrowed to a 4-byte float, so precision
                    // beyond float is lost.
                    Array.Copy(BitConverter.GetBytes((float)((double)(pl.getValue(s++)))), 0, dest, p, 4);

                    if (msb) {
                        byte t;

                        t = dest[p];
                        dest[p] = dest[p + 3];
                        dest[p + 3] = t;

                        t = dest[p + 1];
                        dest[p + 1] = dest[p + 2];
                        dest[p + 2] = t;
                    }

                    p += 4;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'D':
                  case 'd':
                    Array.Copy(BitConverter.GetBytes((double)(pl.getValue(s++))), 0, dest, p, 8);

                    if (msb) {
                        byte t;

                        t = dest[p];
                        dest[p] = dest[p + 7];
                        dest[p + 7] = t;

                        t = dest[p + 1];
                        dest[p + 1] = dest[p + 6];
                        dest[p + 6] = t;

                        t = dest[p + 2];
                        dest[p + 2] = dest[p + 5];
                        dest[p + 5] = t;

                        t = dest[p + 3];
                        dest[p + 3] = dest[p + 4];
                        dest[p + 4] = t;
                    }

                    p += 8;
                    if ((m -= 1) > 0) --i;
                    break;
                }

                // Digits are handled after the switch; '12s' gives m = 1, then 12, so the 's' case
                // copies up to 12 bytes.
                if ((c >= '0') && (c <= '9')) {
                    if (m <= 0) {
                        m = 0;
                    }

                    m = m * 10 + (c - '0');
                }
            }

            // Code page 437 maps each byte to one char, so the string has exactly dest.Length
            // chars, and struct_unpack turns it back into the same bytes.
            Statement.rValue.setString(BiFunc.codePage437.GetString(dest));
        }
        
        /// <summary>
        /// Reads the code page 437 bytes of the string in slot 2 and returns a list of values, one for each
        /// format item. Unpacking stops when the format ends or the input bytes run out.
        /// </summary>
        static public void struct_unpack()
        {
            string fmt = GET_S1();
            string srcs = GET_S2();
            PDList pl = Statement.stack[Statement.sp + 2].asList();

            struct_calcsize();
            int dl = (int)(Statement.rValue.o);

            // GetBytes returns a new array, so the in-place byte swaps below change only this
            // copy, never srcs.
            byte[] src = BiFunc.codePage437.GetBytes(srcs);
            int fl = fmt.Length;
            int sl = srcs.Length;
            int s = 0;
            PDList tl = new PDList();
            bool msb = false;

            int m = 0;

            // s counts the bytes consumed. sl is the string length, and each code page 437 char is
            // one byte, so the loop stops when all input is read; a format longer than the data
            // yields fewer items.
            for (int i = 0; (i < fl) && (s < sl); i++) {
                char c = fmt[i];

                switch (c) {
                  case '<':
                    msb = false;
                    break;
                  case '>':
                  case '!':
                    msb = true;
                    break;

                  // alignment is not supported so treat as taking one full byte
                  case 'x':
                    s++;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'c':
                    // The byte value is used directly as the char code, without the code page 437
                    // decoding that 's' uses, so byte 0x41 gives 'A'.
                    tl.append((((char)(src[s++])) + ""));
                    if ((m -= 1) > 0) --i;
                    break;

                  case 's':
                    if (m <= 0) m = 1;
                    tl.append(BiFunc.codePage437.GetString(src, s, m));
                    s += m;
                    m = 0;
                    break;

                  case '?':
                  case 'b':
                  case 'B':
                    // 'b' is signed and the others unsigned: byte 0xFF gives -1 for 'b' and 255
                    // for 'B' or '?'. Both branches end up as int through the conditional.
                    tl.append(c == 'b' ? (sbyte)src[s++] : (int)src[s++]);
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'h':
                  case 'H':
                    // With msb set, the two bytes are swapped in src before BitConverter reads
                    // them, so on a little-endian machine '>h' on bytes 12 34 gives 0x1234.
                    if (msb) {
                        byte t = src[s];

                        src[s] = src[s + 1];
                        src[s + 1] = t;
                    }

                    // 'H' reads unsigned values (0 to 65535) and 'h' signed ones; bytes FF FF give
                    // 65535 and -1.
                    tl.append(c == 'H' ? BitConverter.ToUInt16(src, s) : (int)BitConverter.ToInt16(src, s));

                    s += 2;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'i':
                  case 'n':
                  case 'N':
                  case 'I':
                  case 'l':
                  case 'L':
                    if (msb) {
                        byte t;

                        t = src[s];
                        src[s] = src[s + 3];
                        src[s + 3] = t;

                        t = src[s + 1];
                        src[s + 1] = src[s + 2];
                        src[s + 2] = t;
                    }

                    tl.append(BitConverter.ToInt32(src, s));

                    s += 4;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'q':
                  case 'Q':
                    if (msb) {
                        byte t;

                        t = src[s];
                        src[s] = src[s + 7];
                        src[s + 7] = t;

                        t = src[s + 1];
                        src[s + 1] = src[s + 6];
                        src[s + 6] = t;

                        t = src[s + 2];
                        src[s + 2] = src[s + 5];
                        src[s + 5] = t;

                        t = src[s + 3];
                        src[s + 3] = src[s + 4];
                        src[s + 4] = t;
                    }

                    // The 64-bit value is cast to int, so the list item is an int like the other
                    // integer codes.
                    tl.append((int)BitConverter.ToInt64(src, s));

                    s += 8;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'f':
                  case 'F':
                    if (msb) {
                        byte t;

                        t = src[s];
                        src[s] = src[s + 3];
                        src[s + 3] = t;

                        t = src[s + 1];
                        src[s + 1] = src[s + 2];
                        src[s + 2] = t;
                    }

                    // The 4-byte float is widened to double for the list.
                    tl.append((double)BitConverter.ToSingle(src, s));

                    s += 4;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'd':
                  case 'D':
                    if (msb) {
                        byte t;

                        t = src[s];
                        src[s] = src[s + 7];
                        src[s + 7] = t;

                        t = src[s + 1];
                        src[s + 1] = src[s + 6];
                        src[s + 6] = t;

                        t = src[s + 2];
                        src[s + 2] = src[s + 5];
                        src[s + 5] = t;

                        t = src[s + 3];
                        src[s + 3] = src[s + 4];
                        src[s + 4] = t;
                    }

                    tl.append(BitConverter.ToDouble(src, s));

                    s += 8;
                    if ((m -= 1) > 0) --i;
                    break;
                }

                if ((c >= '0') && (c <= '9')) {
                    if (m <= 0) {
                        m = 0;
                    }

                    m = m * 10 + (c - '0');
                }
            }

            Statement.rValue.setList(tl);
        }

        /// <summary>
        /// Adds up the byte size of each code: 1 for '?', 'B', 'b', 'c' and 'x'; 2 for 'H' and 'h';
        /// 4 for the int and float codes; 8 for 'Q', 'q', 'D' and 'd'. Order marks add nothing. For
        /// example, '&gt;2hi3s' gives 2*2 + 4 + 3 = 11.
        /// </summary>
        static public void struct_calcsize()
        {
            string fmt = GET_S1();

            int fl = fmt.Length;
            int total = 0;
            int m = 0;

            for (int i = 0; i < fl; i++) {
                char c = fmt[i];

                switch (c) {
                  // 's' adds its count as bytes, with no count meaning 1. It clears m without
                  // stepping back.
                  case 's':
                    if (m <= 0) m = 1;
                    total += m;
                    m = 0;
                    break;

                  case '?':
                  case 'B':
                  case 'b':
                  case 'c':
                  case 'x':
                    ++total;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'H':
                  case 'h':
                    total += 2;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'N':
                  case 'I':
                  case 'L':
                  case 'l':
                  case 'i':
                  case 'n':
                  case 'F':
                  case 'f':
                    total += 4;
                    if ((m -= 1) > 0) --i;
                    break;

                  case 'Q':
                  case 'q':
                  case 'D':
                  case 'd':
                    total += 8;
                    if ((m -= 1) > 0) --i;
                    break;
                }

                if ((c >= '0') && (c <= '9')) {
                    if (m <= 0) {
                        m = 0;
                    }

                    m = m * 10 + (c - '0');
                }
            }

            Statement.rValue.setInt(total);
        }

        #endregion
        #region datetime

        /// <summary>
        /// Length of a year in ms. A year counts as leap when year - 1900 is divisible by 4, which
        /// is the same as the year itself being divisible by 4, so 1900, 2000 and 2100 all get 366
        /// days.
        /// </summary>
        static public double msecPerYear(int year)
        {
            int y = year - 1900;
            int rv = 365;
            
            if ((y & 3) == 0) rv = 366; 

            return 86400000.0 * rv;
        }
        
        /// <summary>
        /// February follows the same every-fourth-year rule. Months 4, 6, 9 and 11, and any value
        /// outside 1 to 12, fall to the default of 30.
        /// </summary>
        static public int daysPerMonth(int year, int month)
        {
            int y = year - 1900;
            int rv;

            switch (month) {
              case 2:
                rv = ((y & 3) == 0)? 29 : 28;
                break;
              case 1:
              case 3:
              case 5:
              case 7:
              case 8:
              case 10:
              case 12:
                rv = 31;
                break;
              default:
                rv = 30;
                break;
            }

            return rv;
        }

        static public double msecPerMonth(int year, int month)
        {
            return 86400000.0 * daysPerMonth(year, month);
        }

        /// <summary>
        /// Ms from the start of 1900 to the first day of the given month. For 1970 and month 1 this
        /// is 70 years with 18 leap years: 25568 days, or 2,209,075,200,000 ms. Every Unix-time
        /// conversion here adds or subtracts this offset.
        /// </summary>
        static public double msecCumToYM(int year, int month)
        {
            double ms = 0.0;

            for (int y = 1900; y < year; y++) {
                ms += msecPerYear(y);
            }

            for (int m = 1; m < month; m++) {
                ms += msecPerMonth(year, m);
            }

            return ms;
        }

        /// <summary>
        /// Weekday shift from the start of 1900. Each 365-day year moves it by 1 and each 366-day
        /// year by 2, then the whole days of earlier months are added without reduction; callers
        /// take the result mod 7.
        /// </summary>
        static public int weekdayAdvance(int year, int month)
        {
            int rv = 0;

            for (int y = 1900; y < year; y++) {
                rv += ((y & 3) != 0)? 1 : 2;
            }

            for (int m = 1; m < month; m++) {
                rv += daysPerMonth(year, m);
            }
                        
            return rv;
        }

        static public double convertTimeT(DateTime t)
        {
            double r = msecCumToYM(1970, 1);
            DateTime e = new DateTime(1970, 1, 1, 0, 0, 0);

            // Ticks are 100 ns, so dividing by 10000 gives ms. DateTime subtraction ignores Kind,
            // so a UTC t is measured against the unspecified-kind 1970 value as if both were UTC.
            r = r + ((double)(t - e).Ticks) / 10000;

            return r;
        }

        static public double convertTimeT(int epoch)
        {
            double r = msecCumToYM(1970, 1);

            // Seconds become ms on top of the 1970 offset; epoch 86400 gives 2,209,075,200,000 +
            // 86,400,000.
            r = r + ((double)epoch) * 1000;

            return r;
        }

        /// <summary>
        /// Fills slot 8 of a datetime instance with its ms count from the start of 1900, built from
        /// slots 0-5 (year to second) and slot 6. Slot 6 holds microseconds: it is divided by 1000
        /// here, set from leftover ms times 1000 in datetime_from_cnt, and turned into ticks by
        /// multiplying by 10 in strftime.
        /// </summary>
        static public void datetime_datetime_synthDT()
        {
            tInst = GET_R1().asInst();
            int year = GET_INST_I(0);
            int month = GET_INST_I(1);
            int day = GET_INST_I(2);
            int hour = GET_INST_I(3);
            int minute = GET_INST_I(4);
            int second = GET_INST_I(5);
            double ms = GET_INST_F(6);

            // Slot 7 is the zone offset in ms. Anything but a double is replaced by 0.0, so later
            // GET_INST_F(7) calls can unbox it.
            if (tInst.vArr[7] is double) {
                SET_INST(7, GET_INST_F(7));
            }
            else {
                SET_INST(7, 0.0);
            }

            double cnt = msecCumToYM(year, month);
            // The offset in slot 7 is not applied here; timestamp subtracts it. Midnight at the
            // start of 1970 gives cnt = 2,209,075,200,000.
            cnt = cnt + (86400000.0 * (day - 1)) + (3600000.0 * hour) + (60000.0 * minute) + (1000.0 * second) + (ms / 1000);
            SET_INST(8, cnt);
        }

        /// <summary>
        /// Index in ClassDef.classDefs of the script's datetime class. It is 0 until getCurTZOffset
        /// looks it up, which is why utcnow and utcfromtimestamp call getCurTZOffset before
        /// datetime_from_cnt.
        /// </summary>
        static public int dtIndex = 0;

        /// <summary>
        /// Turns a ms count from the start of 1900 into a new datetime instance with all nine slots
        /// set.
        /// </summary>
        static public PDInst datetime_from_cnt(double cnt)
        {
            PDInst rv = new PDInst(ClassDef.classDefs[dtIndex], null);
            rv.initMembers();
            double d = cnt;
            int year = 1900;
            int month = 1;
            int day = 1;
            int hour = 0;
            int minute = 0;
            int second = 0;

            // year++ runs once past the year that drove d negative, so the next line steps year
            // back and restores that year's ms; cnt = 0 ends with year 1900 and d = 0. The month
            // loop below works the same way.
            while (d >= 0) {
                d -= msecPerYear(year++);
            }

            d += msecPerYear(year = year - 1);

            while (d >= 0) {
                d -= msecPerMonth(year, month++);
            }

            d += msecPerMonth(year, month = month - 1);

            // For example, the 1970 offset + 90,061,500 leaves d = 90,061,500 in January 1970.
            // That gives day 2, hour 1, minute 1, second 1 and 500 ms, stored as 500,000 in slot
            // 6.
            day = (int)Math.Floor(d / 86400000) + 1;
            d -= (day - 1.0) * 86400000;

            hour = (int)Math.Floor(d / 3600000);
            d -= hour * 3600000.0;

            minute = (int)Math.Floor(d / 60000);
            d -= minute * 60000.0;

            second = (int)Math.Floor(d / 1000);
            d -= second * 1000.0;
            // tInst is pointed at the new instance so SET_INST fills it. It stays there after
            // return, and callers rely on that for their own SET_INST(7, ...).
            tInst = rv;
            SET_INST(0, year);
            SET_INST(1, month);
            SET_INST(2, day);
            SET_INST(3, hour);
            SET_INST(4, minute);
            SET_INST(5, second);
            SET_INST(6, d * 1000);
            SET_INST(7, 0.0);
            SET_INST(8, cnt);

            return rv;
        }

        /// <summary>
        /// The local UTC offset is computed on the first call and cached; later calls return the
        /// same value.
        /// </summary>
        static public bool firstCalcTZ = true;
        static public double curTZOffset = 1e50;

        static public double getCurTZOffset()
        {
            if (firstCalcTZ) {
                dtIndex = Statement.getClassFromToken("datetime");
                // Offset in ms for the current instant; +5:30 gives 19,800,000.
                curTZOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMilliseconds;
                firstCalcTZ = false;
            }

            return curTZOffset;
        }

        static public void datetime_datetime_now()
        {
            double timeZone = getCurTZOffset();
            int typeID = Statement.stack[Statement.sp + 1].typeID;

            // An int or float first argument gives the offset in hours and replaces the local one;
            // 5.5 becomes 19,800,000 ms. Any other argument type keeps the local offset.
            if ((typeID == KW.tInt) || (typeID == KW.tFloat)) {
                INT2FLOAT1();
                timeZone = GET_F1() * 3600000.0;
            }

            // The count is UTC now plus the offset, so the fields read as wall-clock time in that
            // zone.
            PDInst dt = datetime_from_cnt(convertTimeT(DateTime.UtcNow) + timeZone);

            // datetime_from_cnt left tInst on dt and zeroed slot 7, so this stores the offset in
            // the new instance for timestamp to subtract.
            SET_INST(7, timeZone);
            Statement.rValue.setInst(dt);
        }

        static public void datetime_datetime_utcnow()
        {
            double now = convertTimeT(DateTime.UtcNow);

            // Called only to set dtIndex. The offset it returns is not used, so slot 7 stays 0.0.
            getCurTZOffset();

            PDInst dt = datetime_from_cnt(now);

            Statement.rValue.setInst(dt);
        }

        static public void datetime_datetime_fromtimestamp()
        {
            // A float timestamp is converted to int so GET_I1 can read it; the result holds whole
            // seconds only.
            FLOAT2INT1();

            int epoch = GET_I1();
            double timeZone = getCurTZOffset();
            int typeID = Statement.stack[Statement.sp + 2].typeID;

            // Same optional hours offset as now, taken from the second argument.
            if ((typeID == KW.tInt) || (typeID == KW.tFloat)) {
                INT2FLOAT2();
                timeZone = GET_F2() * 3600000.0;
            }

            PDInst dt = datetime_from_cnt(convertTimeT(epoch) + timeZone);

            SET_INST(7, timeZone);
            Statement.rValue.setInst(dt);
        }

        static public void datetime_datetime_utcfromtimestamp()
        {
            FLOAT2INT1();

            // The count is built from the timestamp with no offset added.
            double timeZone = convertTimeT(GET_I1());

            getCurTZOffset();

            PDInst dt = datetime_from_cnt(timeZone);

            Statement.rValue.setInst(dt);
        }

        static public void datetime_datetime_timestamp()
        {
            tInst = GET_R1().asInst();

            // Removing the 1970 count and the zone offset leaves UTC ms since 1970. The int cast
            // drops partial seconds, so 90,061,500 ms gives 90061.
            double timeZone = GET_INST_F(8) - msecCumToYM(1970, 1) - GET_INST_F(7);

            Statement.rValue.setInt((int)(timeZone / 1000));
        }

        static public void datetime_datetime_weekday()
        {
            tInst = GET_R1().asInst();
            int year = GET_INST_I(0);
            int month = GET_INST_I(1);
            int day = GET_INST_I(2);
            // n counts days from the start of 1900 to this date, before reduction mod 7.
            int n = weekdayAdvance(year, month) + (day - 1);

            // At the start of 1970, weekdayAdvance gives 52 + 2*18 = 88, so n = 88 and (88 - 1) %
            // 7 = 3; four days later gives 0.
            Statement.rValue.setInt((n - 1) % 7);
        }

        static public void datetime_datetime_ctime()
        {
            tInst = GET_R1().asInst();
            int year = GET_INST_I(0);
            int month = GET_INST_I(1);
            int day = GET_INST_I(2);
            int hour = GET_INST_I(3);
            int minute = GET_INST_I(4);
            int second = GET_INST_I(5);
            // The DateTime constructor throws ArgumentOutOfRangeException for out-of-range fields,
            // such as month 13 or day 30 in February.
            DateTime d = new DateTime(year, month, day, hour, minute, second);
            
            // Day and month names come from the current culture, since no format provider is
            // given. Under an English culture the result looks like 'Thu Jan 01 00:00:00 1970'.
            Statement.rValue.setString(d.ToString("ddd MMM dd HH:mm:ss yyyy"));
        }

            /// <summary>
            /// Maps strftime codes to .NET custom DateTime format strings. '%f' becomes six
            /// fraction digits to match the microseconds added in strftime, and '%z' and '%Z' both
            /// map to K.
            /// </summary>
            static public Dictionary<string, string> replStrftime = new Dictionary<string, string> {
                { "%a", "ddd" },
                { "%A", "dddd" },
                { "%d", "dd" },
                { "%b", "MMM" },
                { "%B", "MMMM" },

                { "%m", "MM" },
                { "%y", "yy" },
                { "%Y", "yyyy" },

                { "%H", "HH" },
                { "%I", "hh" },
                { "%p", "tt" },

                { "%M", "mm" },
                { "%S", "ss" },
                { "%f", "ffffff" },

                { "%z", "K" },
                { "%Z", "K" }
            };
        
        static public void datetime_datetime_strftime()
        {
            tInst = GET_R1().asInst();
            string fmt = GET_S2();
            
            // The codes become DateTime.ToString format fields; everything else, and the '%' that
            // "%%" gives, is escaped so that it is copied as it is.
            StringBuilder sb = new StringBuilder();

            // For '%Y-%m': '%Y' gives 'yyyy' and skips its letter, '-' is escaped, and '%m' gives
            // 'MM', so the format is 'yyyy\-MM'. An unknown code such as '%j' is escaped one char
            // at a time and appears as '%j'.
            for (int i = 0; i < fmt.Length; i++) {
                string k = fmt.Substring(i, Math.Min(2, fmt.Length - i));

                if (replStrftime.ContainsKey(k)) {
                    sb.Append(replStrftime[k]);
                    i++;
                }
                else {
                    // For '%%' the index moves to the second '%', which is escaped; the loop's i++
                    // then moves past it.
                    sb.Append('\\').Append(fmt[k == "%%" ? ++i : i]);
                }
            }

            int year = GET_INST_I(0);
            int month = GET_INST_I(1);
            int day = GET_INST_I(2);
            int hour = GET_INST_I(3);
            int minute = GET_INST_I(4);
            int second = GET_INST_I(5);
            // Slot 6 microseconds times 10 gives ticks of 100 ns, which is what '%f' shows.
            System.DateTime d = new System.DateTime(year, month, day, hour, minute, second).AddTicks((long)(GET_INST_F(6) * 10));
            
            Statement.rValue.setString(d.ToString(sb.ToString()));
        }



        #endregion

        /// <summary>
        /// Binds each handler in this class to a module and a function name. Dotted names such as
        /// 'path.join' and 'datetime.now' are registered under their module, 'os' or 'datetime'.
        /// </summary>
        static public void initStdPDLibFuncs()
        {
            // math
            Statement.registerBIHandler("math", "ceil", math_ceil);
            Statement.registerBIHandler("math", "floor", math_floor);
            Statement.registerBIHandler("math", "trunc", math_trunc);
            Statement.registerBIHandler("math", "fmod", math_fmod);
            Statement.registerBIHandler("math", "isinf", math_isinf);
            Statement.registerBIHandler("math", "isnan", math_isnan);
            Statement.registerBIHandler("math", "exp", math_exp);
            Statement.registerBIHandler("math", "erf", math_erf);
            Statement.registerBIHandler("math", "log", math_log);
            Statement.registerBIHandler("math", "log10", math_log10);
            Statement.registerBIHandler("math", "sqrt", math_sqrt);
            Statement.registerBIHandler("math", "dist", math_dist);
            Statement.registerBIHandler("math", "acos", math_acos);
            Statement.registerBIHandler("math", "asin", math_asin);
            Statement.registerBIHandler("math", "atan", math_atan);
            Statement.registerBIHandler("math", "atan2", math_atan2);
            Statement.registerBIHandler("math", "cos", math_cos);
            Statement.registerBIHandler("math", "sin", math_sin);
            Statement.registerBIHandler("math", "tan", math_tan);
            Statement.registerBIHandler("math", "acosh", math_acosh);
            Statement.registerBIHandler("math", "asinh", math_asinh);
            Statement.registerBIHandler("math", "atanh", math_atanh);
            Statement.registerBIHandler("math", "cosh", math_cosh);
            Statement.registerBIHandler("math", "sinh", math_sinh);
            Statement.registerBIHandler("math", "tanh", math_tanh);
            Statement.registerBIHandler("math", "factorial", math_factorial);
            Statement.registerBIHandler("math", "perm", math_perm);
            Statement.registerBIHandler("math", "comb", math_comb);

            // os
            Statement.registerBIHandler("os", "getcwd", os_getcwd);
            Statement.registerBIHandler("os", "chdir", os_chdir);
            Statement.registerBIHandler("os", "mkdir", os_mkdir);
            Statement.registerBIHandler("os", "rmdir", os_rmdir);
            Statement.registerBIHandler("os", "chmod", os_chmod);

            Statement.registerBIHandler("os", "remove", os_remove);
            Statement.registerBIHandler("os", "unlink", os_unlink);
            Statement.registerBIHandler("os", "rename", os_rename);

            Statement.registerBIHandler("os", "listdir", os_listdir);
            Statement.registerBIHandler("os", "walk", os_walk);
            Statement.registerBIHandler("os", "stat", os_stat);
            Statement.registerBIHandler("os", "utime", os_utime);

            Statement.registerBIHandler("os", "getenv", os_getenv);

            Statement.registerBIHandler("os", "path.abspath", os_path_abspath);
            Statement.registerBIHandler("os", "path.normpath", os_path_normpath);
            Statement.registerBIHandler("os", "path.basename", os_path_basename);
            Statement.registerBIHandler("os", "path.dirname", os_path_dirname);
            Statement.registerBIHandler("os", "path.split", os_path_split);
            Statement.registerBIHandler("os", "path.splitext", os_path_splitext);

            Statement.registerBIHandler("os", "path.join", os_path_join);
            Statement.registerBIHandler("os", "path.exists", os_path_exists);
            Statement.registerBIHandler("os", "path.isfile", os_path_isfile);
            Statement.registerBIHandler("os", "path.isdir", os_path_isdir);
            Statement.registerBIHandler("os", "path.getsize", os_path_getsize);
            Statement.registerBIHandler("os", "path.isabs", os_path_isabs);

            // sys
            Statement.registerBIHandler("sys", "sys.exit", sys_exit);

            // struct
            Statement.registerBIHandler("struct", "packItems", struct_packItems);
            Statement.registerBIHandler("struct", "unpack", struct_unpack);
            Statement.registerBIHandler("struct", "calcsize", struct_calcsize);

            // datetime
            Statement.registerBIHandler("datetime", "datetime.synthDT", datetime_datetime_synthDT);

            Statement.registerBIHandler("datetime", "datetime.now", datetime_datetime_now);
            Statement.registerBIHandler("datetime", "datetime.utcnow", datetime_datetime_utcnow);

            Statement.registerBIHandler("datetime", "datetime.fromtimestamp", datetime_datetime_fromtimestamp);
            Statement.registerBIHandler("datetime", "datetime.utcfromtimestamp", datetime_datetime_utcfromtimestamp);

            Statement.registerBIHandler("datetime", "datetime.timestamp", datetime_datetime_timestamp);
            Statement.registerBIHandler("datetime", "datetime.weekday", datetime_datetime_weekday);

            Statement.registerBIHandler("datetime", "datetime.ctime", datetime_datetime_ctime);
            Statement.registerBIHandler("datetime", "datetime.strftime", datetime_datetime_strftime);
        }
    }
}
