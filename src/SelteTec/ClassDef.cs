/*
 * Holds the compiler's record of one script class: its name token, ids, superclass link, flags,
 * and the names, ids, types and default values of its instance and static members. The source-side
 * constructor numbers each class from a shared static counter. It then looks up the superclass by
 * name token in the shared classDefs list and copies that class's member lists, so inherited
 * members come first. serialize writes the record as JSON-style object text, and the PDDict
 * constructor rebuilds an instance from the same keys, keeping the stored classID instead of
 * drawing a new one.
 */
using System;
using System.Collections.Generic;

namespace SelteTec
{
	public class ClassDef {
		/// <summary>
		/// Bit values; the int flags field can hold any OR-combination of them, tested with a
		/// bitwise AND.
		/// </summary>
		public enum ClassFlags {
			CF_BUILTIN = 1,
			CF_GLOBAL = 2,
			CF_CONSTRUCTOR = 4,
			CF_DESTRUCTOR = 8,
			CF_TYPE = 16,
			CF_INSTANCE = 32,
			CF_DYNAMIC = 64,
			CF_BASE = 128,
		}
		
		/// <summary>
		/// Shared registry that the source constructor searches for superclasses; the search starts
		/// at index 1, so the entry at index 0 is never matched as a superclass.
		/// </summary>
		public static List<ClassDef> classDefs = new List<ClassDef >();
		/// <summary>
		/// Next classID to hand out; each source-built ClassDef takes the current value and
		/// increments it, while the PDDict constructor leaves it untouched.
		/// </summary>
		public static int nextClass = 0;

		public int fileID;
		public int modScope;
		public int name;// = tokenString.ID
		public int classID;
		/// <summary>
		/// Superclass name token as given in source; derivedClassID holds the resolved classID, or
		/// 0 when no registered class at index 1 or above has that name.
		/// </summary>
		public int derived;// = tokenString.ID
		public int derivedClassID;
		public int filePos;
		public int docString;
		public int flags;
		/// <summary>
		/// The counts are kept alongside the lists and are copied or read separately from them;
		/// nothing in this class recomputes a count from a list's length.
		/// </summary>
		public int memberVarCount;
		public int staticMemberVarCount;
		public int memberFuncCount;
		public int staticMemberFuncCount;
		public List<int> memberVarNames;
		public List<int> staticMemberVarNames;
	    public List<int> staticMemberDefaultValues;
	    public List<int> staticMemberVarTypes;
		public List<int> memberFuncNames;
		public List<int> memberFuncIDs;
		public List<int> staticMemberFuncNames;
		public List<int> staticMemberFuncIDs;

		/// <summary>
		/// These two lists are not inherited, not written by serialize and not read from a PDDict,
		/// so they start empty in both constructors.
		/// </summary>
		public List<int> memberTokenToIdx;
		public List<int> memberTokenType;

		/// <summary>
		/// The tokens, ids and file position are stored as given; only classID and the superclass
		/// fields are derived here.
		/// </summary>
		public ClassDef(int fID, int mScope, int nameToken, int derivedToken, int fPos){
		    fileID = fID;
		    modScope = mScope;
		    name = nameToken;
		    classID = nextClass++;
		    derived = derivedToken;
		    derivedClassID = 0;
		    filePos = fPos;
			// Index into classDefs of the superclass; 0 means none was found, which is why slot 0
			// can never serve as a superclass.
			int derivedClassDef = 0;
			for(int i=1; i<classDefs.Count; i++){
				// The first match by name token wins, so if two registered classes share a name,
				// the one at the lower index becomes the superclass.
				if( classDefs[i].name == derived ){
					derivedClassID = classDefs[i].classID;
					derivedClassDef = i;
					break;
				}				
			}
			// Counters and flags start at 0 and are replaced below only when a superclass was
			// found.
			docString = 0;
			flags = 0;
			memberVarCount = 0;
			staticMemberVarCount = 0;
			memberFuncCount = 0;
			staticMemberFuncCount = 0;
			
			memberVarNames = new List<int >();
			staticMemberVarNames = new List<int >();
			staticMemberDefaultValues = new List<int >();
        	staticMemberVarTypes = new List<int >();
			memberFuncNames = new List<int >();
			memberFuncIDs = new List<int >();
			staticMemberFuncNames = new List<int >();
			staticMemberFuncIDs = new List<int >();
            memberTokenToIdx = new List<int > ();
	        memberTokenType = new List<int > ();

			// Each list is copied with AddRange into this class's own new list, so members added
			// to the subclass later do not change the superclass. For example, a superclass with
			// memberVarCount 2 and names [10,11] gives the new class count 2 and names [10,11]
			// before any of its own members are appended.
			if ( derivedClassDef > 0 ){
				// auto build list from super class
				ClassDef dcd = classDefs[ derivedClassDef ];
				memberVarCount = dcd.memberVarCount;
				memberVarNames.AddRange( dcd.memberVarNames );
				staticMemberVarCount = dcd.staticMemberVarCount;
				staticMemberVarNames.AddRange( dcd.staticMemberVarNames );
				staticMemberDefaultValues.AddRange( dcd.staticMemberDefaultValues );
				staticMemberVarTypes.AddRange( dcd.staticMemberVarTypes );
				memberFuncCount = dcd.memberFuncCount;
				memberFuncIDs.AddRange( dcd.memberFuncIDs );
				memberFuncNames.AddRange( dcd.memberFuncNames );
				staticMemberFuncCount = dcd.staticMemberFuncCount;
				staticMemberFuncIDs.AddRange( dcd.staticMemberFuncIDs );
				staticMemberFuncNames.AddRange( dcd.staticMemberFuncNames );
			}
		} // end ClassDef constructor
		
		// constructor for ClassDefs stored at the end of compiled code
		public ClassDef( PDDict srcDict ){
			// Scalars are read with getInt, passing 0 as the second argument; the lists are read
			// straight from d and need key names that match the ones serialize writes.
			PDList readList;
			name = srcDict.getInt("name", 0);
			classID = srcDict.getInt("classID", 0);
			modScope = srcDict.getInt("modScope", 0);
			fileID = srcDict.getInt("fileID", 0);
			derived = srcDict.getInt("derived", 0);
			derivedClassID = srcDict.getInt("derivedClassID", 0);
			filePos = srcDict.getInt("filePos", 0);
			docString = srcDict.getInt("docString", 0);
			flags = srcDict.getInt("flags", 0);
			memberVarCount = srcDict.getInt("memberVarCount", 0);
			memberFuncCount = srcDict.getInt("memberFuncCount", 0);
			staticMemberVarCount = srcDict.getInt("staticMemberVarCount", 0);
			staticMemberFuncCount = srcDict.getInt("staticMemberFuncCount", 0);
			
			memberVarNames = new List<int >();
			staticMemberVarNames = new List<int >();
			staticMemberDefaultValues = new List<int >();
			staticMemberVarTypes = new List<int >();
			memberFuncNames = new List<int >();
			memberFuncIDs = new List<int >();
			staticMemberFuncNames = new List<int >();
			staticMemberFuncIDs = new List<int >();
            memberTokenToIdx = new List<int > ();
	        memberTokenType = new List<int > ();

			readList = srcDict.d["memberVarNames"] as PDList;
			for (int i=0; i<readList.len; i++)
				memberVarNames.Add( (int) readList.getValue(i) );
			
			readList = srcDict.d["memberFuncNames"] as PDList;
			for (int i=0; i<readList.len; i++)
				memberFuncNames.Add( (int) readList.getValue(i) );
			
			readList = srcDict.d["memberFuncIDs"] as PDList;
			for (int i=0; i<readList.len; i++)
				memberFuncIDs.Add( (int) readList.getValue(i) );
			
			readList = srcDict.d["staticMemberVarNames"] as PDList;
			for (int i=0; i<readList.len; i++)
				staticMemberVarNames.Add( (int) readList.getValue(i) );
			
			readList = srcDict.d["staticMemberDefaultValues"] as PDList;
			for (int i=0; i<readList.len; i++)
				staticMemberDefaultValues.Add( (int) readList.getValue(i) );

			readList = srcDict.d["staticMemberVarTypes"] as PDList;
			for (int i=0; i<readList.len; i++)
				staticMemberVarTypes.Add( (int) readList.getValue(i) );
			
			readList = srcDict.d["staticMemberFuncNames"] as PDList;
			for (int i=0; i<readList.len; i++)
				staticMemberFuncNames.Add( (int) readList.getValue(i) );
			
			readList = srcDict.d["staticMemberFuncIDs"] as PDList;
			for (int i=0; i<readList.len; i++)
				staticMemberFuncIDs.Add( (int) readList.getValue(i) );
		} // end ClassDef constructor
		
		// return string for serialized class definition (as part of bytecode)
		public string serialize() {
			int i;
			string initString;
			// Builds the text by concatenation: the scalar fields first, then each list as the
			// quoted key, a colon and "[ ", followed by one "n," per entry, with TrimEnd removing
			// the final comma before "]". For memberVarNames [3,7] this yields [ 3,7], and an
			// empty list has no comma to trim and yields [ ].
			string rString = "{";

			initString = String.Format( "\"name\":{0}, \"classID\":{1}, \"modScope\":{2}, \"fileID\":{3}, \"derived\":{4}, \"derivedClassID\":{5}, \"filePos\":{6}, \"docString\":{7}, \"flags\":{8}, \"memberVarCount\":{9}, \"memberFuncCount\":{10}, \"staticMemberVarCount\":{11}, \"staticMemberFuncCount\":{12}, ",
			name, classID, modScope, fileID, derived, derivedClassID, filePos, docString, flags, memberVarCount, memberFuncCount, staticMemberVarCount, staticMemberFuncCount );
			rString += initString;

			rString += " \"memberVarNames\":[ ";
			for( i=0; i<memberVarNames.Count; i++ ){
				initString = String.Format( "{0},",
				memberVarNames[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"memberFuncNames\":[ ";
			for( i=0; i<memberFuncNames.Count; i++ ){
				initString = String.Format( "{0},",
				memberFuncNames[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"memberFuncIDs\":[ ";
			for( i=0; i<memberFuncIDs.Count; i++ ){
				initString = String.Format( "{0},",
				memberFuncIDs[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"staticMemberVarNames\":[ ";
			for( i=0; i<staticMemberVarNames.Count; i++ ){
				initString = String.Format( "{0},",
				staticMemberVarNames[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			// Written before staticMemberDefaultValues, the reverse of the PDDict constructor's
			// read order; the reader looks each list up by key, so the order in the text does not
			// matter.
			rString += ", \"staticMemberVarTypes\":[ ";
			for( i=0; i<staticMemberVarTypes.Count; i++ ){
				initString = String.Format( "{0},",
				staticMemberVarTypes[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";
			
			rString += ", \"staticMemberDefaultValues\":[ ";
			for( i=0; i<staticMemberDefaultValues.Count; i++ ){
				initString = String.Format( "{0},",
				staticMemberDefaultValues[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"staticMemberFuncNames\":[ ";
			for( i=0; i<staticMemberFuncNames.Count; i++ ){
				initString = String.Format( "{0},",
				staticMemberFuncNames[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";

			rString += ", \"staticMemberFuncIDs\":[ ";
			for( i=0; i<staticMemberFuncIDs.Count; i++ ){
				initString = String.Format( "{0},",
				staticMemberFuncIDs[i] );
				rString += initString;
			}
			rString = rString.TrimEnd(',')+"]";
			
			rString += "}";
			
			return rString;
		}// end serialize

	} // end class ClassDef
} // end namespace
