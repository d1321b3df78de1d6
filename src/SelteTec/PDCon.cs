using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteTec
{
    public class PDCon
    {
        /// <summary>
        /// lines is static, so every caller shares one console buffer, and the last element is
        /// always the open line that Write appends to.
        /// </summary>
        static List<String> lines = new List<String> { "" }; // always have at least an empty line
        static int lastPollLine = 0; // pollRequirement advances from here
        public static void Write(String s)
        { // print text without appending a newline
            Console.Write(s);
            // Splitting on '\n' and trimming '\r' lets both "\n" and "\r\n" endings produce the
            // same stored lines; "a\r\nb" appends "a" to the open line and adds "b" as a new one.
            String[] c = s.Split('\n');
            lines[lines.Count - 1] += c[0].TrimEnd('\r'); // add the text to this line, then divide ensuing lines and add them 
            for (int f = 1; f < c.Length; f++)
                lines.Add(c[f].TrimEnd('\r'));
            // all done
        }
        public static void WriteLine(String s)
        { // print text with newline
            Write(s + "\r\n");
        }
        /// <summary>
        /// Negative start or end count back from the end, and end == 0 means through the last line.
        /// With 5 lines, getLines(-2, 0) returns lines 3 and 4. Out-of-range input yields an empty
        /// list, never an exception.
        /// </summary>
        public static List<String> getLines(int start, int end)
        {
            if (start < 0)
                start = lines.Count + start;
            if (end < 0)
                end = lines.Count + end;
            if (end == 0)
                end = lines.Count;
            if ((start >= 0) && (start < lines.Count) && (end > start) && (end <= lines.Count))
            {
                // Text ending in a newline leaves an empty open line; it is dropped so callers
                // don't see a blank line that has not been written yet.
                if ((end == lines.Count) && (lines[end - 1] == ""))
                    end--; // special case workaround for trailing line
                return lines.GetRange(start, end - start);
            }
            // error
            return new List<String>();
        }
        public static void clear()
        { // reset console
            lines.Clear();
            lines.Add("");
            lastPollLine = 0;
        }
        /// <summary>
        /// Returns -1 when no line has been added since the last poll. Otherwise it returns the
        /// first unseen index and moves the mark past it, but keeps an empty trailing line unseen
        /// so it is reported once it gets text.
        /// </summary>
        public static int getPollRequirement()
        { // returns what line number to start checking new text from. updates lastPollLine 
            if (lastPollLine >= lines.Count)
                return -1; // nothing new added
            int r = lastPollLine;
            lastPollLine = lines.Count;
            if ((lastPollLine > 0) && (lines[lastPollLine - 1] == ""))
                lastPollLine--; // special case workaround for trailing line
            return r;
        }

    }



}
