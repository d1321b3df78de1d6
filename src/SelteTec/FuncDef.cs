/*
 * Holds the compiler's record of one script function: its ids, owning class, code entry and exit
 * points, stack sizing counts, and per-parameter names, types, flags and default values. The
 * source constructor takes a fresh funcID from a shared static counter and marks the function as a
 * member when given a nonzero classID. It also classifies each parameter's default from a
 * token/value pair and counts the required leading parameters. serialize and the PDDict
 * constructor convert the record to and from JSON-style object text using the same key names, and
 * getStackFrameSize sums the counts into a frame slot total.
 */
using System;
using System.Collections.Generic;

namespace SelteTec
{
	public class FuncDef {
		/// <summary>
		/// Bit values combined with bitwise OR into the int flags field; ParamFlags values are
		/// stored the same way, one int per parameter in paramFlags.
		/// </summary>
		public enum FuncFlags {
			FF_BUILTIN = 1,
			FF_LVALUE = 2,
			FF_CONSTRUCTOR = 4,
			FF_DESTRUCTOR = 8,
			FF_OPTIMIZED = 16,
			FF_MEMBER = 32,
			FF_STATIC = 64,
			FF_CALLED = 128
		}
		
		public enum ParamFlags {
			PF_BUILTIN = 1,
			PF_LVALUE = 2,
			PF_OPTIONAL = 4,
			PF_THIS = 8,
			PF_OPTIMIZED = 16,
		}
		
		public static List<FuncDef> funcDefs = new List<FuncDef >();
		/// <summary>
		/// Next funcID to hand out; only the source constructor reads and increments it.
		/// </summary>
		public static int nextFunc = 0;

        public int fileID;
        public int modScope;
        public int name; // = tokenString.ID
        public int funcID;
        public int classID;
        public int filePos;
		public int docString;
        public int flags;
        public int entryPoint;
        public int exitPoint;
        /// <summary>
        /// Starts at 1 in the source constructor and counts toward getStackFrameSize.
        /// </summary>
        public int regCount;
        public int paramCount;
        public int reqParamCount;
        public int localCount;
        /// <summary>
        /// paramNames, paramDefaultValues, paramTypes and paramFlags are parallel: the source
        /// constructor appends exactly one entry to each per argument, so index i describes the
        /// same parameter in all four.
        /// </summary>
        public List<int> paramNames;
        public List<int> paramDefaultValues;
        public List<int> paramTypes;
        public List<int> paramFlags;
        public List<int> localNames;
        public List<int> forcedGlobal;

		/// <summary>
		/// argDefaults must hold two ints per argument, a token kind at 2*i and its value at 2*i+1,
		/// so it needs at least twice as many entries as argNames or the indexing below throws.
		/// </summary>
		public FuncDef( int fID, int mScope, int cID, int nameToken, int fPos, int entry, List<int> argNames, List<int> argDefaults ){
		    fileID = fID;
		    modScope = mScope;
		    name = nameToken;
		    funcID = nextFunc++;
		    classID = cID;
		    filePos = fPos;
		    entryPoint = entry;
		    // exitPoint starts equal to entryPoint; this constructor does not move it.
		    exitPoint = entry;
		    docString = 0;
		    // A nonzero classID sets FF_MEMBER; classID 0 leaves flags at 0.
		    flags = (classID!=0)?(int)FuncFlags.FF_MEMBER:0;
		    regCount = 1;
		    paramCount = argNames.Count;
		    reqParamCount = 0;
		    localCount = 0;
    
		    paramNames = new List<int >();
		    paramDefaultValues = new List<int >();
		    paramTypes = new List<int >();
		    paramFlags = new List<int >();
		    localNames = new List<int >();
		    forcedGlobal = new List<int >();
		
		    for( int i=0; i<argNames.Count; i++ ){
				paramNames.Add( argNames[i] );
		        int defToken = argDefaults[i*2];
				int defVal = argDefaults[i*2+1];
		        // Kind 0 means no default: type 0, flags 0 and default 0, so the parameter stays
		        // required.
		        if ( defToken == 0 ){
		            paramTypes.Add( 0 );
		            paramFlags.Add( 0 );
		            paramDefaultValues.Add( 0 );
		        } else {
		            // Literal defaults keep the literal's value and get type code 1, 2 or 3 for
		            // string, int and float, with PF_OPTIONAL set. For kind T_INT with value 5,
		            // the parameter gets type 2, flag 4 and default 5.
		            switch( defToken ){
					    case KW.T_STRING: // literal string
		                    paramTypes.Add( 1 );
		                    paramFlags.Add( (int)ParamFlags.PF_OPTIONAL );
		                    paramDefaultValues.Add( defVal);
		                    break;
					    case KW.T_INT: // literal integer
		                    paramTypes.Add( 2 );
		                    paramFlags.Add( (int)ParamFlags.PF_OPTIONAL );
		                    paramDefaultValues.Add( defVal );
		                    break;
					    case KW.T_FLOAT: // literal float
		                    paramTypes.Add( 3 );
		                    paramFlags.Add( (int)ParamFlags.PF_OPTIONAL );
		                    paramDefaultValues.Add( defVal );
		                    break;
					    case KW.T_KEYWORD: // keyword
		                    // Only the null keyword counts as a default (type 6, value 0); any
		                    // other keyword, like any unknown kind, leaves the parameter with no
		                    // default and so required.
		                    if( defVal == (int)KW.Keywords.K_NULL ){
		                        paramTypes.Add( 6 );
		                        paramFlags.Add( (int)ParamFlags.PF_OPTIONAL );
		                        paramDefaultValues.Add( 0 );
		                    }
							else {
		                        paramTypes.Add( 0 );
		                        paramFlags.Add( 0 );
		                        paramDefaultValues.Add( 0 );
							}
		                    break;
					    default:
		                    paramTypes.Add( 0 );
		                    paramFlags.Add( 0 );
		                    paramDefaultValues.Add( 0 );
		                    break;
					}
		        }
		    }// end for i

            // count parameters before the first optional one
            for (int i = 0; i < argNames.Count; i++)
            {
                // The count stops at the first PF_OPTIONAL parameter, so later parameters are not
                // counted even if they have no default; flags [0,4,0] give reqParamCount 1.
                if ((paramFlags[i] & (int)ParamFlags.PF_OPTIONAL) != 0)
                    break;
                reqParamCount++;
            }
			
		} // end FuncDef constructor (from source)

		// constructor from stored file
		public FuncDef( PDDict srcDict ){
			// Reads the same keys that serialize writes; localNames and forcedGlobal are filled
			// only here, since the source constructor leaves them empty.
			PDList readList;
		    fileID = srcDict.getInt("fileID", 0);
		    modScope = srcDict.getInt("modScope", 0);
		    name = srcDict.getInt("name", 0);
		    funcID = srcDict.getInt("funcID", 0);
		    classID = srcDict.getInt("classID", 0);
		    filePos = srcDict.getInt("filePos", 0);
		    docString = srcDict.getInt("docString", 0);
		    flags = srcDict.getInt("flags", 0);
		    entryPoint = srcDict.getInt("entryPoint", 0);
		    exitPoint = srcDict.getInt("exitPoint", 0);
		    regCount = srcDict.getInt("regCount", 0);
		    paramCount = srcDict.getInt("paramCount", 0);
		    reqParamCount = srcDict.getInt("reqParamCount", 0);
		    localCount = srcDict.getInt("localCount", 0);

		    paramNames = new List<int >();
		    paramDefaultValues = new List<int >();
		    paramTypes = new List<int >();
		    paramFlags = new List<int >();
		    localNames = new List<int >();
		    forcedGlobal = new List<int >();

			readList = srcDict.d["paramNames"] as PDList;
			for (int i=0; i<readList.len; i++)
				paramNames.Add( (int) readList.getValue(i) );

			readList = srcDict.d["paramDefaultValues"] as PDList;
			for (int i=0; i<readList.len; i++)
				paramDefaultValues.Add( (int) readList.getValue(i) );

			readList = srcDict.d["paramTypes"] as PDList;
			for (int i=0; i<readList.len; i++)
				paramTypes.Add( (int) readList.getValue(i) );

			readList = srcDict.d["paramFlags"] as PDList;
			for (int i=0; i<readList.len; i++)
				paramFlags.Add( (int) readList.getValue(i) );

			readList = srcDict.d["localNames"] as PDList;
			for (int i=0; i<readList.len; i++)
				localNames.Add( (int) readList.getValue(i) );

			readList = srcDict.d["forcedGlobal"] as PDList;
			for (int i=0; i<readList.len; i++)
				forcedGlobal.Add( (int) readList.getValue(i) );
        }

		// return string for serialized function definition (as part of bytecode)
		public string serialize() {
			// Same text layout as ClassDef.serialize: scalars first, then each list as "[ " plus
			// one "n," per entry with the last comma trimmed, so [1,2] gives [ 1,2] and an empty
			// list gives [ ].
			int i;
			string initString;
			string rString = "{";

			initString = String.Format( "\"name\":{0}, \"classID\":{1}, \"modScope\":{2}, \"fileID\":{3}, \"funcID\":{4}, \"filePos\":{5}, \"docString\":{6}, \"flags\":{7}, \"entryPoint\":{8}, \"exitPoint\":{9}, \"regCount\":{10}, \"paramCount\":{11}, \"reqParamCount\":{12}, \"localCount\":{13}, ",
			name, classID, modScope, fileID, funcID, filePos, docString, flags, entryPoint, exitPoint, regCount, paramCount, reqParamCount, localCount );
			rString += initString;

			rString += " \"paramNames\":[ ";
			for( i=0; i<paramNames.Count; i++ ){
				initString = String.Format( "{0},",
				paramNames[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"paramDefaultValues\":[ ";
			for( i=0; i<paramDefaultValues.Count; i++ ){
				initString = String.Format( "{0},",
				paramDefaultValues[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"paramTypes\":[ ";
			for( i=0; i<paramTypes.Count; i++ ){
				initString = String.Format( "{0},",
				paramTypes[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"paramFlags\":[ ";
			for( i=0; i<paramFlags.Count; i++ ){
				initString = String.Format( "{0},",
				paramFlags[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"localNames\":[ ";
			for( i=0; i<localNames.Count; i++ ){
				initString = String.Format( "{0},",
				localNames[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";
			
			rString += ", \"forcedGlobal\":[ ";
			for( i=0; i<forcedGlobal.Count; i++ ){
				initString = String.Format( "{0},",
				forcedGlobal[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";
			
			rString += "}";
			
			return rString;
		}// end serialize

		// size of the stack frame the function needs
		public int getStackFrameSize() {
			// One slot for the declaration count plus one per argument, local and temp register;
			// paramCount 2, localCount 3 and regCount 1 give 7.
			return 1 // declaration count
				+ paramCount // arguments
				+ localCount // local vars
				+ regCount; // temp registers
		}// end getStackFrameSize
		
	} // end class funcDef
} // end namespace
