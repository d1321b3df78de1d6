using System;
using static System.Math;

namespace SelteTec
{
    /// <summary>
    /// typeID must stay consistent with the boxed o, because conversions unbox by typeID. For
    /// tRange, o holds an int and extra1 and extra2 hold the other two parts.
    /// </summary>
    public class Register
    { // a register is a variant type that can hold a value and it's type, so that objects are of a fixed size while still being loosely typed


        public int typeID; // type of the held value
        public int extra1, extra2, prev, next; // extra data when additional information is needed to resolve the type
        public Object o; // the held value

        public Register()
        {
            typeID = KW.tNone;
            extra1 = 0;
            extra2 = 0;
            prev = 0;
            next = 0;
            o = null;
        }
        /// <summary>
        /// extra1 and extra2 are copied only for tRange, so for other types any old extras on this
        /// register stay in place.
        /// </summary>
        public void set(Register reg)
        { // makes this register a copy of reg
            typeID = reg.typeID;
            o = reg.o;
            if (typeID==KW.tRange)
            {
                extra1 = reg.extra1;
                extra2 = reg.extra2;
            }
        }
        /// <summary>
        /// Only extra1 is reset. extra2, prev and next keep their old values.
        /// </summary>
        public void setNull()
        {
            typeID = KW.tNone;
            extra1 = 0;
            o = null;
        }
        public void setInt(int intVal)
        {
            typeID = KW.tInt;
            extra1 = 0;
            o = intVal;
        }
        public void setFloat(double floatVal)
        {
            typeID = KW.tFloat;
            extra1 = 0;
            o = floatVal;
        }
        public void setString(String strVal)
        {
            typeID = KW.tStr;
            extra1 = 0;
            o = strVal;
        }
        public void setList(PDList listVal)
        {
            typeID = KW.tList;
            extra1 = 0;
            o = listVal;
        }
        public void setDict(PDDict dictVal)
        {
            typeID = KW.tDict;
            extra1 = 0;
            o = dictVal;
        }
        public void setInst(PDInst instVal)
        {
            typeID = KW.tInst;
            extra1 = 0;
            o = instVal;
        }
        public void setObj(Object objVal, int oTypeID)
        {
            typeID = oTypeID;
            extra1 = 0;
            o = objVal;
        }
        public void setFromList(PDList listVal, int idx)
        {
            setAny(listVal.getValue(idx));
        }
        public void setFromDict(PDDict dictVal, String k)
        {
            setAny(dictVal.d[k]);
        }
        public void setFromInst(PDInst instVal, int idx)
        {
            setAny(instVal.vArr[idx]);
        }
        /// <summary>
        /// Tests val's runtime type in order; null becomes tNone, and any type not listed becomes
        /// tIntrinsic. A Register, as a variable keeps a range, is copied.
        /// </summary>
        public void setAny(Object val)
        {
            if (val is Register)
            {
                set((Register)val);
                return;
            }
            o = val;
            if (val is int)
                typeID = KW.tInt;
            else if (o is double)
                typeID = KW.tFloat;
            else if (o is string)
                typeID = KW.tStr;
            else if (o is PDList)
                typeID = KW.tList;
            else if (o is PDDict)
                typeID = KW.tDict;
            else if (o is PDInst)
                typeID = KW.tInst;
            else if (o == null)
                typeID = KW.tNone;
            else if (o is PDFile)
                typeID = KW.tFile;
            else
                typeID = KW.tIntrinsic;
        }
        public Object objFromReg()
        { // if this is a range object, return a list
            if (typeID == KW.tRange)
                return listFromRange();
            return o;
        }
        /// <summary>
        /// Packs the range as [start, extra1, extra2], using the same three values that toString
        /// shows.
        /// </summary>
        public PDList listFromRange()
        {
            PDList arr = new PDList();
            arr.append((int)o);
            arr.append(extra1);
            arr.append(extra2);
            return arr;
        }
        public void int2Float()
        {
            setFloat((int)o);
        }
        public void float2Int()
        {
            // Floors instead of truncating, so -2.5 becomes -3.
            setInt((int)Math.Floor((double)o));
        }
        public void int2Str()
        {
            setString(((int)o).ToString());
        }
        public void float2Str()
        {
            setString(((double)o).ToString());
        }
        /// <summary>
        /// Input that fails to parse, or is null, becomes 0 instead of throwing.
        /// </summary>
        public void str2int()
        {
            try
            {
                setInt(int.Parse(o as string));
            }
            catch
            {
                setInt(0);
            }
        }
        public void str2Float()
        {
            try
            {
                // double.Parse uses the current culture, so the accepted decimal separator depends
                // on the machine.
                setFloat(double.Parse(o as string));
            }
            catch
            {
                setFloat(0.0);
            }
        }
        /// <summary>
        /// Converts the register in place, so afterwards it holds the int and no longer holds the
        /// float.
        /// </summary>
        public int forceInt()
        { // if the object is a float, convert it. then return the int value
            if (typeID == KW.tFloat)
                float2Int();
            return (int)o;
        }
        public double forceFloat()
        { // if the object if an int, convert it. then return the float value
            if (typeID == KW.tInt)
                int2Float();
            return (double)o;
        }
        /// <summary>
        /// Replaces the value with its text form; the register ends up as tStr.
        /// </summary>
        public void toString()
        { // convert value to a string
            int T = typeID;
            if (T == KW.tNone)
                setString("None");
            else if (T == KW.tInt)
                int2Str();
            else if (T == KW.tFloat)
                float2Str();
            else if (T == KW.tStr)
            {
                // if it's already a string, do nothing
            }
            else if (T == KW.tList)
                setString((o as PDList).toString());
            else if (T == KW.tDict)
                setString((o as PDDict).toString());
            else if (T == KW.tInst)
                setString((o as PDInst).toString());
            else if (T == KW.tRange)
                setString(String.Format("<range {0}:{1}:{2}>", (int)o, extra1, extra2));
            else if (o == null)
                setString("None");
            else
                setString("Type="+typeID.ToString());
        }

        public int i
        { // integer accessor
            get
            {
                return (int)o;
            }
            set
            {
                setInt(value);
            }
        }

        public double f
        { // float accessor
            get
            {
                return (double)o;
            }
            set
            {
                setFloat(value);
            }
        }

        public String s
        { // text accessor
            get
            {
                return o as String;
            }
        }

        public PDList asList()
        { // safe cast
            if (o is PDList)
                return (PDList)o;
            return null;
        }
        public PDDict asDict()
        { // safe cast
            if (o is PDDict)
                return (PDDict)o;
            return null;
        }
        public PDInst asInst()
        { // safe cast
            if (o is PDInst)
                return (PDInst)o;
            return null;
        }


    }
}
