/*
 * Maps numeric error codes to message text for the compiler and the run-time, and maps each
 * run-time error code to the keyword naming the exception it raises. All three tables are static
 * arrays indexed directly by code, so an entry's position is its code, and inserting or removing
 * an entry shifts every later code. runTimeErrors and runTimeExceptionIDs are parallel, and each
 * holds 46 entries.
 */
using System;
using System.Collections.Generic;

namespace SelteTec
{
	/// <summary>
	/// Lookup tables only, with no methods, so callers index the arrays themselves.
	/// </summary>
	public class errorLookup {
		
		/// <summary>
		/// Index 0 is the empty string for the no-error code, so real compile errors start at 1;
		/// the 29 entries run to index 28, where index 5 is the "No superclass by this name"
		/// message.
		/// </summary>
		public static string[] compileErrors = { "" // ERR_NONE
			,"Statement syntax error" // ERR_BADSTATEMENT
			,"Import error" // ERR_IMPORTERROR
			,"Already in class definition" // ERR_INCLASS
			,"Name identifier already defined" // ERR_IDALREADYDEFINED
			,"No superclass by this name" // ERR_NOSUPERCLASS
			,"Already in function definition" // ERR_INFUNCTION
			,"Function already defined in this scope" // ERR_FUNCTIONALREADYDEFINED
			,"Function argument syntax error" // ERR_ARGSYNTAXERROR
			,"Non-static member function requires first 'self' parameter" // ERR_BADMEMBERFUNCTION
			,"elif or else outside of 'if' block context" // ERR_ELOUTOFCONTEXT
			,"Statement invalid outside function definition" // ERR_STATEMENTOUTSIDEFUNC
			,"No valid control block for break statement" // ERR_BREAKOUTSIDECONTROL
			,"No valid control block for continue statement" // ERR_CONTINUEOUTSIDECONTROL
			,"No valid switch statement" // ERR_BADSWITCH
			,"except or finally outside of 'try' block context" // ERR_EXOUTOFCONTEXT
			,"Expression operand required" // ERR_NEEDEXOPERAND
			,"Assignment not allowed outside function body" // ERR_GLOBALASSIGNMENT
			,"Expected:  Binary operation or end-of-statement" // ERR_EXPECTINGBINARYOP
			,"Expected:  Expression operand or unary operation" // ERR_EXPECTINGEXP
			,"Invalid use of unary operator" // ERR_BADUNOP
			,"Mismatched enclosure symbols" // ERR_UNMATCHEDENCLOSURE
			,"Invalid use of parentheses" // ERR_BADPARENS
			,"Cannot be used as L-value" // ERR_NOTLVALUE
			,"Indirection cannot be used as L-value" // ERR_INDIRECTNOTLVALUE
			,"Import module load failure" // ERR_MODULELOADFAIL
			,"Indirection syntax error" // ERR_INDIRECTSYNTAX
			,"Invalid use of module namespace" // ERR_BADMODULENSSYNTAX
			,"Not a function or class of module" // ERR_BADMODULEACCESS
		};

		/// <summary>
		/// Unlike compileErrors, this table has no empty slot: index 0 is already a real error.
		/// Each index also selects the exception keyword at the same position in
		/// runTimeExceptionIDs. For example, index 11 "Index out of range" pairs with K_INDEXERROR,
		/// and index 32 "Called sys.exit" pairs with K_UNCATCHABLEEXCEPTION. A new message
		/// therefore has to be added at the same position in both arrays to keep the pairing.
		/// </summary>
		public static string[] runTimeErrors = { "Invalid type" // RTERR_BADTYPE=0
			,"Invalid length" // RTERR_INVALIDLENGTH
			,"Sequential container required" // RTERR_CONTAINERREQUIRED
			,"Exceeded argument length" // RTERR_ARGUMENTLENGTH
			,"Undefined operator" // RTERR_UNDEFINEDOPERATOR
			,"Invalid object instance" // RTERR_OBJECTREFERENCE
			,"Invalid object member" // RTERR_OBJECTMEMBER
			,"String key required" // RTERR_KEYREFERENCE
			,"Invalid key-value pair" // RTERR_KEYVALUEPAIR
			,"Range object requires integers" // RTERR_RANGEINTEGER
			,"Integer index or range required" // RTERR_KEYINEGERREFERNCE
			,"Index out of range" // RTERR_INDEXOUTOFRANGE
			,"Dictionary dereference requires string" // RTERR_DICTIONARYREFERENCE
			,"Invalid dictionary key" // RTERR_DICTIONARYKEY
			,"Incorrect number of function arguments" // RTERR_FUNCTIONARGCOUNT
			,"One-character string required" // RTERR_SINGLECHARACTER
			,"Integer or float type required" // RTERR_INTEGERORFLOAT
			,"Container required" // RTERR_CONTAINERTYPE
			,"Invalid type for built-in function" // RTERR_NICHEBUILTINTYPE
			,"List-like or range type required" // RTERR_LISTLIKE
			,"Invalid superclass lookup types" // RTERR_BADSUPERCLASSTYPes
			,"Invalid superclass" // RTERR_INVALIDSUPECLASS
			,"Expression not callable" // RTERR_NOTCALLABLE
			,"Unknown function" // RTERR_UNKNOWNFUNCTION
			,"Unknown identifier" // RTERR_UNKNOWNIDENTIFIER
			,"Unknown L-value type"
			,"Unhandled exception"
			,"Invalid statement code"
			,"Unimplemented function"
			,"Integer required"
			,"String required"
			,"Cannot open file"
			,"Called sys.exit"
			,"JSON parse error"
			,"JSON type unserializable"
			,"Error in DEFLATE decoding"
			,"Error in ZIP extraction"
			,"Read protect error"
			,"Write protect error"
			,"ZIP archive invalid"
			,"Bad palette format"
			,"Grid format invalid"
			,"Sprite sheet format invalid"
			,"Bad resource type"
			,"Image format invalid"
			,"Audio format invalid"
		};

		// exception raised for each run-time error, by index
		public static KW.Keywords[] runTimeExceptionIDs = { KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_SIZEERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_SIZEERROR
			,KW.Keywords.K_OPERATIONERROR
			,KW.Keywords.K_OBJECTREFERENCEERROR
			,KW.Keywords.K_OBJECTMEMBERERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_SYNTAXERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_INDEXERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_KEYERROR
			,KW.Keywords.K_PARAMERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_CLASSERROR
			,KW.Keywords.K_CLASSERROR
			,KW.Keywords.K_FUNCTIONERROR
			,KW.Keywords.K_FUNCTIONERROR
			,KW.Keywords.K_SYNTAXERROR
			,KW.Keywords.K_EXCEPTION
			,KW.Keywords.K_UNCATCHABLEEXCEPTION
			,KW.Keywords.K_SYNTAXERROR
			,KW.Keywords.K_UNCATCHABLEEXCEPTION
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_UNCATCHABLEEXCEPTION
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_TYPEERROR
			,KW.Keywords.K_IOERROR
			,KW.Keywords.K_IOERROR
		};
		
	} // end class errorLookup
} // end namespace
