using System;
using System.Collections.Generic;

namespace SelteTec
{
    /// <summary>
    /// Register type ids, token kinds, error codes and the token string table. A token id is an
    /// index into strings: the keywords come first, in Keywords order, then the member names that
    /// BiFunc.initFuncs appends, then the identifiers and literals of the compiled scripts.
    /// </summary>
    public class KW
    {
        // register type ids
        public const int tNone = 0, tInt = 1, tFloat = 2, tStr = 3, tList = 4, tDict = 5, tInst = 6, tRange = 7, tFile = 8, tIntrinsic = 14;

        // token kinds, as FuncDef reads them from argument defaults
        public const int T_STRING = 257, T_INT = 258, T_FLOAT = 253, T_KEYWORD = 241, T_IDENT = 256, T_NEWLINE = 250, T_INDENT = 251, T_DEDENT = 252, T_EOF = 255;

        // run-time error codes: 256 + index into errorLookup.runTimeErrors
        public const int ERROR_BAD_JSON_SYNTAX = 289;
        public const int ERROR_RESOURCE_INCOMPATIBLE_TYPE = 299;

        public enum Keywords
        {
            K_EMPTY, K_NULL, K_TRUE, K_FALSE, K_AND, K_OR, K_NOT, K_IN, K_IS, K_IF, K_ELIF, K_ELSE,
            K_WHILE, K_FOR, K_BREAK, K_CONTINUE, K_RETURN, K_PASS, K_DEF, K_CLASS, K_IMPORT, K_GLOBAL,
            K_SWITCH, K_CASE, K_DEFAULT, K_TRY, K_EXCEPT, K_FINALLY, K_RAISE,
            K_EXCEPTION, K_TYPEERROR, K_SIZEERROR, K_OPERATIONERROR, K_OBJECTREFERENCEERROR, K_OBJECTMEMBERERROR,
            K_SYNTAXERROR, K_INDEXERROR, K_KEYERROR, K_PARAMERROR, K_CLASSERROR, K_FUNCTIONERROR,
            K_UNCATCHABLEEXCEPTION, K_IOERROR,
            // operators, longest spellings first where one is the start of another
            K_POWASSIGN, K_FLOORDIVASSIGN, K_SHLASSIGN, K_SHRASSIGN, K_POW, K_FLOORDIV, K_SHL, K_SHR, K_EQ, K_NE, K_LE, K_GE,
            K_ADDASSIGN, K_SUBASSIGN, K_MULASSIGN, K_DIVASSIGN, K_MODASSIGN,
            K_ADD, K_SUB, K_MUL, K_DIV, K_MOD, K_LT, K_GT, K_ASSIGN, K_LPAREN, K_RPAREN, K_LBRACKET, K_RBRACKET,
            K_LBRACE, K_RBRACE, K_COMMA, K_COLON, K_DOT, K_AT, K_BITAND, K_BITOR, K_BITXOR, K_BITNOT
        }

        public static readonly string[] keywordStrs = {
            "", "None", "True", "False", "and", "or", "not", "in", "is", "if", "elif", "else",
            "while", "for", "break", "continue", "return", "pass", "def", "class", "import", "global",
            "switch", "case", "default", "try", "except", "finally", "raise",
            "Exception", "TypeError", "SizeError", "OperationError", "ObjectReferenceError", "ObjectMemberError",
            "SyntaxError", "IndexError", "KeyError", "ParamError", "ClassError", "FunctionError",
            "UncatchableException", "IOError",
            "**=", "//=", "<<=", ">>=", "**", "//", "<<", ">>", "==", "!=", "<=", ">=",
            "+=", "-=", "*=", "/=", "%=",
            "+", "-", "*", "/", "%", "<", ">", "=", "(", ")", "[", "]",
            "{", "}", ",", ":", ".", "@", "&", "|", "^", "~"
        };
        public const int firstOperator = (int)Keywords.K_POWASSIGN;

        public static List<string> strings = new List<string>(keywordStrs);
        static Dictionary<string, int> lookup = new Dictionary<string, int>();
        static int synced = 0;

        /// <summary>
        /// Replaces the table: the keywords alone, or a stored table.
        /// </summary>
        public static void reset(List<string> table = null)
        {
            strings = table ?? new List<string>(keywordStrs);
            lookup.Clear();
            synced = 0;
        }

        static void syncLookup()
        { // strings may be appended to directly (BiFunc.initFuncs), so catch up here
            for (; synced < strings.Count; synced++)
                if (!lookup.ContainsKey(strings[synced]))
                    lookup[strings[synced]] = synced;
        }

        /// <summary>
        /// The token of s, or 0 when s is not in the table. Never adds to it.
        /// </summary>
        public static int tokenFromStr(string s)
        {
            syncLookup();
            int t;
            if (s != null && lookup.TryGetValue(s, out t))
                return t;
            return 0;
        }

        /// <summary>
        /// The token of s, adding s to the table when it is not there yet.
        /// </summary>
        public static int intern(string s)
        {
            int t = tokenFromStr(s);
            if (t > 0 || s == "")
                return t;
            strings.Add(s);
            return strings.Count - 1;
        }

        public static string str(int token)
        {
            if (token < 0 || token >= strings.Count)
                return "";
            return strings[token];
        }

        public static int indexOf(List<int> tokens, int token)
        {
            return tokens.IndexOf(token);
        }
    }

    public enum datatype { NULL = KW.tNone, INT = KW.tInt, FLOAT = KW.tFloat, STRING = KW.tStr, LIST = KW.tList, DICT = KW.tDict, INSTANCE = KW.tInst, FILE = KW.tFile }

    /// <summary>
    /// Codes that member handlers return; from KEYWORD_ERROR up they are run-time error codes.
    /// </summary>
    public enum prodErrors
    {
        KEYWORD_ERROR = 256,
        BAD_TYPE_ERROR = 256, // Invalid type
        MEMBER_ERROR = 262, // Invalid object member
        ARG_COUNT_ERROR = 270, // Incorrect number of function arguments
        NOT_EVALUABLE_TO_INT_ERROR = 285, // Integer required
        OPEN_BADARGS_ERROR = 286, // String required
        OPEN_FAILED_ERROR = 287 // Cannot open file
    }
}
