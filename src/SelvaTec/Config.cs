/*
 * Keeps the program's settings as string pairs in one static dictionary, read from and written to
 * an INI file in the user's application data folder. loadINI sets the paths and fills vals from
 * the file, so it must run before saveINI; ensureAllDefaults then adds every default key the file
 * lacked, so the getters find them. A value can also be stored for one file under a key built from
 * that file's name, and lookups fall back to the generic key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SelvaTec
{
    public class Config
    {
        /// <summary>
        /// Separator array passed to Split when each INI line is cut at '='.
        /// </summary>
        public static char[] eqs = { '=' };

        //user presets
        public static string appFolderPath = "";
        public static string iniPath = "";
        public static string crashDumpPath = "";
        /// <summary>
        /// The getters index this directly, so a key that was never loaded or defaulted throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> vals = new Dictionary<string, string>();
        public static Dictionary<string, string> defaults = new Dictionary<string, string>
        {
            {"WINDOW_X", "0"},
            {"WINDOW_Y", "0"},
            {"WINDOW_WIDTH", "1300"},
            {"WINDOW_HEIGHT", "1000"},
            {"FULLSCREEN", "0"},
            {"SOUND_VOLUME", "1.0"},
            {"MUSIC_VOLUME", "1.0"},
            {"AIM_ASSIST", "1"},
            {"AUTO_WEAPON_SEL", "0"},
            {"RAINBOW_CYCLING", "0"},
            {"SCREEN_SHAKE", "0"},
            {"GAME_SPEED", "0"},
            {"NUMERALS", "0"},
            {"CROSSHAIR_SENSITIVITY", "1.0"},
            {"CB_PROFILE", "0"},
            {"CB_KB_MOVE", "0"},
            {"CB_MOUSE", "0"},
            {"CB_KB_FIRE", "0"},
            {"CB_KB_SEL", "0"},
            {"CB_CONT_MOVE", "0"},
            {"CB_CONT_FIRE", "2"},
            {"CB_CONT_SEL", "3"},
        };

        public static bool loadINI()
        {
            appFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            iniPath = Path.Combine(appFolderPath, "SELVATEC.INI");
            crashDumpPath = Path.Combine(appFolderPath, "selvatec_crash_dump.txt");
            // a new account may not have the folder yet, and saveINI and the crash dump write there
            Directory.CreateDirectory(appFolderPath);
            if (!File.Exists(iniPath))
            {
                // The paths are already set here, so a later saveINI still creates the file.
                return false;
            }
            // Splitting on '\r' and '\n' drops the '\r' that saveINI writes, so "KEY=" stays one part.
            string[] lines = File.ReadAllText(iniPath).Split('\r', '\n');
            foreach (string line in lines)
            {
                // Only lines with exactly two non-empty parts are kept: "KEY=" gives one part, and
                // a value that itself contains '=' gives three, so both lines are skipped.
                string[] split = line.Split(eqs,StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 2)
                {
                    string key = split[0].Trim();
                    string val = split[1].Trim();
                    // A key repeated later in the file overwrites the earlier value.
                    vals[key] = val;
                }
            }
            return true;
        }
        public static void saveINI()
        {
            string s = "";
            foreach (string key in vals.Keys)
            {
                string val = vals[key];
                // Lines come out in the dictionary's enumeration order, each ending in "\r\n".
                s += $"{key}={val}\r\n";
            }
            // Replaces the whole file and relies on iniPath having been set by loadINI.
            File.WriteAllText(iniPath, s);
        }

        //convert "D:\THING.GFT" into "_D__THING.GFT_CB_CONT_FIRE"
        public static string getFileAltKey(string fName, string key)
        {
            // ":\\" must be replaced before the lone "\\", and "=" is replaced so the key cannot
            // be cut when the file is read back. "D:\THING.GFT" becomes "D__THING.GFT", then
            // "_D__THING.GFT_CB_CONT_FIRE".
            fName = fName.Replace(":\\", "__");
            fName = fName.Replace("\\", "__");
            fName = fName.Replace("=", "__");
            return "_" + fName.ToUpper() + "_" + key;
        }

        public static string getFileSpecificVal(string fName, string key)
        {
            string altKey = getFileAltKey(fName,key);
            if (vals.ContainsKey(altKey))
            {
                return vals[altKey];
            }
            // Without a file-specific entry the generic value is used, which throws if that key is
            // absent too.
            return vals[key];
        }
        public static void storeFileSpecificVal(string fName, string key, string val)
        {
            //store the val in the file-specific key and in the generic key
            string altKey = getFileAltKey(fName, key);
            vals[altKey] = val;
            // Writing the generic key as well makes this choice the value for files that have no
            // entry of their own.
            vals[key] = val;
        }

        public static string getVal(string key)
        {
            return vals[key];
        }
        public static int getIntVal(string key)
        {
            return Int32.Parse(vals[key]);
        }
        public static double getDoubleVal(string key)
        {
            // Parsing and setVal(double) both use '.' as the decimal point, as the defaults do.
            return double.Parse(vals[key], CultureInfo.InvariantCulture);
        }
        public static void setVal(string key, string val)
        {
            vals[key] = val;
        }
        public static void setVal(string key, int val)
        {
            vals[key] = val.ToString();
        }
        public static void setVal(string key, double val)
        {
            vals[key] = val.ToString(CultureInfo.InvariantCulture);
        }
        public static void ensureDefault(string key, string val)
        {
            // A value already present, loaded from the file or set earlier, is never replaced.
            if (!vals.ContainsKey(key))
            {
                vals[key] = val;
            }
        }
        public static void ensureAllDefaults()
        {
            foreach (string key in defaults.Keys)
            {
                ensureDefault(key, defaults[key]);
            }
        }

    }
}
