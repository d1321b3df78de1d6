/*
 * Implements the built-in member methods that string, list, dictionary and file values can call,
 * plus the opening of files. initFuncs must run first: it appends the member names to KW.strings,
 * records where they start in memberIntStart, and fills opFuncTable so each memberInts value maps
 * to a handler, with M_NULL in every slot left unassigned. runFunc then calls the handler chosen
 * by the receiver register's extra1. Each handler gets the receiver in r1 and finds its arguments
 * by following next indices through Statement.stack, starting at r1.next. It writes its result
 * back into r1 and returns 0 or a prodErrors code.
 */
using System;
using System.Text;
using System.IO;

namespace SelteTec
{
    /// <summary>
    /// Holds only static members, so the name offset and the dispatch table are shared by every
    /// caller once initFuncs has filled them.
    /// </summary>
    public class BiFunc
    {
        /// <summary>
        /// Each value is the opFuncTable slot for that member, and up to M_SOFTSPACE the order
        /// matches memberStrs entry for entry. Adding a member therefore means inserting its name
        /// at the same position in both.
        /// </summary>
        public enum memberInts {
            M_BIT_LENGTH, M_IS_INTEGER, M_AS_INTEGER_RATIO, M_HEX, M_FROMHEX, // int and float
            M_ITER, M_NEXT, M_INDEX, M_COUNT, M_CAPITALIZE, M_CENTER, M_DECODE, M_ENCODE, M_STARTSWITH, M_ENDSWITH, // string
            M_EXPANDTABS, M_RINDEX, M_FIND, M_RFIND, M_REPLACE, M_FORMAT, M_ISALNUM, M_ISDIGIT, M_ISUPPER, M_ISLOWER,
            M_ISTITLE, M_ISALPHA, M_ISSPACE, M_JOIN, M_LJUST, M_RJUST, M_LOWER, M_UPPER, M_PARTITION, M_RPARTITION,
            M_SPLIT, M_RSPLIT, M_LSTRIP, M_RSTRIP, M_STRIP, M_SPLITLINES, M_SWAPCASE, M_TITLE, M_TRANSLATE, M_ZFILL,
            // list
            M_APPEND, M_EXTEND, M_INSERT, M_REMOVE, M_REVERSE, M_SORT, M_POP,
            // sets/produce errors if added
            M_ADD, M_ISDISJOINT, M_ISSUBSET, M_ISSUPERSET, M_UNION, M_INTERSECTION, M_DIFFERENCE, M_SYMMETRIC_DIFFERENCE, M_INTERSECTION_UPDATE,
            M_DIFFERENCE_UPDATE, M_SYMMETRIC_DIFFERENCE_UPDATE, M_DISCARD,
            // dictionary
            M_CLEAR, M_COPY, M_UPDATE, M_FROMKEYS, M_GET, M_HAS_KEY, M_ITEMS, M_KEYS, M_VALUES, M_ITERITEMS, M_ITERKEYS, M_ITERVALUES,
            M_POPITEM, M_SETDEFAULT, M_VIEWITEMS, M_VIEWKEYS, M_VIEWVALUES,
            // file
            M_CLOSE, M_FLUSH, M_FILENO, M_ISATTY, M_READ, M_READLINE, M_READLINES, M_SEEK, M_TELL, M_TRUNCATE, M_WRITE, M_WRITELINES,
            M_CLOSED, M_ERRORS, M_MODE, M_NAME, M_NEWLINES, M_SOFTSPACE,
            /// <summary>
            /// The ML_ entries have no name in memberStrs; they are separate slots for the list
            /// forms of index, count and clear, registered to their own handlers in initFuncs.
            /// </summary>
            ML_ITER, ML_NEXT, ML_INDEX, ML_COUNT, ML_CLEAR,
            /// <summary>
            /// Counts the slots in use; every value in this enum must stay below the 256 entries of
            /// opFuncTable.
            /// </summary>
            M_MAX_MEMBERS
        }

        /// <summary>
        /// Names appended to KW.strings by initFuncs; position k here names memberInts value k.
        /// </summary>
        public static string[] memberStrs = new string[] {
            "bit_length", "is_integer", "as_integer_ratio", "hex", "fromhex", // int and float
            "__iter__", "next", "index", "count", "capitalize", "center", "decode", "encode", "startswith", "endswith", // string
            "expandtabs", "rindex", "find", "rfind", "replace", "format", "isalnum", "isdigit", "isupper", "islower",
            "istitle", "isalpha", "isspace", "join", "ljust", "rjust", "lower", "upper", "partition", "rpartition",
            "split", "rsplit", "lstrip", "rstrip", "strip", "splitlines", "swapcase", "title", "translate", "zfill",
            // list
            "append", "extend", "insert", "remove", "reverse", "sort", "pop",
            // sets/produce errors if added
            "add", "isdisjoint", "issubset", "issuperset", "union", "intersection", "difference", "symmetric_difference", "intersection_update",
            "difference_update", "symmetric_difference_update", "discard",
            // dictionary
            "clear", "copy", "update", "fromkeys", "get", "has_key", "items", "keys", "values", "iteritems", "iterkeys", "itervalues",
            "popitem", "setdefault", "viewitems", "viewkeys", "viewvalues",
            // file
            "close", "flush", "fileno", "isatty", "read", "readline", "readlines", "seek", "tell", "truncate", "write", "writelines",
            "closed", "errors", "mode", "name", "newlines", "softspace"
        };
        /// <summary>
        /// Handler signature: r1 is both the receiver and the result register, numArgs is how many
        /// argument registers follow it through the next chain, and the return value is 0 or a
        /// prodErrors code.
        /// </summary>
        public delegate int OPBIFUNC(Register r1, int numArgs);
        /// <summary>
        /// Index in KW.strings of the first member name; it stays 0 until initFuncs sets it.
        /// </summary>
        public static int memberIntStart = 0;
        /// <summary>
        /// Dispatch table indexed by memberInts value; its entries are null until initFuncs fills
        /// them.
        /// </summary>
        public static OPBIFUNC[] opFuncTable = new OPBIFUNC[256];

        /// <summary>
        /// Code page 437 is a single-byte encoding, so M_WRITE and M_READ map each character to
        /// exactly one byte and back, which lets M_WRITE treat a character count as a byte count.
        /// </summary>
        public static System.Text.Encoding codePage437 = System.Text.Encoding.GetEncoding(437);
        /// <summary>
        /// Default handler placed in every table slot that initFuncs does not assign, so calling a
        /// member with no handler, such as hex or union, reports MEMBER_ERROR.
        /// </summary>
        public static int M_NULL(Register r1, int numArgs) {
            return (int)prodErrors.MEMBER_ERROR;
        }
        /// <summary>
        /// Serves both index and find. The arguments are a substring, an optional start and an
        /// optional stop, and the result is the first match inside [start, stop) or -1, which is
        /// returned as success rather than as an error.
        /// </summary>
        public static int M_INDEX(Register r1, int numArgs) {
            if (numArgs < 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            // The first argument sits at r1.next; each later argument is reached through the
            // previous argument register's next.
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            int start = 0;
            // Int32.MaxValue means that no stop was given; it is clamped to the receiver's length
            // below.
            int stop = Int32.MaxValue;
            if (numArgs >= 2) {
                Register r3 = Statement.stack[r2.next];
                if (r3.typeID != (int)datatype.INT)
                    return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                start = r3.i;
                if (numArgs >= 3) {
                    Register r4 = Statement.stack[r3.next];
                    if (r4.typeID != (int)datatype.INT)
                        return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                    stop = r4.i;
                }
            }
            r1.typeID = (int)datatype.INT;
            // clamp 
            if (stop > r1.s.Length)
                stop = r1.s.Length;
            // An empty receiver, an empty substring, a negative bound or an empty range gives -1;
            // a negative start is not counted from the end.
            if (start >= stop || start < 0 || stop < 0 || r1.s.Length <= 0 || r2.s.Length <= 0) {
                r1.setInt(-1);
                return 0;
            }
            // IndexOf takes a start and a character count, so stop becomes the length of the
            // range. For "hello world" with "o", 5 and 11, stop stays 11, the count is 6, and the
            // search over positions 5 to 10 returns 7.
            stop -= start;
            if (stop < 0)
                stop = 0;
            int index = r1.s.IndexOf(r2.s, start, stop);
            r1.setInt(index);
            return 0;
        }
        /// <summary>
        /// Serves rfind and rindex with the same arguments and rejections as M_INDEX, returning the
        /// last match inside [start, stop) or -1.
        /// </summary>
        public static int M_RFIND(Register r1, int numArgs) {
            if (numArgs < 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            int start = 0;
            int stop = Int32.MaxValue;
            if (numArgs >= 2) {
                Register r3 = Statement.stack[r2.next];
                if (r3.typeID != (int)datatype.INT)
                    return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                start = r3.i;
                if (numArgs >= 3) {
                    Register r4 = Statement.stack[r3.next];
                    if (r4.typeID != (int)datatype.INT)
                        return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                    stop = r4.i;
                }
            }
            r1.typeID = (int)datatype.INT;
            // clamp max range
            if (stop > r1.s.Length)
                stop = r1.s.Length;
            if (start >= stop || start < 0 || stop < 0 || r1.s.Length <= 0 || r2.s.Length <= 0) {
                r1.setInt(-1);
                return 0;
            }
            // the end is excluded, as in find
            stop--;
            // LastIndexOf searches backward from stop over stop - start + 1 characters, covering
            // positions start to stop. For "abcabc" with "bc" and no bounds, stop becomes 5, the
            // count is 6, and the result is 4.
            int index = r1.s.LastIndexOf(r2.s, stop, stop - start + 1);
            r1.setInt(index);
            return 0;
        }
        /// <summary>
        /// Takes exactly one substring argument and counts how often it occurs in the receiver.
        /// </summary>
        public static int M_COUNT(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            r1.typeID = (int)datatype.INT;
            // An empty substring, or one longer than the receiver, gives -1 rather than a count.
            if (r2.s.Length == 0 || r2.s.Length > r1.s.Length) {
                r1.setInt(-1);
                return 0;
            }
            int count = 0;
            int index = r1.s.IndexOf(r2.s, 0);
            while (index != -1) {
                count++;
                // Resuming at index + 1 rather than after the whole match counts overlapping
                // occurrences: "aaaa" with "aa" matches at 0, 1 and 2, which gives 3.
                index = r1.s.IndexOf(r2.s, index + 1);
            }
            r1.setInt(count);
            return 0;
        }
        /// <summary>
        /// Sets r1 to the integer 1 when the receiver begins with the string argument and to 0
        /// otherwise; M_ENDSWITH does the same for the end.
        /// </summary>
        public static int M_STARTSWITH(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            r1.typeID = (int)datatype.INT;
            r1.setInt(r1.s.StartsWith(r2.s) ? 1 : 0);
            return 0;
        }
        public static int M_ENDSWITH(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            r1.typeID = (int)datatype.INT;
            r1.setInt(r1.s.EndsWith(r2.s) ? 1 : 0);
            return 0;
        }
        /// <summary>
        /// The strip family takes no arguments and removes whitespace as String.Trim defines it; no
        /// form accepts the characters to remove.
        /// </summary>
        public static int M_LSTRIP(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.setString(r1.s.TrimStart());
            return 0;
        }

        public static int M_RSTRIP(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.setString(r1.s.TrimEnd());
            return 0;
        }
        public static int M_STRIP(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.setString(r1.s.Trim());
            return 0;
        }
        /// <summary>
        /// ToLower and ToUpper without arguments use the current culture's casing rules, unlike the
        /// ASCII-only loops that follow.
        /// </summary>
        public static int M_LOWER(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.setString(r1.s.ToLower());
            return 0;
        }
        public static int M_UPPER(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.setString(r1.s.ToUpper());
            return 0;
        }
        /// <summary>
        /// Uppercases an ASCII lowercase letter that starts a word and leaves every other character
        /// as it is, so "hello wORLD" becomes "Hello WORLD".
        /// </summary>
        public static int M_TITLE(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            bool prevSpace = true;
            StringBuilder sb = new StringBuilder(r1.s);
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                // A space or any code up to 13 ends a word. Any other character, digits and
                // punctuation included, clears prevSpace, so in "x-ray" only the x is raised.
                if (c == ' ' || c <= 13) {
                    prevSpace = true;
                    sb[i] = c;
                }
                else {
                    if (prevSpace && c >= 'a' && c <= 'z') {
                        prevSpace = false;
                        // Subtracting 32 maps 'a' to 'z' onto 'A' to 'Z' in ASCII.
                        sb[i] = (char)(c - 32);
                    }
                    else {
                        prevSpace = false;
                        sb[i] = c;
                    }
                }
            }
            r1.setString(sb.ToString());
            return 0;
        }
        /// <summary>
        /// Uppercases only the first ASCII lowercase letter found anywhere in the string and then
        /// stops, so "  abc" becomes "  Abc"; no other letter changes.
        /// </summary>
        public static int M_CAPITALIZE(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            StringBuilder sb = new StringBuilder(r1.s);
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if (c >= 'a' && c <= 'z') {
                    sb[i] = (char)(c - 32);
                    break;
                }
            }
            r1.setString(sb.ToString());
            return 0;
        }
        /// <summary>
        /// Swaps case for ASCII letters only, by adding or subtracting 32; every other character is
        /// copied unchanged.
        /// </summary>
        public static int M_SWAPCASE(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            StringBuilder sb = new StringBuilder(r1.s);
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if (c >= 'A' && c <= 'Z')
                    sb[i] = (char)(c + 32);
                else if (c >= 'a' && c <= 'z')
                    sb[i] = (char)(c - 32);
            }
            r1.setString(sb.ToString());
            return 0;
        }
        /// <summary>
        /// The is tests return 1 or 0 and check ASCII ranges only. An empty string leaves the loop
        /// without a mismatch, so isalnum, isalpha, isdigit and isspace give 1 for it.
        /// </summary>
        public static int M_ISALNUM(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.INT;
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9')) {
                    r1.setInt(0);
                    return 0;
                }
            }
            r1.setInt(1);
            return 0;
        }
        public static int M_ISALPHA(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.INT;
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z')) {
                    r1.setInt(0);
                    return 0;
                }
            }
            r1.setInt(1);
            return 0;
        }
        public static int M_ISDIGIT(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.INT;
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if (c < '0' || c > '9') {
                    r1.setInt(0); return 0;
                }
            }
            r1.setInt(1);
            return 0;
        }
        public static int M_ISSPACE(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.INT;
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                // The space and every code from 0 to 13 count as whitespace, which takes in tab,
                // newline and carriage return.
                if (c != ' ' && c > 13) {
                    r1.setInt(0); return 0;
                }
            }
            r1.setInt(1);
            return 0;
        }
        /// <summary>
        /// Unlike the tests above, the flag starts at 0, so an empty string gives 0. Any character
        /// outside 'a' to 'z', spaces and digits included, also gives 0: "abc" gives 1 and "ab c"
        /// gives 0.
        /// </summary>
        public static int M_ISLOWER(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.INT;
            int isLower = 0;
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if (c < 'a' || c > 'z') {
                    isLower = 0;
                    break;
                }
                else
                    isLower = 1;
            }
            r1.setInt(isLower);
            return 0;
        }
        /// <summary>
        /// Mirrors M_ISLOWER for 'A' to 'Z': an empty string gives 0, and so does any other
        /// character.
        /// </summary>
        public static int M_ISUPPER(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.INT;
            int isUpper = 0;
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if (c < 'A' || c > 'Z') {
                    isUpper = 0;
                    break;
                }
                else
                    isUpper = 1;
            }
            r1.setInt(isUpper);
            return 0;
        }
        /// <summary>
        /// Returns 1 unless a lowercase ASCII letter follows a non-letter or an uppercase letter
        /// follows a letter. "Hello World" gives 1, "hello" and "HEllo" give 0, and an empty string
        /// gives 1.
        /// </summary>
        public static int M_ISTITLE(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.INT;
            int isTitle = 1;
            bool prevUpper = false;
            for (int i = 0; i < r1.s.Length; i++) {
                char c = r1.s[i];
                if (!prevUpper) {
                    if (c >= 'a' && c <= 'z') {
                        isTitle = 0; break;
                    }

                }
                else {
                    if (c >= 'A' && c <= 'Z') {
                        isTitle = 0; break;
                    }
                }
                // prevUpper records whether this character is an ASCII letter of either case, for
                // the next character's test.
                prevUpper = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
            }
            r1.setInt(isTitle);
            return 0;
        }
        /// <summary>
        /// With the default maxCount every occurrence is replaced through String.Replace. Any other
        /// value replaces at most that many matches from left to right, and a value of 0 or below
        /// returns src unchanged.
        /// </summary>
        public static string stringReplace(string src, string subStr, string repl, int maxCount = Int32.MaxValue) {
            if (maxCount == Int32.MaxValue)
                return src.Replace(subStr, repl);
            string resultStr = "";
            int startPos = 0;
            // Each pass copies the text before the match plus repl and resumes after the match.
            // For "a.b.c", "." and "-" with a count of 1, the match at 1 gives "a-", startPos
            // becomes 2, and the tail "b.c" is added, giving "a-b.c".
            while (maxCount-- > 0) {
                int index = src.IndexOf(subStr, startPos);
                if (index == -1)
                    break;
                resultStr += src.Substring(startPos, index - startPos) + repl;
                startPos = index + subStr.Length;
            }
            // Appends whatever follows the last replaced match; when nothing matched, this is the
            // whole of src.
            if (startPos < src.Length)
                resultStr += src.Substring(startPos);
            return resultStr;
        }
        /// <summary>
        /// Takes the old and new strings and an optional integer count, which is passed on to
        /// stringReplace.
        /// </summary>
        public static int M_REPLACE(Register r1, int numArgs) {
            if (numArgs < 2)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            Register r3 = Statement.stack[r2.next];
            if (r3.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            int maxCount = Int32.MaxValue;
            if (numArgs >= 3) {
                Register r4 = Statement.stack[r3.next];
                if (r4.typeID != (int)datatype.INT)
                    return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                maxCount = r4.i;
            }
            r1.setString(stringReplace(r1.s, r2.s, r3.s, maxCount));
            return 0;
        }

        /// <summary>
        /// The receiver is the separator. A single list argument joins its elements, which must all
        /// be strings; otherwise every argument must be a string, and they are joined in order. "-"
        /// with ["a", "b"] gives "a-b", and with no arguments the result is empty.
        /// </summary>
        public static int M_JOIN(Register r1, int numArgs) {
            string resultStr = "";
            int i = 0;
            int reg = r1.next;
            // single list?
            if ((numArgs == 1) && (Statement.stack[reg].typeID == (int)datatype.LIST)) {
                PDList lst = Statement.stack[reg].asList();
                for (; i < lst.len; i++) {
                    object o = lst.getValue(i);
                    // A non-string element stops the join with BAD_TYPE_ERROR, and r1 gets no
                    // result.
                    if (!(o is string))
                        return (int)prodErrors.BAD_TYPE_ERROR;
                    string s = o as string;
                    resultStr += s;
                    // The separator goes only between items, never after the last one.
                    if (i < lst.len - 1)
                        resultStr += r1.s;
                }
                r1.setString(resultStr);
                return 0;
            }
            while (i < numArgs) {
                Register r2 = Statement.stack[reg];
                if (r2.typeID != (int)datatype.STRING)
                    return (int)prodErrors.BAD_TYPE_ERROR;
                resultStr += r2.s;
                if (i < numArgs - 1)
                    resultStr += r1.s;
                i++;
                reg = r2.next;
            }
            r1.setString(resultStr);
            return 0;
        }
        /// <summary>
        /// Each character of delim is a separator by itself, not a whole string. maxPieces is passed
        /// as String.Split's count, the most pieces returned.
        /// For example, "a,b;c" split on ",;" gives three pieces.
        /// </summary>
        public static PDList stringSplit(string src, string delim, int maxPieces) {
            PDList lst = new PDList();
            // StringSplitOptions.None keeps empty pieces, so "a,,b" split on "," gives "a", "" and
            // "b". An empty delim makes String.Split split on whitespace, and a maxPieces of 0
            // gives an empty list.
            foreach(string s in src.Split(delim.ToCharArray(), maxPieces, StringSplitOptions.None)) {
                lst.append(s);
            }
            return lst;
        }
        /// <summary>
        /// Requires the separator string; an optional integer caps the number of splits.
        /// </summary>
        public static int M_SPLIT(Register r1, int numArgs) {
            if (numArgs < 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            int maxPieces = Int32.MaxValue;
            if (numArgs >= 2) {
                Register r3 = Statement.stack[r2.next];
                if (r3.typeID != (int)datatype.INT)
                    return (int)prodErrors.BAD_TYPE_ERROR;
                // n splits give n + 1 pieces, and a negative count means no limit.
                maxPieces = r3.i < 0 ? Int32.MaxValue : r3.i + 1;
            }
            // With "a b c", " " and 1, the list holds "a" and "b c"; with 0 it holds the whole
            // string as one piece.
            r1.typeID = (int)datatype.LIST;
            r1.setList(stringSplit(r1.s, r2.s, maxPieces));
            return 0;
        }
        public static int M_SPLITLINES(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            // CRLF must become LF before a lone CR does; in the other order "\r\n" would turn into
            // two breaks and add an empty line.
            string s = r1.s.Replace("\r\n", "\n");
            s = s.Replace("\r", "\n");

            // A trailing line break leaves a final empty piece: "a\nb\n" gives "a", "b" and "".
            r1.setList(stringSplit(s, "\n", 0x70000000));

            return 0;
        }

        /// <summary>
        /// List form of index: the arguments are a value, an optional start and an optional stop,
        /// and the result is the position of a matching element inside [start, stop) or -1.
        /// </summary>
        public static int ML_INDEX(Register r1, int numArgs) {
            if (numArgs < 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            int start = 0;
            int stop = Int32.MaxValue;
            if (numArgs >= 2) {
                Register r3 = Statement.stack[r2.next];
                if (r3.typeID != (int)datatype.INT)
                    return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                start = r3.i;
                if (numArgs >= 3) {
                    Register r4 = Statement.stack[r3.next];
                    if (r4.typeID != (int)datatype.INT)
                        return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                    stop = r4.i;
                }
            }
            r1.typeID = (int)datatype.INT;
            // clamp 
            PDList l = r1.asList();
            if (stop > l.len)
                stop = l.len;
            if (start >= stop || start < 0 || stop < 0 || l.len <= 0) {
                r1.setInt(-1);
                return 0;
            }
            // Picks the PDList.indexOf overload that matches the argument's type and passes it the
            // unwrapped value; any other type goes to the three-argument overload with null.
            switch (r2.typeID) {
                case (int)datatype.INT:
                    start = l.indexOf(r2.i, start);
                    break;
                case (int)datatype.FLOAT:
                    start = l.indexOf(r2.f, start);
                    break;
                case (int)datatype.STRING:
                    start = l.indexOf(r2.s, start);
                    break;
                case (int)datatype.LIST:
                    start = l.indexOf(r2.asList(), start);
                    break;
                case (int)datatype.DICT:
                    start = l.indexOf(r2.asDict(), start);
                    break;
                case (int)datatype.INSTANCE:
                    start = l.indexOf(r2.asInst(), start);
                    break;
                default:
                    start = l.indexOf(null, 0, start);
                    break;
            }
            // A match at or beyond stop lies outside the range and becomes -1; a -1 from indexOf
            // passes through as it is.
            if (start >= stop)
                start = -1;
            r1.setInt(start);
            return 0;
        }
        /// <summary>
        /// Counts the list elements that match the single argument, using the same type dispatch as
        /// ML_INDEX.
        /// </summary>
        public static int ML_COUNT(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            r1.typeID = (int)datatype.INT;
            PDList l = r1.asList();
            int count = 0;
            for (int start = 0; start < l.len; start++) {
                switch (r2.typeID) {
                    case (int)datatype.INT:
                        start = l.indexOf(r2.i, start);
                        break;
                    case (int)datatype.FLOAT:
                        start = l.indexOf(r2.f, start);
                        break;
                    case (int)datatype.STRING:
                        start = l.indexOf(r2.s, start);
                        break;
                    case (int)datatype.LIST:
                        start = l.indexOf(r2.asList(), start);
                        break;
                    case (int)datatype.DICT:
                        start = l.indexOf(r2.asDict(), start);
                        break;
                    case (int)datatype.INSTANCE:
                        start = l.indexOf(r2.asInst(), start);
                        break;
                    default:
                        start = l.indexOf(null, 0, start);
                        break;
                }
                // After a match, start holds its position, and the for loop's increment resumes
                // one past it, so each match is counted once; -1 ends the loop. An empty list
                // gives 0.
                if (start == -1)
                    break;
                count++;
            }
            r1.setInt(count);
            return 0;
        }
        /// <summary>
        /// Passes the argument register itself to PDList.append.
        /// </summary>
        public static int M_APPEND(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            r1.asList().append(r2);
            return 0;
        }
        /// <summary>
        /// Appends the stored element objects of the argument list straight onto the receiver's
        /// underlying list, so both lists then refer to the same element objects.
        /// </summary>
        public static int M_EXTEND(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.LIST)
                return (int)prodErrors.BAD_TYPE_ERROR;
            PDList l1 = r1.asList();
            PDList l2 = r2.asList();
            for (int i = 0; i < l2.len; i++)
                l1.l.Add(l2.l[i]);
            return 0;
        }
        /// <summary>
        /// The arguments are an integer position, then the value; where the value lands for an
        /// out-of-range position is left to PDList.insert.
        /// </summary>
        public static int M_INSERT(Register r1, int numArgs) {
            if (numArgs != 2)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.INT)
                return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
            Register r3 = Statement.stack[r2.next];
            r1.asList().insert(r2.i, r3);
            return 0;
        }
        /// <summary>
        /// Removes only the first matching element, searching from position 0; a value that is
        /// absent is ignored, and the call still returns success.
        /// </summary>
        public static int M_REMOVE(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            PDList l = r1.asList();
            int start = 0;
            switch (r2.typeID) {
                case (int)datatype.INT:
                    start = l.indexOf(r2.i, start);
                    break;
                case (int)datatype.FLOAT:
                    start = l.indexOf(r2.f, start);
                    break;
                case (int)datatype.STRING:
                    start = l.indexOf(r2.s, start);
                    break;
                case (int)datatype.LIST:
                    start = l.indexOf(r2.asList(), start);
                    break;
                case (int)datatype.DICT:
                    start = l.indexOf(r2.asDict(), start);
                    break;
                case (int)datatype.INSTANCE:
                    start = l.indexOf(r2.asInst(), start);
                    break;
                default:
                    start = l.indexOf(null, 0, start);
                    break;
            }
            if (start != -1)
                l.remove(start);
            return 0;
        }
        /// <summary>
        /// Swaps pairs from both ends in place: with 5 elements it swaps 0 with 4 and 1 with 3 and
        /// leaves the middle one. It does not check numArgs, which lets M_SORT call it with its own
        /// count.
        /// </summary>
        public static int M_REVERSE(Register r1, int numArgs) {
            PDList l = r1.asList();
            int L = l.len;
            for (int i = 0; i < (L >> 1); i++) {
                object swap = l.l[i];
                l.l[i] = l.l[L - i - 1];
                l.l[L - i - 1] = swap;
            }
            return 0;
        }
        /// <summary>
        /// Sorts in place with PDList.sort; an optional nonzero integer reverses the sorted list
        /// afterwards, which gives descending order.
        /// </summary>
        public static int M_SORT(Register r1, int numArgs) {
            if (numArgs > 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.asList().sort();
            // The flag is checked only after sorting, so a non-integer flag returns an error with
            // the list already sorted ascending.
            if (numArgs == 1) {
                Register r2 = Statement.stack[r1.next];
                if (r2.typeID != (int)datatype.INT)
                    return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                if (r2.i != 0)
                    M_REVERSE(r1, numArgs);
            }
            return 0;
        }
        /// <summary>
        /// Takes no arguments and removes the last element, returning it in r1; an empty list
        /// returns success, with r1 left null as runFunc set it.
        /// </summary>
        public static int M_POP(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            // The list is held in l before r1 is overwritten with the element, so pop still
            // reaches it, and the element must be copied out before pop removes its index.
            PDList l = r1.asList();
            if (l.len == 0)
                return 0;
            int i = l.len - 1;
            r1.setFromList(l, i);
            l.pop();
            return 0;
        }

        /// <summary>
        /// x.add(elem) - Add element elem to the set x.
        /// Adds the specified element to the set, unless it is already in the set. 
        /// </summary>
        public static int M_ADD(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            // The receiver is treated as a list, searched from position 0 with the same type
            // dispatch as ML_INDEX.
            PDList l = r1.asList();
            Register r2 = Statement.stack[r1.next];
            int start =-1;
            switch (r2.typeID) {
                case (int)datatype.INT:
                    start = l.indexOf(r2.i, 0);
                    break;
                case (int)datatype.FLOAT:
                    start = l.indexOf(r2.f, 0);
                    break;
                case (int)datatype.STRING:
                    start = l.indexOf(r2.s, 0);
                    break;
                case (int)datatype.LIST:
                    start = l.indexOf(r2.asList(), 0);
                    break;
                case (int)datatype.DICT:
                    start = l.indexOf(r2.asDict(), 0);
                    break;
                case (int)datatype.INSTANCE:
                    start = l.indexOf(r2.asInst(), 0);
                    break;
                default:
                    start = l.indexOf(null, 0, 0);
                    break;
            }
            // Appending only when no match was found means a second add of an equal value leaves
            // the list unchanged.
            if (start == -1)
                l.append(r2);
            return 0;
        }
        /// <summary>
        /// Clears a list, kept apart from M_CLEAR, which clears a dictionary.
        /// </summary>
        public static int ML_CLEAR(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.asList().clear();
            return 0;
        }

        public static int M_CLEAR(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.asDict().clear();
            return 0;
        }
        /// <summary>
        /// r1 ends up holding a new PDDict built from its current dictionary.
        /// </summary>
        public static int M_COPY(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.typeID = (int)datatype.DICT;
            r1.setDict(new PDDict(r1.asDict()));
            return 0;
        }
        /// <summary>
        /// Copies every key and value of the argument dictionary into the receiver, overwriting
        /// keys that already exist.
        /// </summary>
        public static int M_UPDATE(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.DICT)
                return (int)prodErrors.BAD_TYPE_ERROR;
            PDDict l1 = r1.asDict();
            PDDict l2 = r2.asDict();
            foreach (string key in l2.d.Keys)
                l1.d[key] = l2.d[key];
            return 0;
        }
        /// <summary>
        /// Takes a string key and an optional default value.
        /// </summary>
        public static int M_GET(Register r1, int numArgs) {
            if (numArgs < 1 || numArgs > 2) // no undefined stuff
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            PDDict ld = r1.asDict();
            // A missing key makes the default argument the result when one is given, or null
            // otherwise; no error is raised.
            if (!ld.d.ContainsKey(r2.s)) {
                if (numArgs == 2) {
                    Register r3 = Statement.stack[r2.next];
                    r1.set(r3);
                }
                else
                    r1.setNull();
                return 0;
            }
            r1.setFromDict(ld, r2.s);
            return 0;
        }
        /// <summary>
        /// Sets r1 to 1 when the string key is present and to 0 otherwise.
        /// </summary>
        public static int M_HAS_KEY(Register r1, int numArgs) {
            if (numArgs != 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.STRING)
                return (int)prodErrors.BAD_TYPE_ERROR;
            PDDict ld = r1.asDict();
            r1.setInt(ld.d.ContainsKey(r2.s) ? 1 : 0);
            return 0;
        }
        /// <summary>
        /// Replaces the receiver register with a new list of the dictionary's keys and marks its
        /// type as list; M_VALUES does the same with the values.
        /// </summary>
        public static int M_KEYS(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.setList(r1.asDict().keys());
            r1.typeID = (int)datatype.LIST;
            return 0;
        }
        public static int M_VALUES(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            r1.setList(r1.asDict().values());
            r1.typeID = (int)datatype.LIST;
            return 0;
        }

        /// <summary>
        /// The file members find the stream in r1.o as a PDFile, and a null handle marks a closed
        /// file. Closing twice, or closing a register with no object, does nothing and succeeds.
        /// </summary>
        public static int M_CLOSE(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            if (r1.o == null)
                return 0;
            PDFile f1 = r1.o as PDFile;
            if (f1.handle == null)
                return 0;
            f1.handle.Close();
            // Clearing the handle is what M_CLOSED and the other file members read as closed.
            f1.handle = null;
            return 0;
        }
        /// <summary>
        /// Gives 1 only for a PDFile whose handle is null; an open file, or a register with no
        /// PDFile, gives 0.
        /// </summary>
        public static int M_CLOSED(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            int isClosed = 0;
            if ((r1.o as PDFile) != null && (r1.o as PDFile).handle == null)
                isClosed = 1;
            r1.setInt(isClosed);
            return 0;
        }
        public static int M_FLUSH(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            if (r1.o == null)
                return 0;
            PDFile f1 = r1.o as PDFile;
            if (f1.handle == null)
                return 0;
            f1.handle.Flush();
            return 0;
        }
        /// <summary>
        /// Takes an offset and an origin, and the origin is cast straight to SeekOrigin, where 0 is
        /// Begin, 1 Current and 2 End, so seek(-10, 2) moves to 10 bytes before the end. r1 keeps
        /// the null result that runFunc set.
        /// </summary>
        public static int M_SEEK(Register r1, int numArgs) {
            if (numArgs != 2)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            if (r2.typeID != (int)datatype.INT)
                return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
            Register r3 = Statement.stack[r2.next];
            if (r3.typeID != (int)datatype.INT)
                return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
            if (r1.o == null)
                return 0;
            PDFile f1 = r1.o as PDFile;
            if (f1.handle == null)
                return 0;
            f1.handle.Seek(r2.i, (SeekOrigin)r3.i);
            return 0;
        }
        /// <summary>
        /// Returns the stream position as an int; on a closed file r1 stays null.
        /// </summary>
        public static int M_TELL(Register r1, int numArgs) {
            if (numArgs != 0)
                return (int)prodErrors.ARG_COUNT_ERROR;
            if (r1.o == null)
                return 0;
            PDFile f1 = r1.o as PDFile;
            if (f1.handle == null)
                return 0;
            r1.setInt((int)f1.handle.Position);
            return 0;
        }
        /// <summary>
        /// Writes the argument as text, limited to an optional count of characters, and sets r1 to
        /// the number of bytes written.
        /// </summary>
        public static int M_WRITE(Register r1, int numArgs) {
            if (numArgs < 1)
                return (int)prodErrors.ARG_COUNT_ERROR;
            Register r2 = Statement.stack[r1.next];
            int n = Int32.MaxValue;
            if (numArgs == 2) {
                Register r3 = Statement.stack[r2.next];
                if (r3.typeID != (int)datatype.INT)
                    return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                n = r3.i;
            }
            // The count is checked before the file, so a non-integer count is an error even on a
            // closed file; a missing or closed file returns success with r1 null.
            if (r1.o == null)
                return 0;
            PDFile f1 = r1.o as PDFile;
            if (f1.handle == null)
                return 0;
            r2.toString();
            // The count is capped at the text length, and because code page 437 gives one byte per
            // character, it is also the byte count: write("hello", 3) writes "hel" and returns 3.
            if (r2.s.Length < n)
                n = r2.s.Length;
            int start = (int)f1.handle.Position;
            byte[] bytes = codePage437.GetBytes(r2.s);
            try {
                f1.handle.Write(bytes, 0, n);
                // The result is the measured change in position. A negative count makes Write
                // throw, and that, like any other failure, sets the result to 0.
                r1.setInt((int)f1.handle.Position - start);
            }
            catch {
                r1.setInt(0);
            }
            return 0;
        }
        /// <summary>
        /// Takes at most one integer, the number of bytes to read.
        /// </summary>
        public static int M_READ(Register r1, int numArgs) {
            if (numArgs >= 2)
                return (int)prodErrors.ARG_COUNT_ERROR;
            int n = Int32.MaxValue;
            if (numArgs == 1) {
                Register r2 = Statement.stack[r1.next];
                if (r2.typeID != (int)datatype.INT)
                    return (int)prodErrors.NOT_EVALUABLE_TO_INT_ERROR;
                n = r2.i;
            }
            if (r1.o == null)
                return 0;
            PDFile f1 = r1.o as PDFile;
            if (f1.handle == null)
                return 0;
            // A negative request, or one of 2^26 bytes or more, including the default, reads from
            // the current position to the end of the file.
            if (n >= (1 << 26) || n < 0)
                n = (int)f1.handle.Length - (int)f1.handle.Position;
            // The buffer is sized to the request, but only the bytesRead bytes actually returned
            // are decoded, so reading 50 at position 90 of a 100-byte file yields 10 characters.
            // Any exception gives an empty string.
            byte[] bytes = new byte[n];
            try {
                int bytesRead = f1.handle.Read(bytes, 0, n);
                r1.setString(codePage437.GetString(bytes, 0, bytesRead));
            }
            catch {
                r1.setString("");
            }
            return 0;
        }
        /// <summary>
        /// Must run once before runFunc. memberIntStart is taken before the names are appended, so
        /// KW.strings[memberIntStart + k] is memberStrs[k]; a second call would append the names
        /// again and move the offset.
        /// </summary>
        public static void initFuncs() {
            memberIntStart = KW.strings.Count;
            for (int i = 0; i < memberStrs.Length; i++) {
                KW.strings.Add(memberStrs[i]);
            }
            // Filling all 256 slots with M_NULL first means a member with no handler gets
            // MEMBER_ERROR rather than a call through a null delegate.
            for (int i = 0; i < 256; i++) {
                opFuncTable[i] = M_NULL;
            }
            opFuncTable[(int)memberInts.M_INDEX] = M_INDEX;
            opFuncTable[(int)memberInts.M_FIND] = M_INDEX; // same function
            opFuncTable[(int)memberInts.M_RFIND] = M_RFIND;
            opFuncTable[(int)memberInts.M_RINDEX] = M_RFIND; // same function
            opFuncTable[(int)memberInts.M_COUNT] = M_COUNT;
            opFuncTable[(int)memberInts.M_STARTSWITH] = M_STARTSWITH;
            opFuncTable[(int)memberInts.M_ENDSWITH] = M_ENDSWITH;
            opFuncTable[(int)memberInts.M_LSTRIP] = M_LSTRIP;
            opFuncTable[(int)memberInts.M_RSTRIP] = M_RSTRIP;
            opFuncTable[(int)memberInts.M_STRIP] = M_STRIP;
            opFuncTable[(int)memberInts.M_LOWER] = M_LOWER;
            opFuncTable[(int)memberInts.M_UPPER] = M_UPPER;
            opFuncTable[(int)memberInts.M_TITLE] = M_TITLE;
            opFuncTable[(int)memberInts.M_CAPITALIZE] = M_CAPITALIZE;
            opFuncTable[(int)memberInts.M_SWAPCASE] = M_SWAPCASE;
            opFuncTable[(int)memberInts.M_ISUPPER] = M_ISUPPER;
            opFuncTable[(int)memberInts.M_ISLOWER] = M_ISLOWER;
            opFuncTable[(int)memberInts.M_ISALNUM] = M_ISALNUM;
            opFuncTable[(int)memberInts.M_ISDIGIT] = M_ISDIGIT;
            opFuncTable[(int)memberInts.M_ISTITLE] = M_ISTITLE;
            opFuncTable[(int)memberInts.M_ISALPHA] = M_ISALPHA;
            opFuncTable[(int)memberInts.M_ISSPACE] = M_ISSPACE;
            opFuncTable[(int)memberInts.M_REPLACE] = M_REPLACE;
            opFuncTable[(int)memberInts.M_JOIN] = M_JOIN;
            opFuncTable[(int)memberInts.M_SPLIT] = M_SPLIT;
            opFuncTable[(int)memberInts.M_SPLITLINES] = M_SPLITLINES;
            opFuncTable[(int)memberInts.ML_INDEX] = ML_INDEX;
            opFuncTable[(int)memberInts.ML_COUNT] = ML_COUNT;
            opFuncTable[(int)memberInts.ML_CLEAR] = ML_CLEAR;
            opFuncTable[(int)memberInts.M_APPEND] = M_APPEND;
            opFuncTable[(int)memberInts.M_EXTEND] = M_EXTEND;
            opFuncTable[(int)memberInts.M_INSERT] = M_INSERT;
            opFuncTable[(int)memberInts.M_REMOVE] = M_REMOVE;
            opFuncTable[(int)memberInts.M_REVERSE] = M_REVERSE;
            opFuncTable[(int)memberInts.M_SORT] = M_SORT;
            opFuncTable[(int)memberInts.M_POP] = M_POP;
            opFuncTable[(int)memberInts.M_ADD] = M_ADD; // same as append to list
            opFuncTable[(int)memberInts.M_CLEAR] = M_CLEAR;
            opFuncTable[(int)memberInts.M_COPY] = M_COPY;
            opFuncTable[(int)memberInts.M_UPDATE] = M_UPDATE;
            opFuncTable[(int)memberInts.M_GET] = M_GET;
            opFuncTable[(int)memberInts.M_HAS_KEY] = M_HAS_KEY;
            opFuncTable[(int)memberInts.M_KEYS] = M_KEYS;
            opFuncTable[(int)memberInts.M_VALUES] = M_VALUES;
            opFuncTable[(int)memberInts.M_CLOSE] = M_CLOSE;
            opFuncTable[(int)memberInts.M_CLOSED] = M_CLOSED;
            opFuncTable[(int)memberInts.M_FLUSH] = M_FLUSH;
            opFuncTable[(int)memberInts.M_SEEK] = M_SEEK;
            opFuncTable[(int)memberInts.M_TELL] = M_TELL;
            opFuncTable[(int)memberInts.M_WRITE] = M_WRITE;
            opFuncTable[(int)memberInts.M_READ] = M_READ;
        }

        /// <summary>
        /// Turns a KW.strings token into a member offset if it lies within [start, end], inclusive
        /// at both ends, and returns -1 otherwise. With memberIntStart 120, token 127 and a range
        /// of 5 to 10, the result is 7. Because initFuncs appends memberStrs in order, the offset
        /// equals the memberInts value for that name.
        /// </summary>
        public static int indexInMemberRange(int token, int start, int end) {
            token -= memberIntStart;
            if (token >= start && token <= end)
                return token;
            return -1;
        }
        /// <summary>
        /// Clearing r1's type first means a handler that sets no result leaves null, while fields
        /// such as r1.s stay as they were, which is how handlers still read the receiver. extra1
        /// must hold a memberInts value, and errors at or above KEYWORD_ERROR are also stored in
        /// Statement.hasError.
        /// </summary>
        public static int runFunc(Register r1, int numArgs) { // n args, index to r1 = result
            r1.typeID = (int)datatype.NULL;
            int error = opFuncTable[r1.extra1](r1, numArgs);
            if (error >= (int)prodErrors.KEYWORD_ERROR)
                Statement.hasError = error;
            return error;
        }
        /// <summary>
        /// Maps a mode string onto FileMode and FileAccess and stores a new PDFile in rFP. The name
        /// and the mode must both be strings, or OPEN_BADARGS_ERROR is returned; a mode that
        /// matches none of the tests keeps Open with Read.
        /// </summary>
        public static int openFile(Register rFP, Register rFileName, Register rFileMode) {
            if (rFileName.typeID != (int)datatype.STRING || rFileMode.typeID != (int)datatype.STRING)
                return (int)prodErrors.OPEN_BADARGS_ERROR;
            FileMode fm = FileMode.Open;
            FileAccess fa = FileAccess.Read;
            // Each "+" form is tested before its plain letter, because Contains("w") is also true
            // for "w+". The tests run in the order w, r, a, so "rb" opens for reading only.
            if (rFileMode.s.Contains("w+")) {
                fm = FileMode.Create;
                fa = FileAccess.ReadWrite;
            }
            else if (rFileMode.s.Contains("w")) {
                fm = FileMode.Create;
                fa = FileAccess.Write;
            }
            else if (rFileMode.s.Contains("r+")) {
                fm = FileMode.Open;
                fa = FileAccess.ReadWrite;
            }
            else if (rFileMode.s.Contains("r")) {
                fm = FileMode.Open;
                fa = FileAccess.Read;
            }
            else if (rFileMode.s.Contains("a+")) {
                // FileMode.Append works only with write-only access, so "a+" uses OpenOrCreate
                // with read-write access and relies on the seek below.
                fm = FileMode.OpenOrCreate;
                fa = FileAccess.ReadWrite;
            }
            else if (rFileMode.s.Contains("a")) {
                fm = FileMode.Append;
                fa = FileAccess.Write;
            }
            try {
                FileStream fs = File.Open(rFileName.s, fm, fa);
                // "a+" reads and appends, so it starts at the end
                if (fm == FileMode.OpenOrCreate)
                    fs.Seek(0, SeekOrigin.End);
                rFP.typeID = (int)datatype.FILE;
                rFP.o = new PDFile(fs);
                return 0;
            }
            catch {
                return (int)prodErrors.OPEN_FAILED_ERROR;
            }
        }
    }
}
