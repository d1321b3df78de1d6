/*
 * Connects a script interpreter to a Direct3D 10 renderer through a retained draw list.
 * Script-callable handlers read their arguments from the interpreter stack at Statement.sp + n,
 * append GUIDrawListItem entries to activeDrawList and reply through Statement.rValue.
 * GUI_endDrawing marks the list for rendering, and processDrawing later walks it: it rasterises
 * lines, rectangles, ellipses and polygons on the CPU into a mapped texture, batches textured
 * quads through the sprite interface, issues indexed draws, then presents and frees the per-frame
 * buffers and views. The static state is shared by all handlers, including depth2DZ, which steps
 * down by 0.125 for each queued image, and inhibitDrawMulti, which suppresses queueing. The device
 * is rebuilt by regenerateResources when it is null, resized by resizeResources when
 * resizeRequired is set, and released by shutDown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.IO;

using SharpDX;
using SharpDX.Mathematics;
using SharpDX.Mathematics.Interop;
using SharpDX.Direct3D;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D10;
using SharpDX.DXGI;
using SharpDX.DirectInput;
using SharpDX.IO;
using Resource = SharpDX.DXGI.Resource;
using DXGI = SharpDX.DXGI;
using Direct3D10 = SharpDX.Direct3D10;
using SelteTec;

namespace LanreLio
{
    public partial class GUI
    {
        // window and canvas attributes

        public static int SURFW = 800;
        public static int SURFH = 600;
        /// <summary>
        /// Pending window size. resizeResources copies these into SURFW and SURFH, and rejects
        /// either dimension of 16 or less.
        /// </summary>
        public static int resizedWidth = 800;
        public static int resizedHeight = 600;
        /// <summary>
        /// Consumed by processDrawing, which clears the flag and resizes instead of drawing for
        /// that frame.
        /// </summary>
        public static bool resizeRequired = false;
        public static bool isFullScreen = false;

        /// <summary>
        /// rc0 is transparent black and is the blend factor in bindStages; rc1 is opaque white, the
        /// untinted sprite colour used when an item's pal is 0.
        /// </summary>
        public static RawColor4 rc0 = new RawColor4(0.0f, 0.0f, 0.0f, 0.0f);
        public static RawColor4 rc1 = new RawColor4(1.0f, 1.0f, 1.0f, 1.0f);
        public static Vector3 spEye = new Vector3(0.0f, 0.0f, -100000.0f);
        /// <summary>
        /// Overwritten with the camera position on each DLT_CAMERA item.
        /// </summary>
        public static Vector3 eye = new Vector3(0.0f, 0.0f, -5.0f);
        public static Vector3 viewTarget = new Vector3(0.0f, 0.0f, 0.0f);
        public static Vector3 upDir = new Vector3(0.0f, 1.0f, 0.0f);
        public static double viewBearing = Math.PI / 2.0;
        public static double viewPitch = 0.0;
        /// <summary>
        /// Viewport bound in bindStages; resizeResources updates its width and height to the new
        /// surface.
        /// </summary>
        public static Viewport rvp;

        // constant buffer data

        public static Matrix translateMatrix, rotationMatrix, viewMatrix;
        /// <summary>
        /// View matrix times perspective, transposed before upload into cBufferView, which is
        /// vertex shader constant slot 0.
        /// </summary>
        public static Matrix worldProj;
        /// <summary>
        /// resizeResources resets this to a 45-degree field of view (PI * 0.25) with near 0.1 and
        /// far 100; a DLT_PERSPECTIVE item replaces it.
        /// </summary>
        public static Matrix perspectiveMatrix;
        /// <summary>
        /// View and projection given to the sprite interface in drawBatchedSprites; spViewMatrix is
        /// replaced by each DLT_SPRITE_TRANSFORM item.
        /// </summary>
        public static Matrix spViewMatrix, spPerspectiveMatrix;
        /// <summary>
        /// Sixteen RGB triples, with each component in the range 0 to 1.
        /// </summary>
        public static float[,] colorLookups = new float[,]
        {
            {0.0f, 0.0f, 0.0f},
            {0.0f, 0.0f, 1.0f},
            {0.0f, 1.0f, 0.0f},
            {0.0f, 1.0f, 1.0f},
            {1.0f, 0.0f, 0.0f},
            {1.0f, 0.0f, 1.0f},
            {1.0f, 1.0f, 0.0f},
            {1.0f, 1.0f, 1.0f},
            {0.5f, 0.5f, 0.5f},
            {0.0f, 0.5f, 1.0f},
            {0.0f, 1.0f, 0.5f},
            {0.5f, 1.0f, 1.0f},
            {1.0f, 0.0f, 0.5f},
            {1.0f, 0.5f, 1.0f},
            {1.0f, 1.0f, 0.5f},
            {1.0f, 0.7f, 0.5f},
        };
        /// <summary>
        /// Tint uploaded to cBufferPal (pixel shader slot 1) before every indexed draw;
        /// palDefRegister, opaque white, is used when an item's pal is 0.
        /// </summary>
        public static Vector4 palRegister = new Vector4(1.0f, 1.0f, 1.0f,1.0f);
        public static Vector4 palDefRegister = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
        /// <summary>
        /// Indexed with flip &amp; 1 (0 or 1) and flip &amp; 2 (0 or 2), so index 0 gives +1 and
        /// indices 1 and 2 give -1. For example, flip 3 gives X sign -1 from index 1 and Y sign -1
        /// from index 2.
        /// </summary>
        public static double[] flipSignLookups =
{
            1.0,
            -1.0,
            -1.0,
            -1.0
        };

        // DirectX state, etc.

        public static DXGI.SwapChainDescription d3dSCD;
        public static DXGI.SwapChain d3dSC;
        public static Direct3D10.Device d3dDevice;
        public static Texture2D pBackBuffer;
        /// <summary>
        /// Dynamic, CPU-writable RGBA texture of SURFW by SURFH. Primitives are rasterised into it
        /// and it is shown as a full-canvas sprite when a DLT_PRIMITIVE_Z item is reached.
        /// </summary>
        public static Texture2D pPrimitiveBuffer;
        /// <summary>
        /// Depth-stencil texture in D32_Float_S8X24_UInt format; DLT_CLEAR resets its depth to 1.0.
        /// </summary>
        public static Texture2D pDSBuffer;
        /// <summary>
        /// One-element array holding the back-buffer view; regenerateResources and resizeResources
        /// replace element 0.
        /// </summary>
        public static RenderTargetView[] rtvSeq;
        public static DepthStencilView dsv;
        public static ShaderBytecode vsBytes, psBytes;
        public static ShaderSignature vsSig, psSig;
        public static Direct3D10.VertexShader vs;
        public static Direct3D10.PixelShader ps;
        public static InputLayout il;
        /// <summary>
        /// Chosen by DLT_SAMPLER items: value 0 selects ssNorm, value 1 selects ssLinear, and any
        /// other value keeps the current sampler.
        /// </summary>
        public static SamplerState ssNorm;
        public static SamplerState ssLinear;
        public static BlendState bsRef;
        public static RasterizerState rsRef;
        public static Direct3D10.Sprite spriteInterface;

        // DirectX resources

        public static Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Buffers created by setVertices, drawTriangles and drawQuads. They are disposed after
        /// each present unless saveBuffers is set.
        /// </summary>
        public static List<Direct3D10.Buffer> vertexBuffers = new List<Direct3D10.Buffer>();
        public static List<Direct3D10.Buffer> indexBuffers = new List<Direct3D10.Buffer>();
        /// <summary>
        /// Mapping of pPrimitiveBuffer, valid only while primitiveMapped is true.
        /// </summary>
        public static DataRectangle drPrimitive;
        /// <summary>
        /// cBufferView feeds vertex shader slot 0 with worldProj; cBufferPal feeds pixel shader
        /// slot 1 with palRegister.
        /// </summary>
        public static Direct3D10.Buffer cBufferView;
        public static Direct3D10.Buffer cBufferPal;
        /// <summary>
        /// spriteInsts queues sprites until the next batch flush. srvInsts keeps every view created
        /// during the frame so that clearSpriteInsts can dispose them after present.
        /// </summary>
        public static List<SpriteInstance> spriteInsts;
        public static List<ShaderResourceView> srvInsts;
        /// <summary>
        /// Class index of "Disp", resolved in GUI_setCanvas. The Disp draw functions index
        /// Statement.staticVars with it, so setCanvas must run before them.
        /// </summary>
        public static int dispClassID;

        // SelteTec disp containers

        public static PDList dispCont = new PDList();
        public static PDList menuCont = new PDList();
        public static PDDict perDict = new PDDict();
        public static PDList consoleDumpLines = new PDList();

        // Sprite resource structure elements

        public static Texture2D srInfoTex;
        public static int srInfoWidth;
        public static int srInfoHeight;
        public static int srInfoFlip;
        /// <summary>
        /// Indices into a Disp instance's vArr. The draw code reads the rotation as vArr[7], which
        /// is the same slot as DISP_ROT.
        /// </summary>
        public const int DISP_X = 0;
        public const int DISP_Y = 1;
        public const int DISP_Z = 2;
        public const int DISP_SX = 3;
        public const int DISP_SY = 4;
        public const int DISP_VISIBLE = 5;
        public const int DISP_FLIP = 6;
        public const int DISP_ROT = 7;
        public const int DISP_PAL = 8;
        public const int DISP_TL = 9;
        /// <summary>
        /// Indices into the Disp class statics. The Disp draw code reads slots 0 to 6 by literal
        /// number in this same layout.
        /// </summary>
        public const int DISP_GCAMERAX = 0;
        public const int DISP_GCAMERAY = 1;
        public const int DISP_GHALFWIDTH = 2;
        public const int DISP_GHALFHEIGHT = 3;
        public const int DISP_GZOOM = 4;
        public const int DISP_GCENTERXOFFSET = 5;
        public const int DISP_GCENTERYOFFSET = 6;
        public const double MOVE_VELOCITY = 0.5;
        public const double TURN_VELOCITY = Math.PI / 16.0;

        // Graphics engine vars

        public static List<GUIDrawListItem> activeDrawList = new List<GUIDrawListItem>();
        public static PDDict canvasAttributes = new PDDict();
        /// <summary>
        /// Set by endDrawing when renderEach is nonzero; processDrawing does nothing until it is
        /// set and clears it afterwards.
        /// </summary>
        public static bool drawingRequired = false;
        /// <summary>
        /// When true, every queueing handler returns at once. GUI_setFont still updates activeFont
        /// first.
        /// </summary>
        public static bool inhibitDrawMulti = false;
        public static bool saveBuffers=false;   // retain index, vertex buffers between draws if required in later subsequent draws
        /// <summary>
        /// True while pPrimitiveBuffer is mapped for CPU writes; it must be unmapped before the
        /// texture is drawn.
        /// </summary>
        public static bool primitiveMapped = false;
        /// <summary>
        /// Needed by getTextDims and by DLT_TEXT rendering; it is null until a font is set.
        /// </summary>
        public static GUIFont activeFont = null;

        // misc vars 

        public static double depth2DZ;
        /// <summary>
        /// Z of the last image processed. The primitive layer is placed 0.125 below it, the slot
        /// the next image would have taken.
        /// </summary>
        public static double lastDepth2DZ;
        public static int totalSprites = 0;

        // scale factors - allow sprite instance scales independent of resolution

        public static double spriteShrinkFactor = 1.0;
        public static double offsetShrinkFactor = 1.0;

        // shortcut functions to check variable types and convert

        public static Register GET_R1()
        {
            // Argument n of the running builtin sits at Statement.stack[sp + n], counting from 1.
            return Statement.stack[Statement.sp + 1];
        }

        public static Register GET_R2()
        {
            return Statement.stack[Statement.sp + 2];
        }

        /// <summary>
        /// These readers return the raw field without checking typeID. A float argument that may
        /// arrive as an int must go through the matching INT2FLOAT call first.
        /// </summary>
        public static int GET_I1() { return Statement.stack[Statement.sp + 1].i; }
        public static int GET_I2() { return Statement.stack[Statement.sp + 2].i; }
        public static int GET_I3() { return Statement.stack[Statement.sp + 3].i; }
        public static int GET_I4() { return Statement.stack[Statement.sp + 4].i; }
        public static int GET_I5() { return Statement.stack[Statement.sp + 5].i; }
        public static int GET_I6() { return Statement.stack[Statement.sp + 6].i; }
        public static int GET_I7() { return Statement.stack[Statement.sp + 7].i; }
        public static int GET_I8() { return Statement.stack[Statement.sp + 8].i; }
        public static double GET_F1() { return Statement.stack[Statement.sp + 1].f; }
        public static double GET_F2() { return Statement.stack[Statement.sp + 2].f; }
        public static double GET_F3() { return Statement.stack[Statement.sp + 3].f; }
        public static double GET_F4() { return Statement.stack[Statement.sp + 4].f; }
        public static double GET_F5() { return Statement.stack[Statement.sp + 5].f; }
        public static double GET_F6() { return Statement.stack[Statement.sp + 6].f; }
        public static double GET_F7() { return Statement.stack[Statement.sp + 7].f; }
        public static string GET_S1() { return Statement.stack[Statement.sp + 1].s; }
        public static string GET_S2() { return Statement.stack[Statement.sp + 2].s; }
        public static PDList GET_L1() { return Statement.stack[Statement.sp + 1].asList(); }
        public static PDList GET_L2() { return Statement.stack[Statement.sp + 2].asList(); }
        public static PDDict GET_D1() { return Statement.stack[Statement.sp + 1].asDict(); }
        /// <summary>
        /// Converts an int register to float in place, so that a following GET_F reads a valid
        /// value whether the script passed 3 or 3.0.
        /// </summary>
        public static void INT2FLOAT1() { if (Statement.stack[Statement.sp + 1].typeID == KW.tInt) { Statement.stack[Statement.sp + 1].int2Float(); } }
        public static void INT2FLOAT2() { if (Statement.stack[Statement.sp + 2].typeID == KW.tInt) { Statement.stack[Statement.sp + 2].int2Float(); } }
        public static void INT2FLOAT3() { if (Statement.stack[Statement.sp + 3].typeID == KW.tInt) { Statement.stack[Statement.sp + 3].int2Float(); } }
        public static void INT2FLOAT4() { if (Statement.stack[Statement.sp + 4].typeID == KW.tInt) { Statement.stack[Statement.sp + 4].int2Float(); } }
        public static void INT2FLOAT5() { if (Statement.stack[Statement.sp + 5].typeID == KW.tInt) { Statement.stack[Statement.sp + 5].int2Float(); } }
        public static void INT2FLOAT6() { if (Statement.stack[Statement.sp + 6].typeID == KW.tInt) { Statement.stack[Statement.sp + 6].int2Float(); } }
        public static void INT2FLOAT7() { if (Statement.stack[Statement.sp + 7].typeID == KW.tInt) { Statement.stack[Statement.sp + 7].int2Float(); } }
        /// <summary>
        /// Each overload stores the builtin's result in Statement.rValue with the matching type.
        /// </summary>
        public static void RETURN(int i) { Statement.rValue.setInt(i); }
        public static void RETURN(double f) { Statement.rValue.setFloat(f); }
        public static void RETURN(string s) { Statement.rValue.setString(s); }
        public static void RETURN(PDList l) { Statement.rValue.setList(l); }
        public static void RETURN(PDDict d) { Statement.rValue.setDict(d); }
        public static void RETURN(PDInst inst) { Statement.rValue.setInst(inst); }

        // utility functions for creating textures

        public static Texture2D createBlankTexture2D(int width, int height)
        {
            // Creates a dynamic R8G8B8A8 texture and zeroes every pixel, so it starts as
            // transparent black.
            Texture2DDescription txtDesc = new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.Write
            };
            Texture2D _texture = new Texture2D(GUI.d3dDevice, txtDesc);
            // WriteDiscard leaves the contents undefined, which is why every pixel is written
            // below.
            DataRectangle dr = _texture.Map(0, MapMode.WriteDiscard, MapFlags.None);
            IntPtr srcPtr = dr.DataPointer;
            int pitch = dr.Pitch;
            unsafe
            {
                uint* intPtr = (uint*)srcPtr.ToPointer();
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        // Pitch is in bytes and may exceed width * 4, so the row offset is pitch /
                        // 4 uints. With a pitch of 3200, row 1 starts at uint 800.
                        intPtr[((row * pitch) >> 2) + col] = 0U;
                    }
                }
            }
            _texture.Unmap(0);
            return _texture;
        }

        /// <summary>
        /// Copies a width-by-height region of a GDI+ bitmap, starting at (x0, y0), into a new
        /// dynamic RGBA texture. Pixels whose RGB equals colorKey become fully transparent and all
        /// others become opaque.
        /// </summary>
        public static Texture2D getTexture2D(Bitmap bm, uint colorKey, int x0, int y0, int width, int height)
        {
			Texture2DDescription txtDesc = new Texture2DDescription
			{
				Width = width,
				Height = height,
				MipLevels = 1,
				ArraySize = 1,
				Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
				SampleDescription = new SampleDescription(1,0),
				Usage = ResourceUsage.Dynamic,
				BindFlags = BindFlags.ShaderResource,
				CpuAccessFlags = CpuAccessFlags.Write
			};
			Texture2D _texture = new Texture2D(GUI.d3dDevice, txtDesc);
            DataRectangle dr = _texture.Map(0, MapMode.WriteDiscard, MapFlags.None);
            IntPtr srcPtr = dr.DataPointer;
            int pitch = dr.Pitch;
            unsafe 
            {
                uint* intPtr = (uint*)srcPtr.ToPointer();
                for(int row = 0; row < height; row++)
                {
                    for(int col=0; col < width; col++)
                    {
                        uint c = (uint)(bm.GetPixel(x0+col, y0+row).ToArgb());
                        // Only the low 24 bits are compared, so colorKey must have a zero top byte
                        // to match anything.
                        uint a = (uint)(((c & (uint)0x00ffffff) != colorKey) ? 0xff000000 : 0x00000000);
                        // Swaps red and blue, so ARGB 0xAARRGGBB becomes the little-endian
                        // R8G8B8A8 word 0xAABBGGRR. For example, 0xFF112233 (not keyed) becomes
                        // 0xFF332211.
                        intPtr[((row * pitch) >> 2) + col] = ((c & 0x00ff0000) >> 16) | (c & 0x0000ff00) | ((c & 0x000000ff) << 16) | a;
                    }
                }
            }
            _texture.Unmap(0);
            return _texture;
        }

        /// <summary>
        /// Builds a texture from the bitmap region and stores it in slot idx of the list, replacing
        /// what was there.
        /// </summary>
        public static void setTexture2DInList(Bitmap bm, uint colorKey, PDList pdl, int idx, int x0, int y0, int width, int height)
        {
            Texture2D _texture = getTexture2D(bm, colorKey, x0, y0, width, height);
            pdl.l[idx] = _texture;
        }

        /// <summary>
        /// Fills slot idx with a mirrored copy of slot 0: 1 mirrors horizontally, 2 vertically and
        /// 3 both. An already filled slot is left as is, and width and height must equal slot 0's
        /// size for the copy to succeed.
        /// </summary>
        public static void setTexture2DFlipped(PDList pdl, int idx, int width, int height)
        {
            if (pdl.l[idx] != null)
                return;
            Texture2D src = pdl.l[0] as Texture2D;
            Texture2DDescription txtDesc = new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.Write
            };
            Texture2D _texture = new Texture2D(GUI.d3dDevice, txtDesc);
            // The source is dynamic and cannot be read by the CPU, so it is read through a staging
            // copy.
            txtDesc.Usage = ResourceUsage.Staging;
            txtDesc.BindFlags = BindFlags.None;
            txtDesc.CpuAccessFlags = CpuAccessFlags.Read;
            // Same size and format as the source, which CopyResource requires.
            Texture2D staging = new Texture2D(GUI.d3dDevice, txtDesc);
            GUI.d3dDevice.CopyResource(src, staging);
            DataRectangle drS = staging.Map(0, MapMode.Read, MapFlags.None);
            IntPtr srcS = drS.DataPointer;
            int srcPitchS = drS.Pitch;
            DataRectangle drD = _texture.Map(0, MapMode.WriteDiscard, MapFlags.None);
            IntPtr srcD = drD.DataPointer;
            int srcPitchD = drD.Pitch;
            unsafe
            {
                uint* intPtrS = (uint*)srcS.ToPointer();
                uint* intPtrD = (uint*)srcD.ToPointer();
                for (int row = 0; row < height; row++)
                {
                    // Bit 2 of idx selects vertical mirroring, so row 0 reads the source's last
                    // row.
                    int srcRow = ((idx & 2) != 0) ? (height - row - 1) : row;
                    for (int col = 0; col < width; col++)
                    {
                        // Bit 1 of idx selects horizontal mirroring; with width 4, column 0 reads
                        // source column 3.
                        int srcCol = ((idx & 1) != 0) ? (width - col - 1) : col;
                        uint c = intPtrS[((srcRow * srcPitchS) >> 2) + srcCol];
                        intPtrD[((row * srcPitchD) >> 2) + col] = c;
                    }
                }
            }
            // The staging copy is only needed for this read and is released once the pixels are
            // copied.
            staging.Unmap(0);
            staging.Dispose();
            _texture.Unmap(0);
            pdl.l[idx] = _texture;
        }

        /// <summary>
        /// Registers a one-frame sprite resource under nm, replacing any earlier entry. The
        /// instance of class 0 holds [texture list, w, h], and its list holds the texture in slot 0
        /// plus three empty slots for mirrored variants.
        /// </summary>
        public static void setQuickSprite(string nm, Bitmap bm, int x0, int y0, int w, int h, uint colorKey)
        {
            PDInst spInst = new PDInst(ClassDef.classDefs[0], null);
            PDList spTexs = new PDList();
            spInst.vArr.Add(spTexs);
            spInst.vArr.Add(w);
            spInst.vArr.Add(h);
            // The top byte of colorKey is masked off so the 24-bit comparison in getTexture2D can
            // match.
            Texture2D _texture = getTexture2D(bm, colorKey & 0x00ffffff, x0, y0, w, h);
            spTexs.append(_texture, 0x0e);
            // Slots 1 to 3 are filled on demand by setTexture2DFlipped.
            spTexs.append(null, 0); spTexs.append(null, 0); spTexs.append(null, 0);
            DOMRes.resources[nm] = spInst;
        }

        /// <summary>
        /// Returns the unmirrored texture, slot 0, of the named sprite resource.
        /// </summary>
        public static Texture2D getSpriteResourceInfo(string nm)
        {
            return (((DOMRes.resources[nm] as PDInst).vArr[0] as PDList).l[0] as Texture2D);
        }

        /// <summary>
        /// Chooses the mirror slot from the signs of sx and sy (both negative gives 3, only sx
        /// gives 1, only sy gives 2, neither gives 0). It builds that slot if it is empty and
        /// publishes the texture and size through the srInfo fields.
        /// </summary>
        public static void getSpriteResourceInfo(Register r, double sx, double sy)
        {
            PDInst spInst = r.o as PDInst;
            PDList spTexs = spInst.vArr[0] as PDList;
            // Width and height are stored as boxed ints at vArr[1] and vArr[2].
            srInfoWidth = (int)spInst.vArr[1];
            srInfoHeight = (int)spInst.vArr[2];
            srInfoFlip = 0;
            if (sx < 0.0)
            {
                if (sy < 0.0)
                    srInfoFlip = 3;
                else
                    srInfoFlip = 1;
            }
            else if (sy < 0.0)
                srInfoFlip = 2;
            if (spTexs.l[srInfoFlip] == null)
                setTexture2DFlipped(spTexs, srInfoFlip, srInfoWidth, srInfoHeight);
            srInfoTex = spTexs.l[srInfoFlip] as Texture2D;
        }

        /// <summary>
        /// Cuts a font sheet into one texture per glyph. Monospaced sheets (varSpaced 0) are a grid
        /// of maxColWidth by rowHeight cells; variable sheets separate glyphs with columns of
        /// borderKey colour and record each glyph's width. Glyphs are stored row by row, and the
        /// first one maps to the character code firstChar.
        /// </summary>
        public static GUIFont getGUIFont(Bitmap bm, int colorKey, int borderKey, int x0, int y0, int totalRows, int totalCols, int rowHeight, int maxColWidth, int varSpaced, int firstChar)
        {
            List<Texture2D> bms = new List<Texture2D>();
            if(varSpaced == 0)
            {
                for(int row=0; row < totalRows; row++)
                {
                    for(int col=0; col < totalCols; col++)
                    {
                        Texture2D _texture = createBlankTexture2D(maxColWidth, rowHeight);
                        DataRectangle dr = _texture.Map(0, MapMode.WriteDiscard, MapFlags.None);
                        IntPtr srcPtr = dr.DataPointer;
                        int pitch = dr.Pitch;
                        unsafe
                        {
                            uint* intPtr = (uint*)srcPtr.ToPointer();
                            for (int r = 0; r < rowHeight; r++)
                            {
                                for (int c = 0; c < maxColWidth; c++)
                                {
                                    // Cell origin is col * maxColWidth + x0 horizontally; for
                                    // example col 2, width 8 and x0 10 give x = 26 + c.
                                    System.Drawing.Color pixel = bm.GetPixel((col*maxColWidth)+x0+c, (row*rowHeight)+y0+r);
                                    uint p = (uint)pixel.ToArgb();
                                    uint a = (uint)(((p & (uint)0x00ffffff) != colorKey) ? 0xff000000 : 0x00000000);
                                    intPtr[((r * pitch) >> 2) + c] = ((p & 0x00ff0000) >> 16) | (p & 0x0000ff00) | ((p & 0x000000ff) << 16) | a;
                                }
                            }
                        }
                        _texture.Unmap(0);
                        bms.Add(_texture);
                    }
                }
                // Monospaced fonts are created with no width list.
                return new GUIFont(firstChar, totalRows*totalCols, maxColWidth, rowHeight, true, null, bms);
            }
            // if not monospaced, create and scan sub Bitmaps
            List<int> colWidths = new List<int>();
            // The cursor starts at (x0, y0), moves right across glyphs and advances by rowHeight
            // after each glyph row.
            int curY = y0;
            for (int row = 0; row < totalRows; row++)
            {
                int curX = x0;
                for (int col=0; col < totalCols; col++)
                {
                    System.Drawing.Color pixel = bm.GetPixel(curX, curY);
                    int p = pixel.ToArgb();
                    int startX = curX;
                    // Skips border pixels to reach the next glyph's left edge; borderKey is
                    // compared against 24-bit RGB.
                    while ((p & 0x00ffffff) == borderKey)
                    {
                        curX++;
                        pixel = bm.GetPixel(curX, curY);
                        p = pixel.ToArgb();
                    }
                    // A border run wider than maxColWidth + 2 means there is no glyph at this
                    // height. The cursor drops one pixel, returns to x0 and retries the same glyph
                    // index, so scanning slides down until it reaches a glyph row.
                    if (curX - startX > maxColWidth+2)
                    {
                        curY++;
                        curX = x0;
                        col--;
                        continue;
                    }
                    else
                    {
                        // Glyph width is the count of non-border pixels from the left edge to the
                        // next border pixel.
                        int checkBorder = 0;
                        pixel = bm.GetPixel(curX+checkBorder, curY);
                        p = pixel.ToArgb();
                        while ((p & 0x00ffffff) != borderKey)
                        {
                            checkBorder++;
                            pixel = bm.GetPixel(curX + checkBorder, curY);
                            p = pixel.ToArgb();
                        }
                        Texture2D _texture = createBlankTexture2D(checkBorder, rowHeight);
                        DataRectangle dr = _texture.Map(0, MapMode.WriteDiscard, MapFlags.None);
                        IntPtr srcPtr = dr.DataPointer;
                        int pitch = dr.Pitch;
                        unsafe
                        {
                            uint* intPtr = (uint*)srcPtr.ToPointer();
                            for (int r = 0; r < rowHeight; r++)
                            {
                                for (int c = 0; c < checkBorder; c++)
                                {
                                    pixel = bm.GetPixel(curX + c, curY + r);
                                    uint d = (uint)pixel.ToArgb();
                                    uint a = (uint)(((d & (uint)0x00ffffff) != colorKey) ? 0xff000000 : 0x00000000);
                                    intPtr[((r * pitch) >> 2) + c] = ((d & 0x00ff0000) >> 16) | (d & 0x0000ff00) | ((d & 0x000000ff) << 16) | a;
                                }
                            }
                        }
                        _texture.Unmap(0);
                        bms.Add(_texture);
                        colWidths.Add(checkBorder);
                        // The cursor stops on the border after the glyph, and the next iteration
                        // skips it.
                        curX += checkBorder;
                        continue;
                    }
                }
                curY += rowHeight;
            }
            // The glyph count is recorded as totalRows * totalCols, the same as for monospaced
            // fonts.
            return new GUIFont(firstChar, totalRows * totalCols, maxColWidth, rowHeight, false, colWidths, bms);
        }

        // some utility functions for PDLists and Matrix conversions

        public static Matrix matrixFromPDList(PDList l)
        {
            // Reads a 4-by-4 nested list row by row into M11 to M44; each number may be int or
            // double, since getFloat is used.
            PDList r0 = l.getList(0), r1 = l.getList(1), r2 = l.getList(2), r3 = l.getList(3);
            return new Matrix((float)r0.getFloat(0), (float)r0.getFloat(1), (float)r0.getFloat(2), (float)r0.getFloat(3),
                (float)r1.getFloat(0), (float)r1.getFloat(1), (float)r1.getFloat(2), (float)r1.getFloat(3),
                (float)r2.getFloat(0), (float)r2.getFloat(1), (float)r2.getFloat(2), (float)r2.getFloat(3),
                (float)r3.getFloat(0), (float)r3.getFloat(1), (float)r3.getFloat(2), (float)r3.getFloat(3));
        }

        /// <summary>
        /// Inverse of matrixFromPDList: returns four row lists of four doubles each.
        /// </summary>
        public static PDList PDListFromMatrix(Matrix m)
        {
            PDList r0 = new PDList();
            PDList r1 = new PDList();
            PDList r2 = new PDList();
            PDList r3 = new PDList();
            r0.l.Add((double)(m.M11));
            r0.l.Add((double)(m.M12));
            r0.l.Add((double)(m.M13));
            r0.l.Add((double)(m.M14));
            r1.l.Add((double)(m.M21));
            r1.l.Add((double)(m.M22));
            r1.l.Add((double)(m.M23));
            r1.l.Add((double)(m.M24));
            r2.l.Add((double)(m.M31));
            r2.l.Add((double)(m.M32));
            r2.l.Add((double)(m.M33));
            r2.l.Add((double)(m.M34));
            r3.l.Add((double)(m.M41));
            r3.l.Add((double)(m.M42));
            r3.l.Add((double)(m.M43));
            r3.l.Add((double)(m.M44));
            PDList result = new PDList();
            result.l.Add(r0);
            result.l.Add(r1);
            result.l.Add(r2);
            result.l.Add(r3);
            return result;
        }

        // color conversion functions (black magic)

        public static RawColor4 floatColorFromARGB(int argb)
        {
            // Alpha is forced to 1, so the top byte is ignored; for example 0x00FF8000 gives (1,
            // 0.502, 0, 1).
            return new RawColor4((float)((argb & 0x00ff0000) >> 16) / 255.0f, (float)((argb & 0x0000ff00) >> 8) / 255.0f, (float)(argb & 0x000000ff) / 255.0f, 1.0f);
        }

        public static RawColor4 floatColorFromARGBWithAlpha(int argb)
        {
            // The uint mask makes the expression long, so a negative int still yields a top byte
            // from 0 to 255; for example 0x80FF0000 gives (1, 0, 0, 0.502).
            return new RawColor4((float)((argb & 0x00ff0000) >> 16) / 255.0f, (float)((argb & 0x0000ff00) >> 8) / 255.0f, (float)(argb & 0x000000ff) / 255.0f, (float)((argb & 0xff000000) >> 24) / 255.0f);
        }

        public static Vector4 vector4ColorFromARGB(int argb)
        {
            // Same as floatColorFromARGB, but as a Vector4 for the palette constant buffer.
            return new Vector4((float)((argb & 0x00ff0000) >> 16) / 255.0f, (float)((argb & 0x0000ff00) >> 8) / 255.0f, (float)(argb & 0x000000ff) / 255.0f, 1.0f);
        }

        public static uint ABGRFromARGB(uint argb)
        {
            // Swaps red and blue and forces full alpha; for example 0x00123456 becomes 0xFF563412.
            return ((argb & 0x00ff0000) >> 16) | (argb & 0x0000ff00) | ((argb & 0x000000ff) << 16) | 0xff000000U;
        }

        // get / set trackable global variables from context

        public static Object getTrackedGlobal(string nm)
        {
            // Looks the name up among class 0's static members and returns the stored value, or
            // null if no such member exists.
            int t = KW.tokenFromStr(nm);
            int vi = ClassDef.classDefs[0].staticMemberVarNames.IndexOf(t);
            if (vi == -1)
                return null;
            return Statement.staticVars[0].vArr[vi];
        }

        public static void setTrackedGlobal(string nm, Object val)
        {
            // An unknown name is ignored.
            int t = KW.tokenFromStr(nm);
            int vi = ClassDef.classDefs[0].staticMemberVarNames.IndexOf(t);
            if (vi != -1)
                Statement.staticVars[0].vArr[vi] = val;
        }

        /// <summary>
        /// Like setTrackedGlobal, but it resolves the class by name in any namespace first. An
        /// unknown class or member name is silently ignored.
        /// </summary>
        public static void setTrackedStaticVar(string className, string nm, Object val)
        {
            int cli = KW.tokenFromStr(className);
            // Returns a negative index when no class of that name exists.
            cli = Statement.getClassFromTokenAnyNS(cli);
            if (cli < 0)
                return;
            int t = KW.tokenFromStr(nm);
            int vi = ClassDef.classDefs[cli].staticMemberVarNames.IndexOf(t);
            if (vi != -1)
                Statement.staticVars[cli].vArr[vi] = val;
        }

        // load system resources into statics

        public static void GUI_setCanvas()
        {
            // Copies the script's dictionary into a fresh canvasAttributes as a shallow copy, then
            // binds the host containers to the script's tracked globals and resolves the Disp
            // class.
            PDDict canvInf = GET_D1();
            canvasAttributes = new PDDict();
            foreach (string strKey in canvInf.d.Keys)
            {
                canvasAttributes.d[strKey] = canvInf.d[strKey];
            }
            // GUI_Disp_isoDraw reads HITBOX as an int; a script may set it to 1 through
            // setCanvasInfo to draw hitboxes instead of sprites.
            canvasAttributes.d["HITBOX"] = 0;   // insert, basic test ok for now

            // These become null when the global is missing or is not a list.
            dispCont = getTrackedGlobal("dispCont") as PDList;
            menuCont = getTrackedGlobal("menuCont") as PDList;
            Object tgPerDict = getTrackedGlobal("perDict");
            if (tgPerDict != null)
            {
                PDDict _perDict = tgPerDict as PDDict;
                // Entries gathered in the host dictionary are copied into the script's dictionary,
                // overwriting keys of the same name, and the script's dictionary is then used from
                // here on.
                foreach (string strKey in perDict.d.Keys)
                {
                    _perDict.d[strKey] = perDict.d[strKey];
                }
                perDict = _perDict;
            }
            Object tgDump = getTrackedGlobal("consoleDumpText");
            if (tgDump != null)
                consoleDumpLines = tgDump as PDList;
            // Must be resolved before any Disp draw call, since those calls index staticVars with
            // it.
            dispClassID = Statement.getClassFromToken("Disp");
        }

		/// <summary>
		/// Returns the named attribute as int, float or string, or null when the key is absent. A
		/// stored value of another type leaves rValue unchanged.
		/// </summary>
		public static void GUI_getCanvasInfo()
		{
			string sFlag = GET_S1();
			if (canvasAttributes.d.ContainsKey(sFlag))
			{
				Object o = canvasAttributes.d[sFlag];
				if (o is int)
					Statement.rValue.setInt((int)o);
				else if (o is double)
					Statement.rValue.setFloat((double)o);
				else if (o is string)
					Statement.rValue.setString(o as string);
			}
			else Statement.rValue.setNull();
		}

		public static void GUI_setCanvasInfo()
		{
			string sFlag = GET_S1();
            Register r = GET_R2();
            // Registers other than int, float and string are ignored.
            if (r.typeID == KW.tInt)
                canvasAttributes.d[sFlag] = r.i;
            else if (r.typeID == KW.tFloat)
                canvasAttributes.d[sFlag] = r.f;
            else if (r.typeID == KW.tStr)
                canvasAttributes.d[sFlag] = r.s;
        }

        // GUI drawing

        public static void GUI_startDrawing()
        {
            // Once begun, a list discards any items queued but not yet rendered.
            if (inhibitDrawMulti)
                return;
            activeDrawList.Clear();
            Register r = GET_R1();
            // A host object (KW.tIntrinsic) carries a draw list that an earlier endDrawing returned. Passing it back
            // here replays those items before any new ones.
            if (r.typeID == KW.tIntrinsic)
                activeDrawList.AddRange((r.o as List<GUIDrawListItem>));
        }

        /// <summary>
        /// Returns a copy of the queued list as an intrinsic that startDrawing can replay later. A
        /// nonzero renderEach flags the list for processDrawing. A zero value leaves it unrendered
        /// and sets saveBuffers whenever GPU buffers exist, so that a later present does not free
        /// them.
        /// </summary>
        public static void GUI_endDrawing()
        {
            if (inhibitDrawMulti)
                return;
            int renderEach = GET_I1();
            Statement.rValue.typeID = KW.tIntrinsic;
            Statement.rValue.o = new List<GUIDrawListItem>(activeDrawList);
            if (renderEach != 0)
            {
                drawingRequired = true;
                return;
            }
            if (vertexBuffers.Count > 0 || indexBuffers.Count > 0)
                saveBuffers = true;
        }

        /// <summary>
        /// Queues a colour clear and restarts image depth at 0.
        /// </summary>
        public static void GUI_drawClear()
        {
            if (inhibitDrawMulti)
                return;
            int drawColor = GET_I1();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_CLEAR, drawColor));
            depth2DZ = 0.0;
        }

        /// <summary>
        /// Queues a reset of the CPU primitive layer to transparent black. Because the layer is
        /// mapped with WriteDiscard, this should come before other primitives in a frame.
        /// </summary>
        public static void GUI_clearPrimitivePlaceholder()
        {
            if (inhibitDrawMulti)
                return;
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_PRIMITIVE_CLEAR));
        }

        /// <summary>
        /// Queues the point at which the primitive layer is unmapped and placed among the sprites.
        /// </summary>
        public static void GUI_setPrimitivePlaceholder()
        {
            if (inhibitDrawMulti)
                return;
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_PRIMITIVE_Z));
        }

        /// <summary>
        /// Arguments are x, y, width and height in canvas pixels and an ARGB colour; drawPrimitive
        /// clips the rectangle to the canvas.
        /// </summary>
        public static void GUI_drawFillRect()
        {
            if (inhibitDrawMulti)
                return;
            INT2FLOAT1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            double x = GET_F1();
            double y = GET_F2();
            double sx = GET_F3();
            double sy = GET_F4();
            int col = GET_I5();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_FILLRECT, x, y, sx, sy, col));
        }

        /// <summary>
        /// Arguments are the two endpoints in canvas pixels and an ARGB colour.
        /// </summary>
        public static void GUI_drawLine()
        {
            if (inhibitDrawMulti)
                return;
            INT2FLOAT1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            double x1 = GET_F1();
            double y1 = GET_F2();
            double x2 = GET_F3();
            double y2 = GET_F4();
            int col = GET_I5();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_LINE, x1, y1, x2, y2, col));
        }

        /// <summary>
        /// Arguments are the centre, the horizontal and vertical radii, and an ARGB colour.
        /// </summary>
        public static void GUI_drawEllipse()
        {
            if (inhibitDrawMulti)
                return;
            INT2FLOAT1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            double x = GET_F1();
            double y = GET_F2();
            double rx = GET_F3();
            double ry = GET_F4();
            int col = GET_I5();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_ELLIPSE, x, y, rx, ry, col));
        }

        /// <summary>
        /// Takes parallel x and y lists and a colour. An empty list or a length mismatch queues
        /// nothing. Each list must hold only ints or only doubles, because the first element
        /// decides how all of them are unboxed.
        /// </summary>
        public static void GUI_drawPolyline()
        {
            if (inhibitDrawMulti)
                return;
            PDList l1 = GET_L1();
            PDList l2 = GET_L2();
            int col = GET_I3();
            if (l1.len == 0 || l2.len != l1.len)
                return;
            List<double> pts1 = new List<double>();
            List<double> pts2 = new List<double>();
            if (l1.l.ElementAt(0) is int)
            {
                foreach (int i in l1.l)
                    pts1.Add((double)i);
            }
            else
            {
                foreach (double f in l1.l)
                    pts1.Add(f);
            }
            if (l2.l.ElementAt(0) is int)
            {
                foreach (int i in l2.l)
                    pts2.Add((double)i);
            }
            else
            {
                foreach (double f in l2.l)
                    pts2.Add(f);
            }
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_POLYLINE, pts1, pts2, col));
        }

        /// <summary>
        /// Same argument rules as drawPolyline; the filled outline is rasterised by
        /// drawPolygonPrimitive.
        /// </summary>
        public static void GUI_drawPolygon()
        {
            if (inhibitDrawMulti)
                return;
            PDList l1 = GET_L1();
            PDList l2 = GET_L2();
            int col = GET_I3();
            if (l1.len == 0 || l2.len != l1.len)
                return;
            List<double> pts1 = new List<double>();
            List<double> pts2 = new List<double>();
            if (l1.l.ElementAt(0) is int)
            {
                foreach (int i in l1.l)
                    pts1.Add((double)i);
            }
            else
            {
                foreach (double f in l1.l)
                    pts1.Add(f);
            }
            if (l2.l.ElementAt(0) is int)
            {
                foreach (int i in l2.l)
                    pts2.Add((double)i);
            }
            else
            {
                foreach (double f in l2.l)
                    pts2.Add(f);
            }
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_POLYGON, pts1, pts2, col));
        }

        /// <summary>
        /// Queues a flush, so sprites queued before it are drawn as their own batch.
        /// </summary>
        public static void GUI_setSpriteSeparator()
        {
            if (inhibitDrawMulti)
                return;
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_SEPARATOR));
        }

        /// <summary>
        /// Changes depth2DZ immediately rather than through the list, so it affects only images
        /// queued after this call.
        /// </summary>
        public static void GUI_setSpriteZ()
        {
            if (inhibitDrawMulti)
                return;
            INT2FLOAT1();
            depth2DZ = GET_F1();
        }

        /// <summary>
        /// Argument 0 selects point filtering (ssNorm) and 1 selects linear filtering (ssLinear) at
        /// render time.
        /// </summary>
        public static void GUI_setSampler()
        {
            if (inhibitDrawMulti)
                return;
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_SAMPLER, GET_I1()));
        }

        /// <summary>
        /// Queues the sprite size factor and position factor, which processDrawing applies to later
        /// images and text.
        /// </summary>
        public static void GUI_setSpriteScale()
        {
            if (inhibitDrawMulti)
                return;
            INT2FLOAT1();
            INT2FLOAT2();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_SPRITEFACTORS, GET_F1(), GET_F2()));
        }

        /// <summary>
        /// Arguments are the resource, the top-left corner in pixels and the palette. The corner
        /// becomes a centre in the range -0.5 to 0.5: with SURFW 800, x 0 and width 100, the centre
        /// is -0.5 + 0.0625 = -0.4375. Y is negated because sprite space points up. The new depth
        /// is returned.
        /// </summary>
        public static void GUI_drawUnscaledImage()
        {
            if (inhibitDrawMulti)
                return;
            getSpriteResourceInfo(GET_R1(), 1.0, 1.0);
            INT2FLOAT2();
            INT2FLOAT3();
            double x = (GET_F2() / (double)SURFW) - 0.5 + ((double)srInfoWidth/(double)SURFW/2.0);
            double y = (GET_F3() / (double)SURFH) - 0.5 + ((double)srInfoHeight / (double)SURFH / 2.0);
            int pal = GET_I4();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_IMAGE, srInfoTex, x, -y, depth2DZ, (double)srInfoWidth / (double)SURFW, (double)srInfoHeight / (double)SURFH, 0.0, pal));
            depth2DZ -= 0.125;
            RETURN(depth2DZ);
        }

        /// <summary>
        /// Arguments are the resource, the top-left corner, the scales and the palette. Absolute
        /// scales place the centre and signed scales set the size, so a negative scale mirrors
        /// about the centre. With x 400, width 64, sx 2 and SURFW 800, the centre is 0.5 - 0.5 +
        /// 128 / 800 / 2 = 0.08.
        /// </summary>
        public static void GUI_drawScaledImage()
        {
            if (inhibitDrawMulti)
                return;
            Register r = GET_R1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            INT2FLOAT5();
            double x = (GET_F2() / (double)SURFW);
            double y = (GET_F3() / (double)SURFH);
            double sx = GET_F4();
            double sy = GET_F5();
            int pal = GET_I6();
            getSpriteResourceInfo(r, 1.0, 1.0);
            double osx = Math.Abs(sx);
            double osy = Math.Abs(sy);
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_IMAGE, srInfoTex, x - 0.5 + ((double)srInfoWidth * osx / (double)SURFW) / 2.0, -(y - 0.5 + ((double)srInfoHeight * osy / (double)SURFH) / 2.0), depth2DZ,  ((double)srInfoWidth * sx) / SURFW, ((double)srInfoHeight * sy)/SURFH, 0.0, pal));
            depth2DZ -= 0.125;
            RETURN(depth2DZ);
        }

        // only rotation required... same as scale using standard mapping of sprites, 800x600 canvas resulting in square pixels
        public static void GUI_drawRotatedImage()
        {
            // Here x and y mark the sprite's centre, with no half-size offset, so rotation turns
            // the sprite about that point; x 400 on an 800-wide canvas maps to 0.
            if (inhibitDrawMulti)
                return;
            Register r = GET_R1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            INT2FLOAT5();
            INT2FLOAT6();
            double x = (GET_F2() / (double)SURFW);
            double y = (GET_F3() / (double)SURFH);
            double sx = GET_F4();
            double sy = GET_F5();
            double rot = GET_F6();
            int pal = GET_I7();
            getSpriteResourceInfo(r, 1.0, 1.0);
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_IMAGE, srInfoTex, x - 0.5, -(y - 0.5), depth2DZ, ((double)srInfoWidth * sx) / SURFW, ((double)srInfoHeight * sy) / SURFH, rot, pal));
            depth2DZ -= 0.125;
            RETURN(depth2DZ);
        }

        // absolute coordinates of image center in rectangle render coords
        public static void GUI_drawSprite3D()
        {
            // Unlike the 2D calls, x and y are used in sprite space without division by the canvas
            // size, z comes from the argument, and depth2DZ is neither lowered nor returned.
            if (inhibitDrawMulti)
                return;
            Register r = GET_R1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            INT2FLOAT5();
            INT2FLOAT6();
            INT2FLOAT7();
            double x = GET_F2();
            double y = GET_F3();
            double z = GET_F4();
            double sx = GET_F5();
            double sy = GET_F6();
            double rot = GET_F7();
            int pal = GET_I8();
            getSpriteResourceInfo(r, 1.0, 1.0);
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_SPRITE3D, srInfoTex, x - 0.5, -(y - 0.5), z, ((double)srInfoWidth * sx) / SURFW, ((double)srInfoHeight * sy) / SURFH, rot, pal));
        }

        /// <summary>
        /// activeFont changes at once, even when queueing is inhibited, so getTextDims uses it; the
        /// queued DLT_FONT sets it again at render time.
        /// </summary>
        public static void GUI_setFont()
        {
            Register r = GET_R1();
            activeFont = r.o as GUIFont;
            if (inhibitDrawMulti)
                return;
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_FONT, r.o as GUIFont));
        }

        /// <summary>
        /// Arguments are the text, top-left pixel position, scales and palette; glyph layout
        /// happens in processDrawing using the font active at that point.
        /// </summary>
        public static void GUI_drawText()
        {
            if (inhibitDrawMulti)
                return;
            string text = GET_S1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            INT2FLOAT5();
            double x = GET_F2();
            double y = GET_F3();
            double sx = GET_F4();
            double sy = GET_F5();
            int pal = GET_I6();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_TEXT, text, x, y, depth2DZ, sx, sy, pal));
            depth2DZ -= 0.125;
            RETURN(depth2DZ);
        }

        /// <summary>
        /// Width is the sum of sx times each glyph width, skipping characters outside the font;
        /// height is sy times the font height, and both are truncated to int. For example "AB" with
        /// widths 8 and 10 at sx 2 gives 36. A font must already be set.
        /// </summary>
        public static void GUI_getTextDims()
        {
            string s = GET_S1();
            INT2FLOAT2();
            INT2FLOAT3();
            double sx = GET_F2();
            double sy = GET_F3();
            double dims0 = 0.0, dims1 = sy * activeFont.maxHeight;
            for(int i=0; i < s.Length; i++)
            {
                int ic = (int)s[i] - activeFont.charStart;
                if (ic >= 0 && ic < activeFont.charLen)
                {
                    dims0 += sx * activeFont.colWidths[ic];
                }
            }
            RETURN(new PDList() { l = { (int)dims0, (int)dims1 } });
        }

        /// <summary>
        /// Arguments are the camera position followed by three angles, and processDrawing turns
        /// them into the view matrix.
        /// </summary>
        public static void GUI_setCamera()
        {
            if (inhibitDrawMulti)
                return;
            INT2FLOAT1();
            INT2FLOAT2();
            INT2FLOAT3();
            INT2FLOAT4();
            INT2FLOAT5();
            INT2FLOAT6();
            double x = GET_F1();
            double y = GET_F2();
            double z = GET_F3();
            double sx = GET_F4();
            double sy = GET_F5();
            double rot = GET_F6();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_CAMERA, x, y, z, sx, sy, rot));
        }

        /// <summary>
        /// Arguments are the field of view in radians and the near and far planes; processDrawing
        /// reads them back from the item's rot, x and y.
        /// </summary>
        public static void GUI_setPerspective()
        {
            if (inhibitDrawMulti)
                return;
            INT2FLOAT1();
            INT2FLOAT2();
            INT2FLOAT3();
            double fov = GET_F1();
            double np = GET_F2();
            double fp = GET_F3();
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_PERSPECTIVE, fov, np, fp));
        }

        /// <summary>
        /// The 4-by-4 list becomes the sprite view matrix at render time, after sprites queued
        /// earlier are flushed.
        /// </summary>
        public static void GUI_setSprite3DTransform()
        {
            if (inhibitDrawMulti)
                return;
            Matrix m = matrixFromPDList(GET_L1());
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_SPRITE_TRANSFORM, m));
        }

        /// <summary>
        /// Each point is five numbers packed into three Vector2 values, (p0, p1), (p2, 1) and (p3,
        /// p4), giving a 24-byte stride; 4 points give 12 values, or 96 bytes. The buffer is bound
        /// when the DLT_VERTICES item is reached.
        /// </summary>
        public static void GUI_setVertices()
        {
            if (inhibitDrawMulti)
                return;
            PDList l = GET_L1();
            int len = l.len;
            Vector2[] vertices = new Vector2[len*3];
            int vp = 0;
            for(int i=0; i < len; i++)
            {
                PDList pt = l.getList(i);
                vertices[vp++] = new Vector2((float)pt.getFloat(0), (float)pt.getFloat(1));
                vertices[vp++] = new Vector2((float)pt.getFloat(2), 1.0f);
                vertices[vp++] = new Vector2((float)pt.getFloat(3), (float)pt.getFloat(4));
            }
            // An immutable default-usage buffer tracked in vertexBuffers, so the frame cleanup
            // frees it.
            vertexBuffers.Add(Direct3D10.Buffer.Create(GUI.d3dDevice, BindFlags.VertexBuffer, vertices, 0, SharpDX.Direct3D10.ResourceUsage.Default, CpuAccessFlags.None, SharpDX.Direct3D10.ResourceOptionFlags.None, 0));
            var bb = new VertexBufferBinding(vertexBuffers.Last(), Utilities.SizeOf<Vector2>() * 3, 0);
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_VERTICES, bb));
        }

        /// <summary>
        /// l0 is a list of [i0, i1, i2] index triples and l1 lists textures as resource names or
        /// Texture2D objects; only the first texture is used when drawing. Indices are 32-bit, to
        /// match the R32_UInt format used at draw time.
        /// </summary>
        public static void GUI_drawTriangles()
        {
            if (inhibitDrawMulti)
                return;
            PDList l0 = GET_L1();
            PDList l1 = GET_L2();
            int pal = GET_I3();
            int count = l0.len;
            uint[] indices = new uint[count * 3];
            int i = 0;
            for (int x=0; x<count; x++)
            {
                PDList tri = l0.getList(x);
                indices[i++]=(uint)tri.getInt(0);
                indices[i++]=(uint)tri.getInt(1);
                indices[i++]=(uint)tri.getInt(2);
            }
            indexBuffers.Add(Direct3D10.Buffer.Create(GUI.d3dDevice, BindFlags.IndexBuffer, indices, 0, SharpDX.Direct3D10.ResourceUsage.Default, CpuAccessFlags.None, SharpDX.Direct3D10.ResourceOptionFlags.None, 0));
            int ll = l1.len;
            List<Texture2D> tl = new List<Texture2D>();
            for (int x=0; x < ll; x++)
            {
                if (l1.l[x] is string)
                {
                    Texture2D t = getSpriteResourceInfo(l1.getString(x));
                    tl.Add(t);
                }
                else tl.Add(l1.l[x] as Texture2D);
            }
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_TRIANGLES, count * 3, tl, indexBuffers.Last(), pal));
        }

        /// <summary>
        /// Each [a, b, c, d] quad is split into the triangles (a, b, c) and (c, d, a), so [0, 1, 2,
        /// 3] yields 0, 1, 2, 2, 3, 0 and each quad uses 6 indices.
        /// </summary>
        public static void GUI_drawQuads()
        {
            if (inhibitDrawMulti)
                return;
            PDList l0 = GET_L1();
            PDList l1 = GET_L2();
            int pal = GET_I3();
            int count = l0.len;
            uint[] indices = new uint[count * 6];
            int i = 0;
            for (uint x = 0; x < count; x++)
            {
                PDList tri = l0.getList((int)x);
                indices[i++] = (uint)tri.getInt(0);
                indices[i++] = (uint)tri.getInt(1);
                indices[i++] = (uint)tri.getInt(2);
                indices[i++] = (uint)tri.getInt(2);
                indices[i++] = (uint)tri.getInt(3);
                indices[i++] = (uint)tri.getInt(0);
            }
            indexBuffers.Add(Direct3D10.Buffer.Create(GUI.d3dDevice, BindFlags.IndexBuffer, indices, 0, SharpDX.Direct3D10.ResourceUsage.Default, CpuAccessFlags.None, SharpDX.Direct3D10.ResourceOptionFlags.None, 0));
            int lc = l1.len;
            List<Texture2D> tl = new List<Texture2D>();
            for (int x = 0; x < lc; x++)
            {
                if (l1.l[x] is string)
                {
                    Texture2D t = getSpriteResourceInfo(l1.getString(x));
                    tl.Add(t);
                }
                else tl.Add(l1.l[x] as Texture2D);
            }
            activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_QUADS, count * 6, tl, indexBuffers.Last(), pal));
        }

        // Disp functions

        public static void GUI_Disp_draw()
        {
            // Queues one image per entry of the Disp's current frame, each placed relative to the
            // camera held in the Disp class statics. Nothing is queued when the Disp is invisible
            // or queueing is inhibited.
            Register r0 = GET_R1();
            PDInst disp = r0.asInst();
            if (inhibitDrawMulti || (int)disp.vArr[DISP_VISIBLE] == 0)
                return;
            PDInst dispSpriteFile = disp.vArr[DISP_TL] as PDInst;
            // The sprite file stores the frame number as a boxed double at vArr[0] and the frame
            // list at vArr[2].
            int frame = (int)(double)dispSpriteFile.vArr[0];
            PDList dispSpriteResources = dispSpriteFile.vArr[2] as PDList;
            // X and Y accept ints through getForcedFloat, but SX and SY must be boxed doubles.
            double dispX = disp.getForcedFloat(DISP_X), dispY = disp.getForcedFloat(DISP_Y), dispSX = (double)disp.vArr[DISP_SX], dispSY = (double)disp.vArr[DISP_SY];
            double glocalRot = (double)(disp.vArr[7]);
            int dispPal = (int)disp.vArr[DISP_PAL];
            PDInst gSingleton = Statement.staticVars[dispClassID];
            // since we are now locking into a master scene file format, do all these lookups directly
            double cameraX = gSingleton.getForcedFloat(0);
            double cameraY = gSingleton.getForcedFloat(1);
            // Screen pixel of the camera origin: half width plus centre offset, for example 400 +
            // 0 on an 800-wide canvas.
            int dcW = (int)gSingleton.vArr[2]+(int)gSingleton.vArr[5];
            int dcH = (int)gSingleton.vArr[3] + (int)gSingleton.vArr[6];
            double gZoom = (double)gSingleton.vArr[4];
            // A frame number past the end shows the last frame.
            if (frame >= dispSpriteResources.len)
                frame = dispSpriteResources.len - 1;
            // Each entry is [resource, offsetX, offsetY, scaleX, scaleY, flip, rotation, palette].
            PDList frameContent = dispSpriteResources.getList(frame).getInst(0).vArr[0] as PDList;
            int flipper = ((int)disp.vArr[DISP_FLIP]);
            double flipX = flipSignLookups[flipper & 1];
            double flipY = flipSignLookups[flipper & 2];
            for (int s = 0; s < frameContent.len; s++)
            {
                PDList spriteProps = frameContent.getList(s);
                // Entry offsets are scaled by the Disp scale and zoom, and mirrored by the Disp's
                // flip bits.
                double dX = spriteProps.getForcedFloat(1) * dispSX * gZoom * flipX; double dY = spriteProps.getForcedFloat(2) * dispSY * gZoom * flipY;
                // Rotates the offset by the Disp rotation. At PI/2, an offset of (10, 0) moves x
                // by 0 and y by -10.
                double x = (dispX - cameraX)*gZoom + dcW + dX * Math.Cos(glocalRot) + dY * Math.Sin(glocalRot);
                double y = (dispY - cameraY) * gZoom + dcH - dX * Math.Sin(glocalRot) + dY * Math.Cos(glocalRot);
                double sx = (spriteProps.getFloat(3) * dispSX * gZoom);
                double sy = (spriteProps.getFloat(4) * dispSY * gZoom);
                int flip = spriteProps.getInt(5);
                // The entry's own flip multiplies the Disp flip, so flipping both restores the
                // original sign.
                double flipSX = flipSignLookups[flip & 1] * flipX, flipSY = flipSignLookups[flip & 2] * flipY;
                // A nonzero palette on the entry overrides the Disp palette.
                int pal = (spriteProps.getInt(7)!=0) ? spriteProps.getInt(7) : dispPal;
                // r0 is reused to carry each entry's resource instance into getSpriteResourceInfo.
                r0.setInst(spriteProps.getInst(0));
                getSpriteResourceInfo(r0, 1.0, 1.0);
                // Pixel centre to sprite space as in the 2D calls; the size is the texture size
                // times scale times the combined flip sign.
                activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_IMAGE, srInfoTex, x / SURFW - 0.5, -(y / SURFH - 0.5), depth2DZ, (double)srInfoWidth * sx * flipSX / SURFW, (double)srInfoHeight * sy * flipSY / SURFH, glocalRot + spriteProps.getFloat(6), pal));
                depth2DZ -= 0.125;
            }
        }

        // hitbox diff

        public static void GUI_Disp_isoDraw()
        {
            // Same as GUI_Disp_draw, except that Z lifts the sprite up the screen (Y minus Z).
            // When the canvas attribute HITBOX is 1, hitboxes are drawn instead.
            Register r0 = GET_R1();
            PDInst disp = r0.asInst();
            if (inhibitDrawMulti || (int)disp.vArr[DISP_VISIBLE] == 0)
                return;
            // HITBOX must exist as an int; GUI_setCanvas inserts it as 0.
            if ((int)(canvasAttributes.d["HITBOX"]) == 1)
            {
                GUI_Disp_hitBoxDraw();
                return;
            }
            PDInst dispSpriteFile = disp.vArr[DISP_TL] as PDInst;
            int frame = (int)(double)dispSpriteFile.vArr[0];
            PDList dispSpriteResources = dispSpriteFile.vArr[2] as PDList;
            // Subtracting Z raises the drawn position by the Disp's height.
            double dispX = disp.getForcedFloat(DISP_X), dispY = disp.getForcedFloat(DISP_Y) - disp.getForcedFloat(DISP_Z), dispSX = (double)disp.vArr[DISP_SX], dispSY = (double)disp.vArr[DISP_SY];
            double glocalRot = (double)(disp.vArr[7]);
            int dispPal = (int)disp.vArr[DISP_PAL];
            PDInst gSingleton = Statement.staticVars[dispClassID];
            // since we are now locking into a master scene file format, do all these lookups directly
            double cameraX = gSingleton.getForcedFloat(0);
            double cameraY = gSingleton.getForcedFloat(1);
            int dcW = (int)gSingleton.vArr[2] + (int)gSingleton.vArr[5];
            int dcH = (int)gSingleton.vArr[3] + (int)gSingleton.vArr[6];
            double gZoom = (double)gSingleton.vArr[4];
            if (frame >= dispSpriteResources.len)
                frame = dispSpriteResources.len - 1;
            PDList frameContent = dispSpriteResources.getList(frame).getInst(0).vArr[0] as PDList;
            int flipper = ((int)disp.vArr[DISP_FLIP]);
            double flipX = flipSignLookups[flipper & 1];
            double flipY = flipSignLookups[flipper & 2];
            for (int s = 0; s < frameContent.len; s++)
            {
                PDList spriteProps = frameContent.getList(s);
                double dX = spriteProps.getForcedFloat(1) * dispSX * gZoom * flipX; double dY = spriteProps.getForcedFloat(2) * dispSY * gZoom * flipY;
                double x = (dispX - cameraX) * gZoom + dcW + dX * Math.Cos(glocalRot) + dY * Math.Sin(glocalRot);
                double y = (dispY - cameraY) * gZoom + dcH - dX * Math.Sin(glocalRot) + dY * Math.Cos(glocalRot);
                double sx = (spriteProps.getFloat(3) * dispSX * gZoom);
                double sy = (spriteProps.getFloat(4) * dispSY * gZoom);
                int flip = spriteProps.getInt(5);
                double flipSX = flipSignLookups[flip & 1] * flipX, flipSY = flipSignLookups[flip & 2] * flipY;
                int pal = (spriteProps.getInt(7) != 0) ? spriteProps.getInt(7) : dispPal;
                r0.setInst(spriteProps.getInst(0));
                getSpriteResourceInfo(r0, 1.0, 1.0);
                activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_IMAGE, srInfoTex, x / SURFW - 0.5, -(y / SURFH - 0.5), depth2DZ, (double)srInfoWidth * sx * flipSX / SURFW, (double)srInfoHeight * sy * flipSY / SURFH, glocalRot + spriteProps.getFloat(6), pal));
                depth2DZ -= 0.125;
            }
        }

        /// <summary>
        /// Draws each hitbox of the current frame as the LETTERBOX1 resource stretched to the box.
        /// Size comes from the sprite file's vArr[7] and vArr[8] and offset from vArr[5] and
        /// vArr[6]; boxes with zero width or height are skipped and rotation is ignored.
        /// </summary>
        public static void GUI_Disp_hitBoxDraw()
        {
            Register r0 = GET_R1();
            PDInst disp = r0.asInst();
            PDInst dispSpriteFile = disp.vArr[DISP_TL] as PDInst;
            int frame = (int)(double)dispSpriteFile.vArr[0];
            PDList dispSpriteResources = dispSpriteFile.vArr[2] as PDList;
            double dispX = disp.getForcedFloat(DISP_X), dispY = disp.getForcedFloat(DISP_Y) - disp.getForcedFloat(DISP_Z), dispSX = (double)disp.vArr[DISP_SX], dispSY = (double)disp.vArr[DISP_SY];
            PDInst gSingleton = Statement.staticVars[dispClassID];
            double cameraX = gSingleton.getForcedFloat(0);
            double cameraY = gSingleton.getForcedFloat(1);
            int dcW = (int)gSingleton.vArr[2] + (int)gSingleton.vArr[5];
            int dcH = (int)gSingleton.vArr[3] + (int)gSingleton.vArr[6];
            double gZoom = (double)gSingleton.vArr[4];
            if (frame >= dispSpriteResources.len)
                frame = dispSpriteResources.len - 1;
            PDList frameContent = dispSpriteResources.getList(frame).getInst(0).vArr[0] as PDList;
            int flipper = ((int)disp.vArr[DISP_FLIP]);
            double flipX = flipSignLookups[flipper & 1];
            double flipY = flipSignLookups[flipper & 2];
            for (int i = 0; i < frameContent.len; i++)
            {
                PDList spriteProps = frameContent.getList(i);
                PDInst spriteFile = spriteProps.getInst(0); // read spriteFile hitbox values
                int hbW = (int)spriteFile.vArr[7];
                int hbH = (int)spriteFile.vArr[8];
                if (hbW == 0 || hbH == 0)
                    continue;
                double dX = spriteProps.getForcedFloat(1) * dispSX * gZoom * flipX; double dY = spriteProps.getForcedFloat(2) * dispSY * gZoom * flipY;
                double x = (dispX - cameraX) * gZoom + dcW + dX;
                double y = (dispY - cameraY) * gZoom + dcH + dY;
                double sx = (spriteProps.getFloat(3) * dispSX * gZoom);
                double sy = (spriteProps.getFloat(4) * dispSY * gZoom);
                double actW = sx * hbW, actH = sy * hbH;
                // offsets within spriteValue    -  [5][6]W[1]H[2] / 2 + (W[5]H[6]hb * sx/sy)
                x += ((int)(spriteFile.vArr[5]) - ((int)(spriteFile.vArr[1]) >> 1)) * sx + actW * 0.5;
                y += ((int)(spriteFile.vArr[6]) - ((int)(spriteFile.vArr[2]) >> 1)) * sy + actH * 0.5;
                // LETTERBOX1 must be a registered sprite resource.
                r0.setInst(DOMRes.resources["LETTERBOX1"] as PDInst);
                getSpriteResourceInfo(r0, 1.0, 1.0);
                // The size comes from the box, not the texture, so the resource texture is
                // stretched; palette 0 leaves it untinted.
                activeDrawList.Add(new GUIDrawListItem(GUIDrawListItem.DrawListType.DLT_IMAGE, srInfoTex, x / SURFW - 0.5, -(y / SURFH - 0.5), depth2DZ, (double)actW / SURFW, (double)actH / SURFH, 0.0, 0));
                depth2DZ -= 0.125;
            }
        }

        public static void GUI_Disp_hitBoxTestTLIso()
        {
            // Returns 1 if any box of the first Disp's frame (size vArr[7] and vArr[8], offset
            // vArr[5] and vArr[6]) overlaps any box of the second Disp's frame (size vArr[11] and
            // vArr[12], offset vArr[9] and vArr[10]), and 0 otherwise. The test works in world
            // units, without camera or zoom.
            Register r0 = GET_R1(), r1 = GET_R2();
            PDInst disp1 = r0.asInst(), disp2 = r1.asInst();
            PDInst dispSpriteFile1 = disp1.vArr[DISP_TL] as PDInst, dispSpriteFile2 = disp2.vArr[DISP_TL] as PDInst;
            int frame1 = (int)(double)dispSpriteFile1.vArr[0], frame2 = (int)(double)dispSpriteFile2.vArr[0];
            PDList dispSpriteResources1 = dispSpriteFile1.vArr[2] as PDList, dispSpriteResources2 = dispSpriteFile2.vArr[2] as PDList;
            if (frame1 >= dispSpriteResources1.len)
                frame1 = dispSpriteResources1.len - 1;
            if (frame2 >= dispSpriteResources2.len)
                frame2 = dispSpriteResources2.len - 1;
            double dispX1 = disp1.getForcedFloat(DISP_X), dispY1 = disp1.getForcedFloat(DISP_Y) - disp1.getForcedFloat(DISP_Z), dispSX1 = (double)disp1.vArr[DISP_SX], dispSY1 = (double)disp1.vArr[DISP_SY];
            double dispX2 = disp2.getForcedFloat(DISP_X), dispY2 = disp2.getForcedFloat(DISP_Y) - disp2.getForcedFloat(DISP_Z), dispSX2 = (double)disp2.vArr[DISP_SX], dispSY2 = (double)disp2.vArr[DISP_SY];
            PDList frameContent1 = dispSpriteResources1.getList(frame1).getInst(0).vArr[0] as PDList, frameContent2 = dispSpriteResources2.getList(frame2).getInst(0).vArr[0] as PDList;
            int flipper1 = ((int)disp1.vArr[DISP_FLIP]), flipper2 = ((int)disp2.vArr[DISP_FLIP]);
            double flipX1 = flipSignLookups[flipper1 & 1], flipX2 = flipSignLookups[flipper2 & 1];
            double flipY1 = flipSignLookups[flipper1 & 2], flipY2 = flipSignLookups[flipper2 & 2];
            for (int a = 0; a < frameContent1.len; a++)
            {
                PDList spriteProps = frameContent1.getList(a);
                PDInst spriteFile = spriteProps.getInst(0); // read spriteFile hitbox values
                int hbW = (int)spriteFile.vArr[7];
                int hbH = (int)spriteFile.vArr[8];
                if (hbW == 0 || hbH == 0)
                    continue;
                // World-space offsets, so unlike the draw path there is no gZoom factor.
                double dX = spriteProps.getForcedFloat(1) * dispSX1 * flipX1; double dY = spriteProps.getForcedFloat(2) * dispSY1 * flipY1;
                double x = dispX1 + dX;
                double y = dispY1 + dY;
                double sx = (spriteProps.getFloat(3) * dispSX1);
                double sy = (spriteProps.getFloat(4) * dispSY1);
                double actW = sx * hbW, actH = sy * hbH;
                // Here x and y end at the box's top-left corner, not its centre.
                x += ((int)(spriteFile.vArr[5]) - ((int)(spriteFile.vArr[1]) >> 1)) * sx;
                y += ((int)(spriteFile.vArr[6]) - ((int)(spriteFile.vArr[2]) >> 1)) * sy;
                for (int b = 0; b < frameContent2.len; b++)
                {
                    PDList spriteProps2 = frameContent2.getList(b);
                    PDInst spriteFile2 = spriteProps2.getInst(0); // read spriteFile hitbox values
                    int hbW2 = (int)spriteFile2.vArr[11];
                    int hbH2 = (int)spriteFile2.vArr[12];
                    if (hbW2 == 0 || hbH2 == 0)
                        continue;
                    dX = spriteProps2.getForcedFloat(1) * dispSX2 * flipX2; dY = spriteProps2.getForcedFloat(2) * dispSY2 * flipY2;
                    double x2 = dispX2 + dX;
                    double y2 = dispY2 + dY;
                    double sx2 = (spriteProps2.getFloat(3) * dispSX2);
                    double sy2 = (spriteProps2.getFloat(4) * dispSY2);
                    double actW2 = sx2 * hbW2, actH2 = sy2 * hbH2;
                    x2 += ((int)(spriteFile2.vArr[9]) - ((int)(spriteFile2.vArr[1]) >> 1)) * sx2;
                    y2 += ((int)(spriteFile2.vArr[10]) - ((int)(spriteFile2.vArr[2]) >> 1)) * sy2;
                    // Inclusive bounds test, so touching edges count; a box at x 0 with width 10
                    // hits a box starting at x 10.
                    if ((x2 + actW2) >= x && (x + actW) >= x2 && (y2 + actH2) >= y && (y + actH) >= y2)
                    {
                        RETURN(1);
                        return;
                    }
                }
            }
            Statement.rValue.setInt(0);
        }

        public static bool initGUIFuncs(System.Windows.Forms.Form canvasForm)
        {

            // Each handler becomes callable from scripts under the GUI class; GUI_Disp_hitBoxDraw
            // is reached only through Disp.isoDraw.
            Statement.registerBIHandler("GUI", "setCanvas", new Statement.BIHANDLER(GUI_setCanvas));
			Statement.registerBIHandler("GUI", "getCanvasInfo", new Statement.BIHANDLER(GUI_getCanvasInfo));
			Statement.registerBIHandler("GUI", "setCanvasInfo", new Statement.BIHANDLER(GUI_setCanvasInfo));
			Statement.registerBIHandler("GUI", "startDrawing", new Statement.BIHANDLER(GUI_startDrawing));
            Statement.registerBIHandler("GUI", "endDrawing", new Statement.BIHANDLER(GUI_endDrawing));
            Statement.registerBIHandler("GUI", "drawClear", new Statement.BIHANDLER(GUI_drawClear));
            Statement.registerBIHandler("GUI", "clearPrimitivePlaceholder", new Statement.BIHANDLER(GUI_clearPrimitivePlaceholder));
            Statement.registerBIHandler("GUI", "setPrimitivePlaceholder", new Statement.BIHANDLER(GUI_setPrimitivePlaceholder));
            Statement.registerBIHandler("GUI", "drawFillRect", new Statement.BIHANDLER(GUI_drawFillRect));
            Statement.registerBIHandler("GUI", "drawLine", new Statement.BIHANDLER(GUI_drawLine));
            Statement.registerBIHandler("GUI", "drawEllipse", new Statement.BIHANDLER(GUI_drawEllipse));
            Statement.registerBIHandler("GUI", "drawPolyline", new Statement.BIHANDLER(GUI_drawPolyline));
            Statement.registerBIHandler("GUI", "drawPolygon", new Statement.BIHANDLER(GUI_drawPolygon));
            Statement.registerBIHandler("GUI", "setSpriteSeparator", new Statement.BIHANDLER(GUI_setSpriteSeparator));
            Statement.registerBIHandler("GUI", "setSpriteZ", new Statement.BIHANDLER(GUI_setSpriteZ));
            Statement.registerBIHandler("GUI", "setSampler", new Statement.BIHANDLER(GUI_setSampler));
            Statement.registerBIHandler("GUI", "setSpriteScale", new Statement.BIHANDLER(GUI_setSpriteScale));
            Statement.registerBIHandler("GUI", "drawUnscaledImage", new Statement.BIHANDLER(GUI_drawUnscaledImage));
            Statement.registerBIHandler("GUI", "drawScaledImage", new Statement.BIHANDLER(GUI_drawScaledImage));
            Statement.registerBIHandler("GUI", "drawRotatedImage", new Statement.BIHANDLER(GUI_drawRotatedImage));
            Statement.registerBIHandler("GUI", "setFont", new Statement.BIHANDLER(GUI_setFont));
            Statement.registerBIHandler("GUI", "drawText", new Statement.BIHANDLER(GUI_drawText));
            Statement.registerBIHandler("GUI", "getTextDims", new Statement.BIHANDLER(GUI_getTextDims));
            Statement.registerBIHandler("GUI", "setCamera", new Statement.BIHANDLER(GUI_setCamera));
            Statement.registerBIHandler("GUI", "setPerspective", new Statement.BIHANDLER(GUI_setPerspective));
            Statement.registerBIHandler("GUI", "drawSprite3D", new Statement.BIHANDLER(GUI_drawSprite3D));
            Statement.registerBIHandler("GUI", "setSprite3DTransform", new Statement.BIHANDLER(GUI_setSprite3DTransform));
            Statement.registerBIHandler("GUI", "setVertices", new Statement.BIHANDLER(GUI_setVertices));
            Statement.registerBIHandler("GUI", "drawTriangles", new Statement.BIHANDLER(GUI_drawTriangles));
            Statement.registerBIHandler("GUI", "drawQuads", new Statement.BIHANDLER(GUI_drawQuads));
            Statement.registerBIHandler("GUI", "Disp.draw", new Statement.BIHANDLER(GUI_Disp_draw));
            Statement.registerBIHandler("GUI", "Disp.isoDraw", new Statement.BIHANDLER(GUI_Disp_isoDraw));
            Statement.registerBIHandler("GUI", "Disp.hitBoxTestTLIso", new Statement.BIHANDLER(GUI_Disp_hitBoxTestTLIso));
            // The result of graphics initialisation becomes this method's result.
            return initGraphicsEngine(canvasForm);
        }

        /// <summary>
        /// Rebuilds the device, swap chain and surfaces from d3dSCD, then recreates and binds the
        /// stage objects. Each failure logs the error, drops the device and returns false, so the
        /// next processDrawing tries again.
        /// </summary>
        public static bool regenerateResources()
        {
            if (pBackBuffer != null)
                Utilities.Dispose(ref pBackBuffer);
            if (pPrimitiveBuffer != null)
                Utilities.Dispose(ref pPrimitiveBuffer);
            if (pDSBuffer != null)
                Utilities.Dispose(ref pDSBuffer);
            if (dsv != null)
                Utilities.Dispose(ref dsv);
            // initGraphicsEngine sets rtvSeq to an empty array before the first call.
            if (rtvSeq[0] != null)
                Utilities.Dispose(ref rtvSeq[0]);
            if (d3dSC != null)
                Utilities.Dispose(ref d3dSC);
            try
            {
                // A new device is created, and the shaders, layout, buffers and states bound below
                // are made again on it.
                SharpDX.Direct3D10.Device.CreateWithSwapChain(SharpDX.Direct3D10.DriverType.Hardware, DeviceCreationFlags.SingleThreaded | DeviceCreationFlags.BgraSupport, d3dSCD, out d3dDevice, out d3dSC);
            }
            catch (Exception dxe)
            {
                Result result = Result.GetResultFromException(dxe);
                // The error is logged only when the exception carries a failing result code.
                if (result.Failure)
                {
                    PDCon.WriteLine("Device creation error:  " + dxe.ToString() + " : " + result.Code.ToString());
                }
                Utilities.Dispose(ref d3dDevice);
                return false;
            }
            try
            {
                pBackBuffer = d3dSC.GetBackBuffer<Texture2D>(0);
                RenderTargetView rtvRT = new RenderTargetView(d3dDevice, pBackBuffer);
                rtvSeq = new RenderTargetView[1] { rtvRT };
                d3dDevice.OutputMerger.SetRenderTargets(1, rtvSeq, null);
                // The primitive layer is sized to the current surface.
                pPrimitiveBuffer = createBlankTexture2D(GUI.SURFW, GUI.SURFH);
            }
            catch (Exception dxe)
            {
                Result result = Result.GetResultFromException(dxe);
                if (result.Failure)
                {
                    PDCon.WriteLine("Render target view creation error:  " + dxe.ToString() + " : " + result.Code.ToString());
                }
                Utilities.Dispose(ref d3dDevice);
                return false;
            }
            try
            {
                Texture2DDescription desc = new Texture2DDescription
                {
                    Width = SURFW,
                    Height = SURFH,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.D32_Float_S8X24_UInt,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.DepthStencil,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None
                };
                // Depth-stencil surface sized to the current surface, matching the back buffer.
                pDSBuffer = new Texture2D(d3dDevice, desc);
                dsv = new DepthStencilView(d3dDevice, pDSBuffer);
            }
            catch (Exception dxe)
            {
                Result result = Result.GetResultFromException(dxe);
                if (result.Failure)
                {
                    PDCon.WriteLine("Depth/Stencil buffer creation error:  " + dxe.ToString() + " : " + result.Code.ToString());
                }
                Utilities.Dispose(ref d3dDevice);
                return false;
            }
            // Stage objects are created on the new device before bindStages binds them.
            createStageObjects();
            bindStages();
            return true;
        }

        /// <summary>
        /// Binds the viewport, shaders, layout, constant buffers, sampler and blend state to the
        /// device's stages.
        /// </summary>
        static void bindStages()
        {
            // Sampler slot 0 starts with point filtering; the blend factor is rc0 and the sample
            // mask -1 enables every sample.
            d3dDevice.Rasterizer.SetViewports(GUI.rvp);
            d3dDevice.InputAssembler.InputLayout = il;
            d3dDevice.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            d3dDevice.VertexShader.SetConstantBuffer(0, cBufferView);
            d3dDevice.VertexShader.Set(vs);
            d3dDevice.PixelShader.SetConstantBuffer(1, cBufferPal);
            d3dDevice.PixelShader.Set(ps);
            d3dDevice.PixelShader.SetSampler(0, ssNorm);
            d3dDevice.OutputMerger.SetBlendState(bsRef, rc0, -1);
        }

        /// <summary>
        /// Recreates the size-dependent surfaces at resizedWidth by resizedHeight and rescales the
        /// script's zoom and size globals. A failure drops the device, so the next processDrawing
        /// rebuilds it.
        /// </summary>
        public static bool resizeResources()
        {
            if (resizedWidth <= 2*8 || resizedHeight <= 2*8)
                return false;
            // Taken before SURFH is overwritten; going from 600 to 900 gives 1.5.
            double rs = (double)resizedHeight / SURFH;
            Utilities.Dispose(ref pBackBuffer);
            Utilities.Dispose(ref pPrimitiveBuffer);
            Utilities.Dispose(ref pDSBuffer);
            Utilities.Dispose(ref rtvSeq[0]);
            Utilities.Dispose(ref dsv);
            try
            { 
                SURFW = resizedWidth;
                SURFH = resizedHeight;
                // ResizeBuffers requires every view of the back buffer to be released first, which
                // is why the disposals above come before it and the output merger lets go of it.
                d3dDevice.OutputMerger.SetRenderTargets(1, rtvSeq, null);
                d3dSC.ResizeBuffers(1, SURFW, SURFH, SharpDX.DXGI.Format.R8G8B8A8_UNorm, SwapChainFlags.None);
                pBackBuffer = d3dSC.GetBackBuffer<Texture2D>(0);
                pPrimitiveBuffer = createBlankTexture2D(resizedWidth, resizedHeight);
                rtvSeq[0] = new RenderTargetView(d3dDevice, pBackBuffer);
                Texture2DDescription desc = new Texture2DDescription
                { 
                    Width = SURFW,
                    Height = SURFH,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.D32_Float_S8X24_UInt,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.DepthStencil,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None
                };
                pDSBuffer = new Texture2D(d3dDevice, desc);
                dsv = new DepthStencilView(d3dDevice, pDSBuffer);
                rvp.Width = SURFW;
                rvp.Height = SURFH;
                d3dDevice.Rasterizer.SetViewports(GUI.rvp);
                d3dDevice.OutputMerger.SetRenderTargets(1, rtvSeq, null);
                // Any perspective set through setPerspective is replaced by the default.
                perspectiveMatrix = Matrix.PerspectiveFovLH(((float)Math.PI) * 0.25f, (float)SURFW / (float)SURFH, 0.1f, 100.0f);
                // resize globals, statics
                double x = (double)(GUI.getTrackedGlobal("defaultZoom") ?? 1.0) * rs;
                GUI.setTrackedGlobal("ACTSURFW", SURFW);
                GUI.setTrackedGlobal("ACTSURFH", SURFH);
                // Sizes relative to an 800 by 600 layout; 1600 by 900 gives SX 2.0 and SY 1.5.
                GUI.setTrackedGlobal("SX", (double)SURFW / 800.0);
                GUI.setTrackedGlobal("SY", (double)SURFH / 600.0);
                GUI.setTrackedGlobal("defaultZoom", x);
                GUI.setTrackedGlobal("minZoom", (double)(GUI.getTrackedGlobal("minZoom") ?? 0.0) * rs);
                // The Disp camera centre moves to the new half sizes, and its zoom takes the
                // rescaled default.
                GUI.setTrackedStaticVar("Disp", "gHalfWidth", (int)(SURFW>>1));
                GUI.setTrackedStaticVar("Disp", "gHalfHeight", (int)(SURFH>>1));
                GUI.setTrackedStaticVar("Disp", "gZoom", x);
            }
            catch (Exception dxe)
            {
                Result result = Result.GetResultFromException(dxe);
                if (result.Failure)
                {
                    PDCon.WriteLine("Resize error:  " + dxe.ToString() + " : " + result.Code.ToString());
                }
                // On any failure the device is released and dropped, so the next processDrawing
                // rebuilds everything.
                Utilities.Dispose(ref d3dDevice);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Failures while disposing are swallowed so the remaining buffers are still released.
        /// </summary>
        public static void clearVertexBuffers()
        {
            for (int i = 0; i < vertexBuffers.Count; i++)
            {
                try { vertexBuffers[i].Dispose(); }
                catch { }
            }
            vertexBuffers.Clear();
        }

        public static void clearIndexBuffers()
        {
            for (int i = 0; i < indexBuffers.Count; i++)
            {
                try { indexBuffers[i].Dispose(); }
                catch { }
            }
            indexBuffers.Clear();
        }

        /// <summary>
        /// Views are disposed; sprite entries are simply dropped.
        /// </summary>
        public static void clearSpriteInsts()
        {
            for (int i = 0; i < srvInsts.Count; i++)
            {
                try { srvInsts[i].Dispose(); }
                catch { }
            }
            spriteInsts.Clear();
            srvInsts.Clear();
        }

        /// <summary>
        /// ClearState unbinds everything before the objects are released, and the device is
        /// released last.
        /// </summary>
        public static void shutDown()
        {
            if (d3dDevice != null)
                d3dDevice.ClearState();
            if (dsv != null)
                Utilities.Dispose(ref dsv);
            if (cBufferView != null)
                Utilities.Dispose(ref cBufferView);
            if (cBufferPal != null)
                Utilities.Dispose(ref cBufferPal);
            clearVertexBuffers();
            clearIndexBuffers();
            if (ssNorm != null)
                Utilities.Dispose(ref ssNorm);
            if (ssLinear != null)
                Utilities.Dispose(ref ssLinear);
            if (spriteInterface != null)
                Utilities.Dispose(ref spriteInterface);
            if (vsSig != null)
                Utilities.Dispose(ref vsSig);
            if (psSig != null)
                Utilities.Dispose(ref psSig);
            if (vsBytes != null)
                Utilities.Dispose(ref vsBytes);
            if (psBytes != null)
                Utilities.Dispose(ref psBytes);
            if (bsRef != null)
                Utilities.Dispose(ref bsRef);
            if (rsRef != null)
                Utilities.Dispose(ref rsRef);
            if (vs != null)
                Utilities.Dispose(ref vs);
            if (ps != null)
                Utilities.Dispose(ref ps);
            if (il != null)
                Utilities.Dispose(ref il);
            if (rtvSeq[0] != null)
                Utilities.Dispose(ref rtvSeq[0]);
            if (pBackBuffer != null)
                Utilities.Dispose(ref pBackBuffer);
            if (pPrimitiveBuffer != null)
                Utilities.Dispose(ref pPrimitiveBuffer);
            if (pDSBuffer != null)
                Utilities.Dispose(ref pDSBuffer);
            if (d3dSC != null)
                Utilities.Dispose(ref d3dSC);
            if (d3dDevice != null)
                Utilities.Dispose(ref d3dDevice);
            d3dDevice = null;
        }

        /// <summary>
        /// Draws a line by stepping one pixel along the major axis and adding the slope on the
        /// minor axis, clipping to the canvas. Positions are truncated to pixels: (0, 0) to (10, 5)
        /// plots 11 pixels at y 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5.
        /// </summary>
        public unsafe static void drawLinePrimitive(uint* iPtr, int pitch, double x1, double y1, double x2, double y2, uint rABGR)
        {
            // A zero-length line plots one pixel if it lies on the canvas.
            if (x1 == x2 && y1 == y2)
            {
                if (x1 >= 0 && y1 >= 0 && x2 < SURFW && y2 < SURFH)
                    iPtr[(((int)y1 * pitch) >> 2) + (int)x1] = rABGR;
                return;
            }
            if (Math.Abs(x1 - x2) > Math.Abs(y1 - y2))
            {
                // Endpoints are swapped so the walk always goes toward increasing x.
                if (x1 > x2)
                {
                    double tX = x1, tY = y1;
                    x1 = x2; x2 = tX; y1 = y2; y2 = tY;
                }
                double iSlope = (y2 - y1) / (x2 - x1);
                // A start left of the canvas is moved to x 0 and y is advanced by the slope to
                // match.
                if (x1 < 0)
                {
                    y1 += iSlope * (-x1);
                    x1 = 0.0;
                }
                if (x2 >= SURFW)
                    x2 = SURFW - 1;
                double cpX = x1, cpY = y1;
                while (cpX <= x2)
                {
                    // The minor axis is checked per pixel, since the line may enter or leave the
                    // canvas on it.
                    if (cpY >= 0 && cpY < SURFH)
                        iPtr[(((int)(cpY) * pitch) >> 2) + (int)cpX] = rABGR;
                    cpX++;
                    cpY += iSlope;
                }
            }
            else
            {
                if (y1 > y2)
                {
                    double tX = x1, tY = y1;
                    x1 = x2; x2 = tX; y1 = y2; y2 = tY;
                }
                double iSlope = (x2 - x1) / (y2 - y1);
                if (y1 < 0)
                {
                    x1 += iSlope * (-y1);
                    y1 = 0.0;
                }
                if (y2 >= SURFH)
                    y2 = SURFH - 1;
                double cpX = x1, cpY = y1;
                while (cpY <= y2)
                {
                    if (cpX >= 0 && cpX < SURFW)
                        iPtr[(((int)(cpY) * pitch) >> 2) + (int)cpX] = rABGR;
                    cpY++;
                    cpX += iSlope;
                }
            }
        }

        /// <summary>
        /// Adds mod once, so this is valid for v from -mod up to mod - 1; for example (-1, 5) gives
        /// 4.
        /// </summary>
        public static int wrapNegMod(int v, int mod)
        {
            if (v < 0)
                v += mod;
            return v;
        }

        /// <summary>
        /// Scanline fill that walks two edge chains down from the topmost vertex, one forward and
        /// one backward through the point list. It fills correctly only outlines with a single left
        /// and right chain from top to bottom, such as convex polygons. Each row spans the two
        /// chain edges inclusively, clipped to the canvas.
        /// </summary>
        public unsafe static void drawPolygonPrimitive(uint* iPtr, int pitch, List<double> xList, List<double> yList, uint rABGR)
        {
            int minYIdx = 0, maxYIdx = 0;
            int numPoints = yList.Count;
            for (int i = 0; i < numPoints; i++)
            {
                if (yList[i] < yList[minYIdx])
                    minYIdx = i;
                if (yList[i] > yList[maxYIdx])
                    maxYIdx = i;
            }
            int lIdx = (minYIdx + 1) % (numPoints);
            int rIdx = GUI.wrapNegMod(minYIdx - 1, numPoints);
            // Rows start at the minimum y and step by one pixel up to the maximum y.
            for (double sy = yList[minYIdx]; sy <= yList[maxYIdx]; sy++)
            {
                // Each chain advances by at most one vertex per row once the row passes that
                // vertex.
                if (sy > yList[lIdx])
                    lIdx = (lIdx + 1) % numPoints;
                if (sy > yList[rIdx])
                    rIdx = GUI.wrapNegMod(rIdx - 1, numPoints);
                if (sy < 0)
                    continue;
                if (sy >= SURFH)
                    break;
                int lLo = GUI.wrapNegMod(lIdx - 1, numPoints), rLo = (rIdx + 1) % numPoints;
                double sxL = xList[lLo], sxR = xList[rLo];
                // Interpolates x on the edge from lLo to lIdx. For the triangle (0,0), (10,10),
                // (0,10) at row 5, the left edge gives 5 and the right edge gives 0, so after the
                // swap pixels 0 to 5 are filled.
                if (yList[lIdx] != yList[lLo])
                {
                    double iSlopeL = (xList[lIdx] - xList[lLo]) / (yList[lIdx] - yList[lLo]);
                    sxL += iSlopeL * (sy - yList[lLo]);
                }
                else if (sxL > xList[lIdx]) { sxL = xList[lIdx]; }
                if (yList[rIdx] != yList[rLo])
                {
                    double iSlopeR = (xList[rIdx] - xList[rLo]) / (yList[rIdx] - yList[rLo]);
                    sxR += iSlopeR * (sy - yList[rLo]);
                }
                else if (sxR < xList[rIdx]) { sxR = xList[rIdx]; }
                if (sxL > sxR)
                {
                    double t = sxL; sxL = sxR; sxR = t;
                }
                if (sxL < 0)
                    sxL = 0;
                if (sxR >= SURFW)
                    sxR = SURFW - 1;
                while (sxL <= sxR)
                {
                    iPtr[(((int)sy * pitch) >> 2) + (int)sxL] = rABGR;
                    sxL += 1.0;
                }
            }
        }

        /// <summary>
        /// Rasterises one primitive item into pPrimitiveBuffer. The first call in a frame maps it
        /// with WriteDiscard, so earlier contents are lost and a clear item is needed for unused
        /// pixels to read as transparent.
        /// </summary>
        public unsafe static void drawPrimitive(GUIDrawListItem dli)
        {
            double x = dli.x;
            double y = dli.y;
            double sx = dli.sx;
            double sy = dli.sy;
            // pal carries the item's ARGB colour, converted here to the texture's byte order with
            // full alpha.
            uint col = ABGRFromARGB((uint)dli.pal);
            if (!primitiveMapped)
            {
                primitiveMapped = true;
                drPrimitive = pPrimitiveBuffer.Map(0, MapMode.WriteDiscard, MapFlags.None);
            }
            IntPtr dst = drPrimitive.DataPointer;
            int pitch = drPrimitive.Pitch;
            uint* iPtr = (uint*)dst.ToPointer();
            int dy, dx;
            switch (dli.t)
            {
                // Zero makes every pixel transparent black.
                case GUIDrawListItem.DrawListType.DLT_PRIMITIVE_CLEAR:
                    for (dy = 0; dy < SURFH; dy++)
                    {
                        for (dx = 0; dx < SURFW; dx++)
                        {
                            iPtr[((dy * pitch) >> 2) + dx] = 0U;
                        }
                    }
                    return;
                case GUIDrawListItem.DrawListType.DLT_FILLRECT:
                    {
                        // sx and sy become exclusive right and bottom edges before clipping; x -5
                        // with width 20 covers pixels 0 to 14.
                        sx += x;
                        sy += y;
                        if (x < 0.0)
                            x = 0.0;
                        if (y < 0.0)
                            y = 0.0;
                        if (sx > SURFW)
                            sx = SURFW;
                        if (sy > SURFH)
                            sy = SURFH;
                        for (double py = y; py < sy; py++)
                        {
                            for (double px = x; px < sx; px++)
                            {
                                iPtr[(((int)py * pitch) >> 2) + (int)px] = col;
                            }
                        }
                        return;
                    }
                case GUIDrawListItem.DrawListType.DLT_ELLIPSE:
                    {
                        double cx = x, cy = y;
                        // For each row offset py, half-width is rx * sqrt(1 - py^2 / ry^2) and the
                        // rows above and below the centre are both plotted. With rx 10, ry 10 and
                        // py 6, the half-width is 8.
                        for (double py = 0; py <= sy; py++)
                        {
                            double u = 1.0 - (py * py) / (sy * sy);
                            if (u < 0.0)
                                break;
                            double w = Math.Sqrt(u) * sx;
                            for (double px = cx - w; px <= cx + w; px++)
                            {
                                if (px < 0.0 || px >= SURFW)
                                    continue;
                                if ((cy + py) >= 0.0 && (cy + py) < SURFH)
                                    iPtr[(((int)(cy + py) * pitch) >> 2) + (int)px] = col;
                                if ((cy - py) >= 0.0 && (cy - py) < SURFH)
                                    iPtr[(((int)(cy - py) * pitch) >> 2) + (int)px] = col;
                            }
                        }
                    }
                    return;
                case GUIDrawListItem.DrawListType.DLT_LINE:
                    {
                        drawLinePrimitive((uint*)iPtr, pitch, x, y, sx, sy, col);
                        return;
                    }
                case GUIDrawListItem.DrawListType.DLT_POLYLINE:
                    {
                        // n points give n - 1 connected segments.
                        for (dx = 0; dx < (dli.xList.Count - 1); dx++)
                        {
                            drawLinePrimitive((uint*)iPtr, pitch, dli.xList[dx], dli.yList[dx], dli.xList[dx + 1], dli.yList[dx + 1], col);
                        }
                        break;
                    }
                case GUIDrawListItem.DrawListType.DLT_POLYGON:
                    {
                        drawPolygonPrimitive((uint*)iPtr, pitch, dli.xList, dli.yList, col);
                        break;
                    }
            }
        }

        /// <summary>
        /// Draws the queued sprites in one depth-sorted batch from back to front, with device state
        /// saved around it, using the sprite view and projection matrices. The rasterizer state is
        /// set again after Begin, and the queue is emptied while the views stay alive until frame
        /// cleanup.
        /// </summary>
        public static void drawBatchedSprites()
        {
            if (spriteInsts.Count > 0)
            {
                spriteInterface.Begin(SpriteFlags.SortDepthBackToFront | SpriteFlags.SaveState);
                d3dDevice.Rasterizer.State = rsRef;
                spriteInterface.ViewTransform = spViewMatrix;
                spriteInterface.ProjectionTransform = spPerspectiveMatrix;
                spriteInterface.DrawSpritesBuffered(spriteInsts.ToArray());
                spriteInterface.Flush();
                spriteInterface.End();
                spriteInsts.Clear();
            }
        }

        /// <summary>
        /// Renders the pending list once per call. When the device is missing or a resize is
        /// pending, the pending frame is discarded and the surfaces are rebuilt instead. Otherwise
        /// primitive, sprite and indexed items are processed in order, then the frame is presented
        /// and per-frame resources are freed.
        /// </summary>
        public static void processDrawing()
        {
            if (d3dDevice == null || resizeRequired)
            {
                // Buffers, views and queued items of the dropped frame are freed so they do not
                // reach the rebuilt device.
                if (drawingRequired)
                {
                    clearIndexBuffers();
                    clearVertexBuffers();
                    clearSpriteInsts();
                    activeDrawList.Clear();
                    drawingRequired = false;
                }
                resizeRequired = false;
                if (d3dDevice == null)
                {
                    regenerateResources();
                    return;
                }
                else
                    resizeResources();
                return;
            }
            if (!drawingRequired)
                return;
            totalSprites = 0;
            d3dDevice.Rasterizer.State = rsRef;
            // If the list holds no images, the primitive layer lands one step below the current
            // depth2DZ.
            lastDepth2DZ = depth2DZ;
            for (int dlI = 0; dlI < activeDrawList.Count; dlI++)
            {
                GUIDrawListItem dli = activeDrawList[dlI];
                // The primitive types are the range DLT_PRIMITIVE_CLEAR to DLT_POLYGON, and
                // DLT_LINE and DLT_POLYLINE.
                if ((dli.t >= GUIDrawListItem.DrawListType.DLT_PRIMITIVE_CLEAR && dli.t <= GUIDrawListItem.DrawListType.DLT_POLYGON) || dli.t == GUIDrawListItem.DrawListType.DLT_LINE || dli.t == GUIDrawListItem.DrawListType.DLT_POLYLINE)
                {
                    drawPrimitive(dli);
                    continue;
                }
                switch (dli.t)
                {
                    case GUIDrawListItem.DrawListType.DLT_IMAGE:
                    case GUIDrawListItem.DrawListType.DLT_SPRITE3D:
                        {
                            SpriteInstance spInst = new SpriteInstance();

                            // Palette 0 leaves the sprite untinted; any other value tints with its
                            // alpha included, so 0x00FF0000 gives a fully transparent red.
                            spInst.Color = (dli.pal == 0) ? rc1 : floatColorFromARGBWithAlpha(dli.pal);
                            // One view per sprite, kept in srvInsts and disposed after present.
                            ShaderResourceView srv = new ShaderResourceView(d3dDevice, dli.tex2D);
                            spInst.Texture = srv;

                            spInst.TextureIndex = 0;   // can we assume that [0] is a spritesheet and do not have to check everywhere? MUST for this scheme, so YES

                            spInst.TextureCoordinates = new Vector2(0.0f, 0.0f);
                            spInst.TextureDimensions = new Vector2(1.0f, 1.0f);

                            Matrix basic = Matrix.Identity;
                            double x = (double)dli.x, y = (double)dli.y, sx = (double)dli.sx, sy = (double)dli.sy;

                            basic.M41 = (float)(x * offsetShrinkFactor);
                            basic.M42 = (float)(y * offsetShrinkFactor);
                            basic.M43 = (float)dli.z;
                            lastDepth2DZ = dli.z;

                            double osx = sx * spriteShrinkFactor;
                            double osy = sy * spriteShrinkFactor;
                            // With rotation, the sizes are turned into pixels, rotated, and
                            // divided back per axis so the rotation is not skewed by the canvas
                            // aspect. For example, 80 pixels at PI/2 on an 800 by 600 canvas gives
                            // M11 0 and M12 80/600.
                            if (dli.rot != 0.0)
                            {
                                osx *= SURFW;
                                osy *= SURFH;
                                basic.M11 = (float)Math.Cos(dli.rot) * (float)osx / SURFW;
                                basic.M21 = (float)Math.Sin(-dli.rot) * (float)osy / SURFW;
                                basic.M12 = (float)Math.Sin(dli.rot) * (float)osx / SURFH;
                                basic.M22 = (float)Math.Cos(dli.rot) * (float)osy / SURFH;
                            }
                            else
                            {
                                basic.M11 = (float)osx;
                                basic.M22 = (float)osy;
                            }
                            spInst.Transform = basic;
                            srvInsts.Add(srv);
                            spriteInsts.Add(spInst);
                            totalSprites++;
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_TEXT:
                        {
                            double bx = (double)dli.x, by = (double)dli.y, bsx = (double)dli.sx, bsy = (double)dli.sy;
                            string str = dli.misc as string;
                            for (int strI = 0; strI < str.Length; strI++)
                            {
                                int charA = str[strI] - activeFont.charStart;
                                if (charA >= 0 && charA < activeFont.charLen)
                                {
                                    double x = bx, y = by, sx = bsx, sy = bsy;
                                    int w = activeFont.colWidths[charA];
                                    int h = activeFont.maxHeight;
                                    SpriteInstance spInst = new SpriteInstance();

                                    // Text tint ignores the palette's alpha byte, unlike images.
                                    spInst.Color = (dli.pal == 0) ? rc1 : floatColorFromARGB(dli.pal);
                                    Texture2D _texture = activeFont.charBMs[charA];
                                    ShaderResourceView srv = new ShaderResourceView(d3dDevice, _texture);
                                    spInst.Texture = srv;
                                    spInst.TextureIndex = 0;

                                    spInst.TextureCoordinates = new Vector2(0.0f, 0.0f);
                                    spInst.TextureDimensions = new Vector2(1.0f, 1.0f);

                                    Matrix basic = Matrix.Identity;
                                    // no way for scaled fonts, unless we track individual surface width offsets from the actual texture data
                                    basic.M41 = (float)((x / SURFW) - 0.5 + (sx * w / SURFW) / 2.0) * (float)offsetShrinkFactor;
                                    basic.M42 = (float)(-((y / SURFH) - 0.5 + (sy * h / SURFH) / 2.0)) * (float)offsetShrinkFactor;
                                    basic.M43 = (float)dli.z;
                                    lastDepth2DZ = dli.z;
                                    basic.M11 = (float)((double)(sx * w / SURFW)) * (float)spriteShrinkFactor;
                                    basic.M22 = (float)((double)(sy * h / SURFH)) * (float)spriteShrinkFactor;

                                    spInst.Transform = basic;
                                    srvInsts.Add(srv);
                                    spriteInsts.Add(spInst);
                                    // The pen moves right by the scaled glyph width, so glyphs sit
                                    // edge to edge.
                                    bx += sx * w;

                                    totalSprites++;
                                }
                            }
                            break;
                        }
                    case GUIDrawListItem.DrawListType.DLT_PRIMITIVE_Z:
                        {
                            // The layer must be unmapped before a view of it can be drawn.
                            if (primitiveMapped)
                            {
                                primitiveMapped = false;
                                pPrimitiveBuffer.Unmap(0);
                            }
                            SpriteInstance spInst = new SpriteInstance();

                            spInst.Color = rc1;
                            ShaderResourceView srv = new ShaderResourceView(d3dDevice, pPrimitiveBuffer);
                            spInst.Texture = srv;

                            spInst.TextureIndex = 0;   // can we assume that [0] is a spritesheet and do not have to check everywhere? MUST for this scheme, so YES

                            spInst.TextureCoordinates = new Vector2(0.0f, 0.0f);
                            spInst.TextureDimensions = new Vector2(1.0f, 1.0f);

                            // Unit scale with zero offset covers the whole canvas in sprite space.
                            Matrix basic = Matrix.Identity;

                            basic.M41 = 0.0f;
                            basic.M42 = 0.0f;
                            basic.M43 = (float)(lastDepth2DZ-0.125);
                            basic.M11 = (float)spriteShrinkFactor;
                            basic.M22 = (float)spriteShrinkFactor;
                            spInst.Transform = basic;
                            srvInsts.Add(srv);
                            spriteInsts.Add(spInst);
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_SEPARATOR:
                        {
                            drawBatchedSprites();
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_CLEAR:
                        {
                            RawColor4 dClear = floatColorFromARGB(dli.pal);
                            // The back buffer is cleared with alpha 0 and depth is reset to 1.0.
                            dClear.A = 0.0f;
                            d3dDevice.ClearDepthStencilView(dsv, DepthStencilClearFlags.Depth, 1.0f, 0);
                            d3dDevice.ClearRenderTargetView(rtvSeq[0], dClear);
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_SAMPLER:
                        {
                            if (dli.pal == 0)
                            {
                                d3dDevice.PixelShader.SetSampler(0, ssNorm);
                            }
                            else if (dli.pal == 1)
                            {
                                d3dDevice.PixelShader.SetSampler(0, ssLinear);
                            }
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_SPRITEFACTORS:
                        {
                            // Static, so the factors stay in force for later frames until changed.
                            spriteShrinkFactor = dli.x;
                            offsetShrinkFactor = dli.y;
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_CAMERA:
                        {
                            // View = translate by minus the position, then rotate by the three
                            // angles. The angle in rot passes PI/2 minus rot into the matrix, so
                            // rot PI/2 with both other angles 0 gives the identity rotation.
                            eye.X = (float)dli.x;
                            eye.Y = (float)dli.y;
                            eye.Z = (float)dli.z;
                            translateMatrix = Matrix.Identity;
                            translateMatrix.M41=(float)(-dli.x);
                            translateMatrix.M42 = (float)(-dli.y);
                            translateMatrix.M43 = (float)(-dli.z);
                            // The rotation is turned into a bearing from +PI/2.
                            float rot = (float)((Math.PI / 2.0) - dli.rot);
                            rotationMatrix = Matrix.Identity;
                            rotationMatrix.M11 = (float)(Math.Cos(dli.sy) * Math.Cos(rot) + Math.Sin(dli.sy) * Math.Sin(rot) * Math.Sin(dli.sx));
                            rotationMatrix.M12 = (float)(Math.Sin(dli.sy) * Math.Cos(rot) - Math.Cos(dli.sy) * Math.Sin(rot) * Math.Sin(dli.sx));
                            rotationMatrix.M13 = (float)(Math.Sin(rot) * Math.Cos(dli.sx));
                            rotationMatrix.M21 = (float)(-Math.Sin(dli.sy) * Math.Cos(dli.sx));
                            rotationMatrix.M22 = (float)(Math.Cos(dli.sy) * Math.Cos(dli.sx));
                            rotationMatrix.M23 = (float)(Math.Sin(dli.sx));
                            rotationMatrix.M31 = (float)(-Math.Cos(dli.sy) * Math.Sin(rot) + Math.Sin(dli.sy) * Math.Cos(rot) * Math.Sin(dli.sx));
                            rotationMatrix.M32 = (float)(-Math.Sin(dli.sy) * Math.Sin(rot) - Math.Cos(dli.sy) * Math.Cos(rot) * Math.Sin(dli.sx));
                            rotationMatrix.M33 = (float)(Math.Cos(rot) * Math.Cos(dli.sx));

                            viewMatrix = Matrix.Multiply(translateMatrix, rotationMatrix);
                            worldProj = Matrix.Multiply(viewMatrix, perspectiveMatrix);
                            // Transposed for upload; SharpDX matrices are row-major while HLSL
                            // reads constant matrices column-major by default.
                            worldProj.Transpose();
                            d3dDevice.UpdateSubresource(ref worldProj, cBufferView, 0, 0, 0); //-- initial buffer setup 
                        }
                        break;
                    // Sprites queued so far are drawn with the view they were queued under.
                    case GUIDrawListItem.DrawListType.DLT_SPRITE_TRANSFORM:
                        {
                            drawBatchedSprites();
                            spViewMatrix = (Matrix)dli.misc;
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_PERSPECTIVE:
                        {
                            // The aspect ratio follows the current surface, and the product with
                            // the latest view matrix is uploaded again.
                            perspectiveMatrix = Matrix.PerspectiveFovLH((float)dli.rot, (float)SURFW / (float)SURFH, (float)dli.x, (float)dli.y);
                            worldProj = Matrix.Multiply(viewMatrix, perspectiveMatrix);
                            worldProj.Transpose();
                            d3dDevice.UpdateSubresource(ref worldProj, cBufferView, 0, 0, 0); //-- initial buffer setup 
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_VERTICES:
                        {
                            // Binds the vertex buffer for the following indexed draws; the
                            // topology is the triangle list set in bindStages.
                            d3dDevice.InputAssembler.SetVertexBuffers(0, (VertexBufferBinding)dli.misc);
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_TRIANGLES:
                        {
                            // Only the first texture is bound, the tint goes to cBufferPal, and
                            // the index count comes from the boxed int in misc.
                            d3dDevice.InputAssembler.SetIndexBuffer(dli.indexList, SharpDX.DXGI.Format.R32_UInt, 0);
                            ShaderResourceView srv = new ShaderResourceView(d3dDevice, dli.texList[0]);
                            d3dDevice.PixelShader.SetShaderResource(0, srv);
                            srvInsts.Add(srv);

                            if (dli.pal == 0)
                                palRegister = palDefRegister;
	                        else palRegister = vector4ColorFromARGB(dli.pal);

                            d3dDevice.UpdateSubresource(ref palRegister, cBufferPal, 0, 0, 0); //-- initial buffer setup 

                            d3dDevice.DrawIndexed((int)dli.misc, 0, 0);
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_QUADS:
                        {
                            d3dDevice.InputAssembler.SetIndexBuffer(dli.indexList, SharpDX.DXGI.Format.R32_UInt, 0);
                            ShaderResourceView srv = new ShaderResourceView(d3dDevice, dli.texList[0]);
                            d3dDevice.PixelShader.SetShaderResource(0, srv);
                            srvInsts.Add(srv);

                            if (dli.pal == 0)
                                palRegister = palDefRegister;
                            else palRegister = vector4ColorFromARGB(dli.pal);

                            d3dDevice.UpdateSubresource(ref palRegister, cBufferPal, 0, 0, 0); //-- initial buffer setup 

                            d3dDevice.DrawIndexed((int)dli.misc, 0, 0);
                        }
                        break;
                    case GUIDrawListItem.DrawListType.DLT_FONT:
                        {
                            activeFont = dli.misc as GUIFont;
                        }
                        break;
                }
            }
            // A layer mapped with no DLT_PRIMITIVE_Z afterwards is unmapped here but not drawn
            // this frame.
            if (primitiveMapped)
            {
                primitiveMapped = false;
                pPrimitiveBuffer.Unmap(0);
            }
            // Sprites queued after the last flush are drawn before the present.
            drawBatchedSprites();

            // Sync interval 0 presents without waiting for vertical blank.
            d3dSC.Present(0, PresentFlags.None);
            // With saveBuffers set, buffers queued by replayed lists stay valid for later frames.
            if (!saveBuffers)
            {
                clearIndexBuffers();
                clearVertexBuffers();
            }
            // Views are released only after present, once the GPU no longer needs them for this
            // frame.
            clearSpriteInsts();
            activeDrawList.Clear();
            drawingRequired = false;
        }
    }
}
