using System;
using System.Collections.Generic;

namespace SelteTec
{
    /// <summary>
    /// A script class instance. Member variables live in vArr and are indexed by the positions in
    /// the class's member name list.
    /// </summary>
    public class PDInst
    {

        public ClassDef cd;
        public List<object> vArr;
        public int baseClassID, uid;
        public static int runningUid = 0;

        /// <summary>
        /// A derived instance reuses the base instance's uid and its vArr object itself, not a
        /// copy, so members added through either are visible to both. baseClassID records the base
        /// class's classID and is 0 for a fresh instance.
        /// </summary>
        public PDInst(ClassDef classDef, PDInst superInst)
        { // superInst should be non-null if initing a derived class
            cd = classDef;
            if (superInst != null)
            { // inherited value list
                uid = superInst.uid;
                baseClassID = superInst.cd.classID;
                vArr = superInst.vArr;
            }
            else
            { // fresh class
                // runningUid is static and only incremented, so each fresh root instance gets a
                // distinct id in increasing order.
                uid = runningUid++;
                baseClassID = 0; // default
                vArr = new List<object>();
            }
                
        }

        /// <summary>
        /// Appends memberVarCount nulls rather than resetting the list, so on a shared vArr a
        /// derived class adds its slots after the ones already there.
        /// </summary>
        public void initMembers()
        { // init value list to all null
            for (int f = 0; f < cd.memberVarCount; f++)
                vArr.Add(null);
        }

        public int indexForFunc(int kValStringID)
        { // returns -1 if kValStringID is not a member
            return KW.indexOf(cd.memberFuncNames, kValStringID);
        }

        public int indexFor(int kValStringID)
        { // returns -1 if kValStringID is not a member
            return KW.indexOf(cd.memberVarNames, kValStringID);
        }
        public int indexFor(String kVal)
        { // returns -1 if kVal is not a member
            int k = KW.tokenFromStr(kVal);
            // A token of zero or less is treated as unknown, and the name lookup is skipped.
            if (k <= 0)
                return -1;
            return indexFor(k);
        }
        public int dynamicIndexFor(String kVal)
        { // always returns -1; stub for future use
            return -1;
        }


        /// <summary>
        /// Assumes the slot holds int or double; any other content makes the int unbox throw.
        /// </summary>
        public double getForcedFloat(int idx)
        { // if this value is an int, return a float equivalent
            if (vArr[idx] is double)
                return (double)vArr[idx];
            return (int)vArr[idx];
        }



        public String toString()
        {
            return "<class " + KW.str(cd.name) + ">";
        }

    }
}
