using SharpDX;
using SharpDX.Direct3D10;
using System.Collections.Generic;
using Buffer = SharpDX.Direct3D10.Buffer;

namespace LanreLio
{
    // Class to represent items needed to draw in the user interface.
    public class GUIDrawListItem
    {
        /// <summary>
        /// The numeric values group kinds by tens (clears and state near 1–11, shapes 12–14, lines
        /// 2x, images 3x, text 4x, transforms 5x, 3D 6x), so new kinds should keep that grouping.
        /// </summary>
        public enum DrawListType : int
        {
            DLT_CLEAR = 1, // Clear Screen
            DLT_PRIMITIVE_CLEAR = 11, // Clear Screen
            DLT_PRIMITIVE_Z = 2, // Set z value
            DLT_SAMPLER = 3, // Set texture sampler type to use
            DLT_SEPARATOR = 4, // Separate drawing items with a state saver and restorer.
            DLT_SPRITEFACTORS = 5, // Sprite factor values
            DLT_FILLRECT = 12, // Fill rectangle
            DLT_ELLIPSE = 13, // Fill ellipse
            DLT_POLYGON = 14, // Fill polygon
            DLT_LINE = 21, // Line
            DLT_POLYLINE = 22, // Polyline, multiple lines not closed
            DLT_VERTICES = 61, // Array of vertex triangle vertices using 3D matrix rotation
            DLT_SPRITE3D = 62, // Sprite using 3D matrix rotation
            DLT_TRIANGLES = 63, // Triangles using 3D matrix rotation
            DLT_QUADS = 64, // Quads using 3D matrix rotation
            DLT_IMAGE = 31, // Draw image texture
            DLT_TEXT = 41, // Draw text text
            DLT_FONT = 42, // Font for the text(s) that follow
            DLT_CAMERA = 51, // Set up transforms related to YPR
            DLT_PERSPECTIVE = 52, // Set up perspective transforms
            DLT_SPRITE_TRANSFORM = 53, // Sprite transforms
        }

        public DrawListType t;
        public double x, y, z;
        public double sx, sy;
        public double tx, ty;

        /// <summary>
        /// Fields are reused per kind: for cameras rot holds bearing, and for perspective it holds
        /// the vertical field of view.
        /// </summary>
        public double rot;    // has to double handle angles as well as horizon offset
        public int pal;
        /// <summary>
        /// The type held here depends on the kind: the text string, a GUIFont, a Matrix, a
        /// VertexBufferBinding, or a boxed int index count, so readers must cast to match the kind.
        /// </summary>
        public object misc;
        public Texture2D tex2D;

        public List<double> xList;
        public List<double> yList;
        public Buffer indexList;
        public List<Texture2D> texList;

        public GUIDrawListItem(DrawListType dlType)
        {
            t = dlType;
        }

        public GUIDrawListItem(DrawListType dlType, int color)
        {
            t = dlType;
            pal = color;
        }

        /// <summary>
        /// The two factors go into x and y, not sx and sy.
        /// </summary>
        public GUIDrawListItem(DrawListType dlType, double factor1, double factor2)
        {
            t = dlType;
            x = factor1;
            y = factor2;
        }

        public GUIDrawListItem(DrawListType dlType, double x0, double y0, double width, double height, int color)
        {
            t = dlType;
            x = x0;
            y = y0;
            sx = width;
            sy = height;
            pal = color;
        }

        public GUIDrawListItem(DrawListType dlType, List<double> xs, List<double> ys, int color)
        {
            t = dlType;
            pal = color;
            xList = xs;
            yList = ys;
        }

        /// <summary>
        /// The text itself is stored in misc, so a text item has no separate string field.
        /// </summary>
        public GUIDrawListItem(DrawListType dlType, string text, double x0, double y0, double z0, double scaleX, double scaleY, int color)
        {
            t = dlType;
            x = x0;
            y = y0;
            z = z0;
            sx = scaleX;
            sy = scaleY;
            pal = color;
            misc = text;
        }

        public GUIDrawListItem(DrawListType dlType, GUIFont f)
        {
            t = dlType;
            misc = f;
        }

        public GUIDrawListItem(DrawListType dlType, Texture2D tex, double x0, double y0, double z0, double scaleX, double scaleY, double rotAngle, int palIdx)
        {
            t = dlType;
            x = x0;
            y = y0;
            z = z0;
            sx = scaleX;
            sy = scaleY;
            rot = rotAngle;
            pal = palIdx;
            tex2D = tex;
        }

        /// <summary>
        /// Pitch and bank go into sx and sy, so sx and sy mean scale only for non-camera kinds.
        /// </summary>
        public GUIDrawListItem(DrawListType dlType, double x0, double y0, double z0, double bearing, double pitch, double bank)
        {
            t = dlType;
            x = x0;
            y = y0;
            z = z0;
            rot = bearing;
            sx = pitch;
            sy = bank;
        }

        /// <summary>
        /// The near and far limits go into x and y and the angle into rot; three doubles choose
        /// this overload over the two-factor one.
        /// </summary>
        public GUIDrawListItem(DrawListType dlType, double fovYAngle, double nearLimit, double farLimit)
        {
            t = dlType;
            rot = fovYAngle;
            x = nearLimit;
            y = farLimit;
        }

        public GUIDrawListItem(DrawListType dlType, Matrix m)
        {
            t = dlType;
            misc = m;
        }

        public GUIDrawListItem(DrawListType dlType, VertexBufferBinding vertexBuf)
        {
            t = dlType;
            misc = vertexBuf;
        }

        /// <summary>
        /// The index count is boxed into misc, and pal holds a palette index here rather than a
        /// colour.
        /// </summary>
        public GUIDrawListItem(DrawListType dlType, int indexCount, List<Texture2D> textures, Buffer indices, int palIdx)
        {
            t = dlType;
            misc = indexCount;
            this.texList = textures;
            this.indexList = indices;
            this.pal = palIdx;
        }
    }
}
