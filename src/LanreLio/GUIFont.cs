/*
 * Holds a bitmap font covering charLen character codes from charStart, with one texture and one
 * column width per character; missing widths default to the maximum width.
 */
using SharpDX.Direct3D10;
using System.Collections.Generic;

namespace LanreLio
{
    public class GUIFont
    {
        public int charStart;
        public int charLen;
        public int maxWidth;
        public int maxHeight;
        public bool monoSpaced;
        public List<int> colWidths;
        public List<Texture2D> charBMs;

        public GUIFont(int cStart, int cLen, int cWidth, int cHeight, bool isMono, List<int> widths, List<Texture2D> bms)
        {
            charStart = cStart;
            charLen = cLen;
            maxWidth = cWidth;
            maxHeight = cHeight;
            monoSpaced = isMono;
            charBMs = bms;
            colWidths = widths;
            // Null widths become charLen copies of maxWidth, e.g. charLen 3 and maxWidth 8 give
            // [8, 8, 8]; a charLen of zero gives an empty list.
            if (colWidths == null)
            {
                colWidths = new List<int>();
                for (int c = 0; c < charLen; c++)
                {
                    colWidths.Add(maxWidth);
                }
            }
        }
    }
}
