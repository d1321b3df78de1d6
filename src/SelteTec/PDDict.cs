/*
 * Holds a string-keyed map of boxed script values (ints, doubles, strings, PDList, PDDict, PDInst
 * or any object) in the public field d. Typed setValue overloads add an entry or overwrite the
 * existing one, and the Register overload stores only the register's held object. Typed getters
 * check the stored runtime type and fall back to a caller default instead of converting. toString
 * renders nested lists, dicts and instances by calling their own toString.
 */
using System;
using System.Collections.Generic;

namespace SelteTec
{
    public class PDDict
    {
        /// <summary>
        /// Public so callers such as Register.setFromDict can read entries directly; d[k] there
        /// throws KeyNotFoundException for a missing key, unlike the get methods here.
        /// </summary>
        public Dictionary<String, Object> d;

        public PDDict()
        { // default constructor
            d = new Dictionary<String, Object>();
        }
        public PDDict(PDDict dictVal)
        { // copy constructor
            // Shallow copy: the new dictionary has its own entries, but nested PDList, PDDict and
            // PDInst values are the same objects as in dictVal.
            d = new Dictionary<String, Object>(dictVal.d);
        }
        public PDList keys()
        {
            // Copies the keys into a new list, so the returned PDList is a snapshot that later
            // changes to d do not touch, and vice versa.
            List<Object> r = new List<Object>(d.Keys);
            return new PDList { l = r };
        }
        public PDList values()
        {
            List<Object> r = new List<Object>(d.Values);
            return new PDList { l = r };
        }
        public void clear()
        { // clears dictionary without replacing object
            d.Clear();
        }
        public int delValue(String kVal)
        { // 0 if key did not exist, 1 if removed
            if (d.ContainsKey(kVal))
            {
                d.Remove(kVal);
                return 1;
            }
            return 0;
        }

        public void setValue(String kVal, int intVal)
        {
            d[kVal] = intVal;
        }
        public void setValue(String kVal, double floatVal)
        {
            d[kVal] = floatVal;
        }
        public void setValue(String kVal, String strVal)
        {
            d[kVal] = strVal;
        }
        public void setValue(String kVal, PDList listVal)
        {
            d[kVal] = listVal;
        }
        public void setValue(String kVal, PDDict dictVal)
        {
            d[kVal] = dictVal;
        }
        public void setValue(String kVal, PDInst instVal)
        {
            d[kVal] = instVal;
        }
        public void setValue(String kVal, Object objVal, int oTypeID)
        {
            d[kVal] = objVal;
        }
        /// <summary>
        /// Stores reg.o, the held value, rather than the Register itself, so a later setInt or
        /// similar on reg leaves this entry unchanged.
        /// </summary>
        public void setValue(String kVal, Register reg)
        {
            setValue(kVal, reg.o, reg.typeID);
        }
        /// <summary>
        /// Checks the boxed type exactly, with no conversion: a stored 3.0 makes getInt return
        /// defaultVal, and getFloat likewise ignores a stored int.
        /// </summary>
        public int getInt(String kVal, int defaultVal)
        { // defaultVal is used if kVal wasn't found or not int in list
            if (!d.ContainsKey(kVal))
                return defaultVal;
            if (d[kVal] is int)
                return (int)d[kVal];
            return defaultVal;
        }
        public double getFloat(String kVal, double defaultVal)
        { // defaultVal is used if kVal wasn't found or not float in list
            if (!d.ContainsKey(kVal))
                return defaultVal;
            if (d[kVal] is double)
                return (double)d[kVal];
            return defaultVal;
        }
        public String getString(String kVal, String defaultVal)
        { // defaultVal is used if kVal wasn't found or not string in list
            if (!d.ContainsKey(kVal))
                return defaultVal;
            if (d[kVal] is String)
                return d[kVal] as string;
            return defaultVal;
        }
        public String toString()
        {
            // Builds "{ " and then "key:value," for each entry. Dropping the last character turns
            // the trailing comma into "}", so {a:1,b:2} prints as "{ a:1,b:2}". An empty dict
            // loses the space instead and prints as "{}". Strings are not quoted.
            String s = "{ ";
            foreach (String k in d.Keys)
            {
                s += k;
                s += ":";
                Object v = d[k];
                if (v is int)
                    s += String.Format("{0},", (int)v);
                else if (v is double)
                    s += String.Format("{0},", (double)v);
                else if (v is String)
                    s += String.Format("{0},", (v as String));
                else if (v is PDList)
                    s += String.Format("{0},", (v as PDList).toString());
                else if (v is PDDict)
                    s += String.Format("{0},", (v as PDDict).toString());
                else if (v is PDInst)
                    s += String.Format("{0},", (v as PDInst).toString());
                else if (v == null)
                    s += "null,";
                else
                    s += "unk,";
            }
            s = s.Substring(0, s.Length - 1) + "}";
            return s;
        }

        public int len
        { // # of entries
            get
            {
                return d.Count;
            }

        }



    }
}
