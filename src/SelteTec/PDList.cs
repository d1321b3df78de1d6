/*
 * Holds a growable list of boxed script values in l and gives the interpreter typed access to it.
 * The typed insert and setValue overloads box a value directly, and the Register overloads switch
 * on typeID to reach them. Every append is an insert at l.Count. remove, removeRange and getRange
 * turn a negative index into one counted from the end, but the single-element getters and setters
 * do not. indexOf treats ints and doubles as equal when they are numerically equal, and matches
 * lists, dicts and instances only by identity. toString and itemComparer recurse into or order
 * nested values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteTec
{
    public class PDList
    { // generic boxed list

        /// <summary>
        /// Public and sometimes replaced as a whole: PDDict.keys and getRange with step 1 assign a
        /// new List here, so code should not keep an old reference to l expecting it to track the
        /// PDList.
        /// </summary>
        public List<Object> l;

        public int len
        {
            get
            {
                return l.Count;
            }
        }

        public PDList()
        { // default constructor
            l = new List<object>();
        }
        /// <summary>
        /// Shallow copy: the element list is new, but nested PDList, PDDict and PDInst elements are
        /// the same objects as in listVal.
        /// </summary>
        public PDList(PDList listVal)
        { // copy constructor
            l = new List<Object>(listVal.l);
        }
        /// <summary>
        /// Copies src first, so neither operand changes; for example [1,2] + [3] gives a new
        /// [1,2,3].
        /// </summary>
        public static PDList operator + (PDList src, PDList listVal)
        { // list addition
            PDList r = new PDList(src);
            r.l.AddRange(listVal.l);
            return r;
        }

        /// <summary>
        /// Passes idx straight to List.Insert, so it must lie in 0..len; negative indices are not
        /// adjusted here, and List.Insert throws ArgumentOutOfRangeException for them.
        /// </summary>
        public void insert(int idx, int intVal)
        {
            l.Insert(idx, intVal);
        }
        public void insert(int idx, double floatVal)
        {
            l.Insert(idx, floatVal);
        }
        public void insert(int idx, String strVal)
        {
            l.Insert(idx, strVal);
        }
        public void insert(int idx, PDList listVal)
        {
            l.Insert(idx, listVal);
        }
        public void insert(int idx, PDDict dictVal)
        {
            l.Insert(idx, dictVal);
        }
        public void insert(int idx, PDInst instVal)
        {
            l.Insert(idx, instVal);
        }
        public void insert(int idx, Object val, int oTypeID)
        {
            l.Insert(idx, val);
        }
        /// <summary>
        /// Picks the typed overload from reg.typeID. Any other typeID, such as tNone or tFile,
        /// stores reg.o as it is.
        /// </summary>
        public void insert(int idx, Register reg)
        {
            switch (reg.typeID)
            {
                case KW.tInt:
                    insert(idx, (int)reg.o);
                    break;
                case KW.tFloat:
                    insert(idx, (double)reg.o);
                    break;
                case KW.tStr:
                    insert(idx, reg.o as String);
                    break;
                case KW.tList:
                    insert(idx, reg.o as PDList);
                    break;
                case KW.tDict:
                    insert(idx, reg.o as PDDict);
                    break;
                case KW.tInst:
                    insert(idx, reg.o as PDInst);
                    break;
                default:
            insert(idx, reg.o, reg.typeID);
                    break;
            }
        }


        /// <summary>
        /// Appending is inserting at l.Count, so every append overload adds the value after the
        /// last element.
        /// </summary>
        public void append(int intVal)
        {
            insert(l.Count, intVal);
        }
        public void append(double floatVal)
        {
            insert(l.Count, floatVal);
        }
        public void append(String strVal)
        {
            insert(l.Count, strVal);
        }
        public void append(PDList listVal)
        {
            insert(l.Count, listVal);
        }
        public void append(PDDict dictVal)
        {
            insert(l.Count, dictVal);
        }
        public void append(PDInst instVal)
        {
            insert(l.Count, instVal);
        }
        public void append(Object val, int oTypeID)
        {
            insert(l.Count, val, oTypeID);
        }
        public void append(Register reg)
        {
            insert(l.Count, reg);
        }

        /// <summary>
        /// A negative idx has len added once: with 5 elements, -1 becomes 4, the last one. An idx
        /// below -len stays negative and RemoveAt throws.
        /// </summary>
        public void remove(int idx)
        {
            if (idx < 0) // this allows for negative indexing at the ABI level
                idx += l.Count; // i CAN add
            l.RemoveAt(idx);
        }
        /// <summary>
        /// Removes from idx1 up to but not including idx2, after both are adjusted. With 5
        /// elements, (1,-1) becomes (1,4) and removes indices 1 to 3. idx2 must not end up below
        /// idx1, or RemoveRange receives a negative count and throws.
        /// </summary>
        public void removeRange(int idx1, int idx2)
        {
            if (idx1 < 0) // this allows for negative indexing at the ABI level
                idx1 += l.Count; // i CAN add
            if (idx2 < 0) // this allows for negative indexing at the ABI level
                idx2 += l.Count; // i CAN add
            l.RemoveRange(idx1, idx2 - idx1);
        }
        /// <summary>
        /// Does nothing on an empty list and does not return the removed element.
        /// </summary>
        public void pop()
        {
            if (l.Count > 0)
                l.RemoveAt(l.Count - 1);
        }
        public void clear()
        { // clears list without replacing object
            l.Clear();
        }
        /// <summary>
        /// Scans from idx onward, which must not be negative. It matches an int element with the
        /// same value or a double element numerically equal to it, so searching for 2 also finds
        /// 2.0.
        /// </summary>
        public int indexOf(int intVal, int idx)
        { // returns -1 if not found
            while (idx < l.Count)
            {
                if (l[idx] is int)
                {
                    if ((int)l[idx] == intVal)
                        return idx;
                }
                else if (l[idx] is double)
                {
                    if ((double)l[idx] == intVal)
                        return idx;
                }
                
                idx++;
            }
            return -1;
        }
        /// <summary>
        /// Matches in the same way as the int overload: searching for 3.0 also finds the int 3.
        /// </summary>
        public int indexOf(double floatVal, int idx)
        { // returns -1 if not found
            while (idx < l.Count)
            {
                if (l[idx] is int)
                {
                    if ((int)l[idx] == floatVal)
                        return idx;
                }
                else if (l[idx] is double)
                {
                    if ((double)l[idx] == floatVal)
                        return idx;
                }
                idx++;
            }
            return -1;
        }
        /// <summary>
        /// A null strVal never matches, because a null element fails the is string test.
        /// </summary>
        public int indexOf(String strVal, int idx)
        { // returns -1 if not found
            while (idx < l.Count)
            {
                if ((l[idx] is string) && ((l[idx] as string) == strVal))
                    return idx;
                idx++;
            }
            return -1;
        }

        /// <summary>
        /// PDList does not overload ==, so this matches only the same list object; a different list
        /// with equal contents is not found.
        /// </summary>
        public int indexOf(PDList listVal, int idx)
        { // returns -1 if not found
            while (idx < l.Count)
            {
                if ((l[idx] is PDList) && ((l[idx] as PDList) == listVal))
                    return idx;
                idx++;
            }
            return -1;
        }
        public int indexOf(PDDict dictVal, int idx)
        { // returns -1 if not found
            while (idx < l.Count)
            {
                if ((l[idx] is PDDict) && ((l[idx] as PDDict) == dictVal))
                    return idx;
                idx++;
            }
            return -1;
        }
        public int indexOf(PDInst instVal, int idx)
        { // returns -1 if not found
            while (idx < l.Count)
            {
                if ((l[idx] is PDInst) && ((l[idx] as PDInst) == instVal))
                    return idx;
                idx++;
            }
            return -1;
        }
        /// <summary>
        /// Uses Object ==, which compares references, so a separately boxed int or double never
        /// matches; the typed overloads handle numbers and strings.
        /// </summary>
        public int indexOf(Object val, int oTypeID, int idx)
        { // returns -1 if not found
            while (idx < l.Count)
            {
                if (l[idx] == val)
                    return idx;
                idx++;
            }
            return -1;
        }

        public void sort()
        { // x CAN change (most sorting is done with a stable algorithm, but not quick sort
            l.Sort(itemComparer);
        }
        /// <summary>
        /// Ints and doubles are compared by their numeric values. Any other pairing of types
        /// compares equal.
        /// </summary>
        public static int itemComparer(Object o1, Object o2)
        { // returns negative if 01<02, 0 if 01==02, positive if o1>o2
            // Mixed numbers compare as doubles: int 2 against double 1.5 becomes 2.0 vs 1.5, which
            // is positive.
            if (o1 is int)
            {
                if (o2 is int)
                    return ((int)o1).CompareTo((int)o2);
                else if (o2 is double)
                    return ((double)(int)o1).CompareTo((double)o2);
            }
            else if (o1 is double)
            {
                if (o2 is double)
                    return ((double)o1).CompareTo((double)o2);
                else if (o2 is int)
                    return ((double)o1).CompareTo((double)(int)o2);
            }
            else if (o1 is string)
            {
                // String.Compare without options compares using the current culture.
                if (o2 is string)
                    return String.Compare(o1 as string, o2 as string);
            }
            // Every other pairing returns 0, for example a string with an int, two lists, or null,
            // so their relative order after sort is not defined.
            return 0;
        }
        /// <summary>
        /// Negative bounds count from the end. A negative step walks from idx1 down to just above
        /// idx2. Bounds are not clipped, so they must already be within range.
        /// </summary>
        public PDList getRange(int idx1, int idx2, int step)
        { // returns a new sublist containing idx1<=k<idx2 with stride step
            // Examples with 5 elements: (0,5,2) yields indices 0,2,4, and (4,0,-1) yields 4,3,2,1,
            // stopping above idx2. A step of 0 yields an empty list, because the step > 0 branch
            // is skipped and f > idx2 fails at once.
            if (idx1 < 0) // this allows for negative indexing at the ABI level
                idx1 += l.Count; // i CAN add
            if (idx2 < 0) // this allows for negative indexing at the ABI level
                idx2 += l.Count; // i CAN add
            PDList r = new PDList();
            if (idx2 > idx1 || step < 0)
            {
                // GetRange returns a new list of the same element references, so the result can be
                // changed without affecting this list.
                if (step == 1)
                    r.l = l.GetRange(idx1, idx2 - idx1);
                else if (step > 0)
                {
                    for (int f=idx1;f<idx2;f+=step)
                        r.l.Add(l[f]);
                }
                else
                {
                    for (int f = idx1; f > idx2; f += step)
                        r.l.Add(l[f]);
                }
            }
            return r;
        }
        public Object getValue(int idx)
        {
            return l[idx];
        }
        /// <summary>
        /// These getters use the index as given, with no negative adjustment. getInt and getFloat
        /// throw on a value of another type, while getString, getList and getInst return null
        /// instead.
        /// </summary>
        public int getInt(int idx)
        {
            return (int)l[idx];
        }
        public double getFloat(int idx)
        {
            return (double)l[idx];
        }
        /// <summary>
        /// An int 3 comes back as 3.0; any element that is neither int nor double throws
        /// InvalidCastException.
        /// </summary>
        public double getForcedFloat(int idx)
        { // if this value is an int, return a float equivalent
            if (l[idx] is double)
                return (double)l[idx];
            return (int)l[idx];
        }
        public String getString(int idx)
        {
            return l[idx] as String;
        }
        public PDList getList(int idx)
        {
            return l[idx] as PDList;
        }
        public PDInst getInst(int idx)
        {
            return l[idx] as PDInst;
        }
        public void setValue(int idx, int intVal)
        {
            l[idx] = intVal;
        }
        public void setValue(int idx, double floatVal)
        {
            l[idx] = floatVal;
        }
        public void setValue(int idx, String strVal)
        {
            l[idx] = strVal;
        }
        public void setValue(int idx, PDList listVal)
        {
            l[idx] = listVal;
        }
        public void setValue(int idx, PDDict dictVal)
        {
            l[idx] = dictVal;
        }
        public void setValue(int idx, PDInst instVal)
        {
            l[idx] = instVal;
        }
        public void setValue(int idx, Object val, int oTypeID)
        {
            l[idx] = val;
        }
        /// <summary>
        /// Dispatches on reg.typeID in the same way as insert(int, Register).
        /// </summary>
        public void setValue(int idx, Register reg)
        {
            switch (reg.typeID)
            {
                case KW.tInt:
                    setValue(idx, (int)reg.o);
                    break;
                case KW.tFloat:
                    setValue(idx, (double)reg.o);
                    break;
                case KW.tStr:
                    setValue(idx, reg.o as String);
                    break;
                case KW.tList:
                    setValue(idx, reg.o as PDList);
                    break;
                case KW.tDict:
                    setValue(idx, reg.o as PDDict);
                    break;
                case KW.tInst:
                    setValue(idx, reg.o as PDInst);
                    break;
                default:
                    setValue(idx, reg.o, reg.typeID);
                    break;
            }
        }



        /// <summary>
        /// With 5 elements, 9 becomes 5, -8 becomes -5, and -2 is unchanged. The result is still
        /// signed, so it suits the methods here that add len to negative bounds, such as getRange,
        /// where -5 becomes 0.
        /// </summary>
        public int clipIndex(int idx)
        { // clamps idx to the range -len..len
            if (idx > l.Count)
                idx = l.Count;
            if (idx < -l.Count)
                idx = -l.Count;
            return idx;
        }

        public String toString()
        {
            // Builds "[ " and then "value," for each element. Dropping the last character turns
            // the trailing comma into "]", so [1,"a"] prints as "[ 1,a]". An empty list loses the
            // space instead and prints as "[]".
            String s = "[ ";
            for (int f = 0; f < l.Count; f++)
            {
                Object o = l[f];
                if (o is int)
                    s += String.Format("{0},", (int)o);
                else if (o is double)
                    s += String.Format("{0},", (double)o);
                else if (o is String)
                    s += String.Format("{0},", (o as String));
                else if (o is PDList)
                    s += String.Format("{0},", (o as PDList).toString());
                else if (o is PDDict)
                    s += String.Format("{0},", (o as PDDict).toString());
                else if (o is PDInst)
                    s += String.Format("{0},", (o as PDInst).toString());
                else if (o == null)
                    s += "null,";
                else
                    s += "unk,";
            }
            s = s.Substring(0, s.Length - 1) + "]";
            return s;
        }

    }
}
