using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using SelteTec;

namespace LanreLio {

    /// <summary>
    /// Holds only static members, so the form list, callback registrations, current directory and
    /// resource dictionary are shared by every script call.
    /// </summary>
    public class DOMRes {

        

        /// <summary>
        /// Slot numbers in a Sprite instance's vArr, in the order loadSpriteSheetFromStream fills
        /// them: slot 0 takes the texture list (written through SPRITE, which is also 0), WIDTH and
        /// HEIGHT take the clip size, and the rest take the values parsed from the CX, CY, HX, HY,
        /// HW, HH, UX, UY, UW and UH options of a sprite line.
        /// </summary>
        public const int BM = 0;
        public const int WIDTH = 1;
        public const int HEIGHT = 2;
        public const int CX = 3;
        public const int CY = 4;
        public const int HX = 5;
        public const int HY = 6;
        public const int HW = 7;
        public const int HH = 8;
        public const int UX = 9;
        public const int UY = 10;
        public const int UW = 11;
        public const int UH = 12;

        /// <summary>
        /// Positions inside one fragment of an AFrame's definition list, as built by sprite sheet
        /// AFrame lines: the Sprite instance, integer offsets, float scales, the flip bits (bit 1
        /// mirrors across the sprite's width and bit 2 across its height in
        /// internalCalcCrudeHitBox), the rotation angle, the colour value and the sprite key used
        /// as the fragment's name.
        /// </summary>
        public const int SPRITE = 0;
        public const int X = 1;
        public const int Y = 2;
        public const int XSCALE = 3;
        public const int YSCALE = 4;
        public const int FLIPS = 5;
        public const int ROTANGLE = 6;
        public const int PALINDEX = 7;
        public const int NAME = 8;

        /// <summary>
        /// Slots of an AFrame instance's vArr: the fragment list, its name, and a bounding box that
        /// internalCalcCrudeHitBox writes and the other builders set to zeros.
        /// </summary>
        public const int AF_DEFS = 0;
        public const int AF_NAME = 1;
        public const int AF_HX = 2;
        public const int AF_HY = 3;
        public const int AF_HW = 4;
        public const int AF_HH = 5;

        /// <summary>
        /// Slots of a TimeLine instance's vArr; every creation here sets the time to 0.0 and the
        /// rate to 1.0 and puts the entry list in TL_FRAMES.
        /// </summary>
        public const int TL_T = 0;
        public const int TL_TRATE = 1;
        public const int TL_FRAMES = 2;

        /// <summary>
        /// Positions inside one timeline entry: slot 0 holds an AFrame or a marker string, slot 1 a
        /// label and slot 2 a jump, which internalConsolidate turns from a string into an integer.
        /// </summary>
        private const int AFRAME = 0;
        private const int LABEL = 1;
        private const int JUMP = 2;

        /// <summary>
        /// Integer jump values written by internalConsolidate: STOP for the last entry, a "!" entry
        /// or a label that matches nothing, COMMON for an entry with no jump that is not the last;
        /// any value of zero or more is the index of the target entry.
        /// </summary>
        private const int STOP = -2;
        private const int COMMON = -1;

        private const int LABEL_START = 0;

        /// <summary>
        /// Class indices looked up at the start of every sprite sheet load; the builders create
        /// instances from ClassDef.classDefs at these indices, and Res_getAFrame and
        /// Res_getTimeLine compare classID against them to tell resources apart.
        /// </summary>
        public static int spIndex = 0;
        public static int afIndex = 0;
        public static int tlIndex = 0;

        /// <summary>
        /// Searched in order by the DOM lookups whenever the call does not pass a Form; only
        /// addFormRef adds to it.
        /// </summary>
        public static List<Form> forms = new List<Form>();

        /// <summary>
        /// Hand-off fields for helpers that take no parameters: GET_INST1 and SET_INST1 work on
        /// tInst1, and the GET_INST2 readers work on tInst2, which internalCalcCrudeHitBox and
        /// internalConsolidate point at the instance they are reading.
        /// </summary>
        public static PDInst tInst1 = null;
        public static PDInst tInst2 = null;
        public static PDList tList = null;

        /// <summary>
        /// Argument N of the current call sits at Statement.stack[sp + N]; these return that
        /// register itself.
        /// </summary>
        public static Register GET_R1() { return Statement.stack[Statement.sp + 1]; }
        public static Register GET_R2() { return Statement.stack[Statement.sp + 2]; }
        public static Register GET_R3() { return Statement.stack[Statement.sp + 3]; }
        public static Register GET_R4() { return Statement.stack[Statement.sp + 4]; }

        /// <summary>
        /// Read the register's i field without checking its typeID, so the caller must know that
        /// the argument holds an int.
        /// </summary>
        public static int GET_I1() { return Statement.stack[Statement.sp + 1].i; }
        public static int GET_I2() { return Statement.stack[Statement.sp + 2].i; }
        public static int GET_I3() { return Statement.stack[Statement.sp + 3].i; }
        public static int GET_I4() { return Statement.stack[Statement.sp + 4].i; }
        public static int GET_I5() { return Statement.stack[Statement.sp + 5].i; }
        public static int GET_I6() { return Statement.stack[Statement.sp + 6].i; }
        public static int GET_I7() { return Statement.stack[Statement.sp + 7].i; }

        /// <summary>
        /// Read the register's s field without checking its typeID.
        /// </summary>
        public static string GET_S1() { return Statement.stack[Statement.sp + 1].s; }
        public static string GET_S2() { return Statement.stack[Statement.sp + 2].s; }
        public static string GET_S3() { return Statement.stack[Statement.sp + 3].s; }
        public static string GET_S6() { return Statement.stack[Statement.sp + 6].s; }
        public static string GET_S8() { return Statement.stack[Statement.sp + 8].s; }

        public static PDList GET_L4() { return Statement.stack[Statement.sp + 4].asList(); }

        /// <summary>
        /// The as cast yields null when the register's object is not a Control, and the DOM
        /// handlers then fail on their first member access.
        /// </summary>
        public static Control GET_CTRL1() { return Statement.stack[Statement.sp + 1].o as Control; }
        public static Control GET_CTRL2() { return Statement.stack[Statement.sp + 2].o as Control; }

        /// <summary>
        /// The int reader unboxes with a cast, so the slot must hold a boxed int; a boxed double
        /// there throws InvalidCastException.
        /// </summary>
        public static object GET_INST1(int n) { return tInst1.vArr[n]; }
        public static int GET_INST2_I(int n) { return (int)tInst2.vArr[n]; }
        public static string GET_INST2_S(int n) { return tInst2.vArr[n] as string; }
        public static void SET_INST1(int n, object v) { tInst1.vArr[n] = v; }

        /// <summary>
        /// Each overload stores the result in Statement.rValue; the Control overload tags the value
        /// as an intrinsic object with extra1 0, the same tagging Res_get uses for other stored
        /// objects, and a null control comes back as an intrinsic holding null.
        /// </summary>
        public static void RETURN_NULL() { Statement.rValue.setNull(); }
        public static void RETURN(int i) { Statement.rValue.setInt(i); }
        public static void RETURN(double f) { Statement.rValue.setFloat(f); }
        public static void RETURN(string s) { Statement.rValue.setString(s); }
        public static void RETURN(PDList l) { Statement.rValue.setList(l); }
        public static void RETURN(PDDict d) { Statement.rValue.setDict(d); }
        public static void RETURN(PDInst inst) { Statement.rValue.setInst(inst); }
        public static void RETURN(Control c) { Statement.rValue.typeID = KW.tIntrinsic; Statement.rValue.extra1 = 0; Statement.rValue.o = c; }

        public static void addFormRef(Form f) { forms.Add(f); }

        /// <summary>
        /// Parallel lists: entry i pairs the callable id regCallables[i] with the control
        /// regCallCtrls[i]; DOM_setChangeCallback adds and removes both together so the indices
        /// stay aligned, and one control may appear in several entries.
        /// </summary>
        public static List<int> regCallables = new List<int>();
        public static List<Control> regCallCtrls = new List<Control>();

        /// <summary>
        /// Each bulk handler scans for the sender and, on a match, appends to Statement's three
        /// pending lists in step: the callable id, the control and a value; an event from a control
        /// with no entry queues nothing. A button click always queues the value 0.
        /// </summary>
        public static void bulkButtonHandler(object sender, EventArgs e) {
            Button c = sender as Button;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(0);
                    break;
                }
            }
        }

        /// <summary>
        /// Queues the combo box's SelectedIndex, which is -1 when the selection has been cleared.
        /// </summary>
        public static void bulkComboHandler(object sender, EventArgs e) {
            ComboBox c = sender as ComboBox;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(c.SelectedIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Queues the list box's SelectedIndex, -1 when nothing is selected.
        /// </summary>
        public static void bulkListHandler(object sender, EventArgs e) {
            ListBox c = sender as ListBox;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(c.SelectedIndex);
                    break;
                }
            }
        }

        /// <summary>
        /// Queues 1 for checked and 0 for unchecked; CheckedChanged fires on both transitions.
        /// </summary>
        public static void bulkCheckHandler(object sender, EventArgs e) {
            CheckBox c = sender as CheckBox;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(c.Checked ? 1 : 0);
                    break;
                }
            }
        }

        /// <summary>
        /// A radio button that gets unchecked because another in its group was chosen also raises
        /// CheckedChanged, so it queues a 0 entry of its own.
        /// </summary>
        public static void bulkRadioHandler(object sender, EventArgs e) {
            RadioButton c = sender as RadioButton;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(c.Checked ? 1 : 0);
                    break;
                }
            }
        }

        /// <summary>
        /// Queues the track bar's current Value after the change.
        /// </summary>
        public static void bulkTrackBarHandler(object sender, EventArgs e) {
            TrackBar c = sender as TrackBar;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(c.Value);
                    break;
                }
            }
        }

        /// <summary>
        /// Queues the scroll bar's current Value after the change.
        /// </summary>
        public static void bulkScrollBarHandler(object sender, EventArgs e) {
            ScrollBar c = sender as ScrollBar;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(c.Value);
                    break;
                }
            }
        }

        /// <summary>
        /// Queues the box's Text string instead of an int, so cValuePending holds both ints and
        /// strings and its readers must check the type; every edit raises TextChanged and queues
        /// one entry.
        /// </summary>
        public static void bulkTextBoxHandler(object sender, EventArgs e) {
            TextBox c = sender as TextBox;
            for (int i = 0; i < regCallCtrls.Count; i++) {
                if (regCallCtrls[i] == c) {
                    Statement.callbackPending.Add(regCallables[i]);
                    Statement.ctrlPending.Add(c);
                    Statement.cValuePending.Add(c.Text);
                    break;
                }
            }
        }

        /// <summary>
        /// Looks only at direct children of c, by control Name; deeper controls are not found.
        /// </summary>
        public static Control getByName(Control c, string nm) {
            if (c.Controls.ContainsKey(nm)) return c.Controls[nm];
            return null;
        }

        /// <summary>
        /// Depth first: the direct children of a level are checked by name before any of them is
        /// searched, and the first match found is returned, or null when none exists below c.
        /// </summary>
        public static Control getByNameRecursive(Control c, string nm) {
            if (c.Controls.ContainsKey(nm)) return c.Controls[nm];
            foreach (Control c2 in c.Controls) {
                Control c3 = getByNameRecursive(c2, nm);
                if (c3 != null) return c3;
            }
            return null;
        }

        /// <summary>
        /// Matches by prefix, so nm "btn" collects "btnOk" and "btn2". A matching control is added
        /// and its own children are not searched; a control that does not match is searched
        /// recursively. Results are appended to storage as intrinsic objects in tree order.
        /// </summary>
        public static void getAllByNameRecursive(PDList storage, Control c, string nm) {
            foreach (Control c3 in c.Controls) {
                if (c3.Name.StartsWith(nm)) {
                    storage.append(c3, KW.tIntrinsic);
                } else {
                    getAllByNameRecursive(storage, c3, nm);
                }
            }
        }

        /// <summary>
        /// Argument 2 narrows the search only when it is an intrinsic holding a Form; any other
        /// value searches each registered form in order and stops at the first form that has a
        /// match. A miss returns an intrinsic holding null rather than a script null.
        /// </summary>
        public static void DOM_getSubElementByName() {
            string nm = GET_S1();
            Control c = null;
            if (Statement.stack[Statement.sp + 2].typeID == KW.tIntrinsic && Statement.stack[Statement.sp + 2].o is Form) {
                c = getByNameRecursive(GET_CTRL2(), nm);
            } else {
                foreach (Form f in forms) {
                    c = getByNameRecursive(f, nm);
                    if (c != null) break;
                }
            }
            RETURN(c);
        }

        /// <summary>
        /// Same lookup as by name: controls are matched on their Name.
        /// </summary>
        public static void DOM_getSubElementByID() {
            DOM_getSubElementByName();
        }

        /// <summary>
        /// Without a Form argument, results from all registered forms are collected into one list
        /// in form order; a miss yields an empty list.
        /// </summary>
        public static void DOM_getSubElementsByName() {
            string nm = GET_S1();
            PDList pdl = new PDList();
            if (Statement.stack[Statement.sp + 2].typeID == KW.tIntrinsic && Statement.stack[Statement.sp + 2].o is Form) {
                Control c = GET_CTRL2();
                getAllByNameRecursive(pdl, c, nm);
            } else {
                foreach (Form f in forms) {
                    getAllByNameRecursive(pdl, f, nm);
                }
            }
            RETURN(pdl);
        }

        public static void DOM_getSubElementsByID() {
            DOM_getSubElementsByName();
        }

        /// <summary>
        /// Combo boxes and list boxes report the selected item's text, with "" when nothing is
        /// selected; items that are not strings come back as null through the as cast. Every other
        /// control returns its Text.
        /// </summary>
        public static void DOM_getText() {
            Control c = GET_CTRL1();
            if (c is ComboBox) {
                ComboBox cb = c as ComboBox;
                if (cb.DropDownStyle == ComboBoxStyle.DropDownList) {
                    if (cb.SelectedIndex <= -1) { RETURN(""); } else { RETURN(cb.Items[cb.SelectedIndex] as string); }
                }
                RETURN(cb.Text);
            } else if (c is ListBox) {
                ListBox lb = c as ListBox;
                if (lb.SelectedIndex <= -1) { RETURN(""); return; }
                RETURN(lb.Items[lb.SelectedIndex] as string);
            } else {
                RETURN(c.Text);
            }
        }

        /// <summary>
        /// A combo box first looks for an item with exactly this text and selects it. With no
        /// match, an editable combo box takes the text as typed and a drop-down-list style is left
        /// unchanged. A list box selects the exact match, and a miss gives index -1, which clears
        /// its selection. Other controls just get their Text set.
        /// </summary>
        public static void DOM_setText() {
            Control c = GET_CTRL1();
            string t = GET_S2();
            if (c is ComboBox) {
                ComboBox cb = c as ComboBox;
                int i;
                i = cb.FindStringExact(t);
                if (i != -1) { cb.SelectedIndex = i; return; }
                if (cb.DropDownStyle != ComboBoxStyle.DropDownList) { cb.Text = t; }
            } else if (c is ListBox) {
                ListBox lb = c as ListBox;
                int i = lb.FindStringExact(t);
                lb.SelectedIndex = i;
            } else {
                c.Text = t;
            }
        }

        /// <summary>
        /// List-type controls return their selected index, check and radio boxes 1 or 0, and bars
        /// their Value; any other control returns its Text string, so the result type depends on
        /// the control.
        /// </summary>
        public static void DOM_getVal() {
            Control c = GET_CTRL1();
            if (c is ComboBox) {
                RETURN((c as ComboBox).SelectedIndex);
            } else if (c is ListBox) {
                RETURN((c as ListBox).SelectedIndex);
            } else if (c is CheckBox) {
                RETURN((c as CheckBox).Checked ? 1 : 0);
            } else if (c is RadioButton) {
                RETURN((c as RadioButton).Checked ? 1 : 0);
            } else if (c is ProgressBar) {
                RETURN((c as ProgressBar).Value);
            } else if (c is TrackBar) {
                RETURN((c as TrackBar).Value);
            } else if (c is ScrollBar) {
                RETURN((c as ScrollBar).Value);
            } else {
                RETURN(c.Text);
            }
        }

        /// <summary>
        /// A float argument is converted to int in place first, so each GET_I2 below reads the
        /// whole-number value. Values go straight into the control's property, so their valid range
        /// is the control's own, and controls of other types are left untouched.
        /// </summary>
        public static void DOM_setVal() {
            Control c = GET_CTRL1();
            Register r = GET_R2();
            if (r.typeID == KW.tFloat) { r.float2Int(); }
            if (c is ComboBox) {
                ComboBox cb = c as ComboBox;
                int val = GET_I2();
                cb.SelectedIndex = val;
            } else if (c is ListBox) {
                ListBox lb = c as ListBox;
                int val = GET_I2();
                lb.SelectedIndex = val;
            } else if (c is CheckBox) {
                CheckBox cb = c as CheckBox;
                int val = GET_I2();
                cb.Checked = val != 0;
            } else if (c is RadioButton) {
                RadioButton rb = c as RadioButton;
                int val = GET_I2();
                rb.Checked = val != 0;
            } else if (c is ProgressBar) {
                ProgressBar pb = c as ProgressBar;
                int val = GET_I2();
                pb.Value = val;
            } else if (c is TrackBar) {
                TrackBar tb = c as TrackBar;
                int val = GET_I2();
                tb.Value = val;
            } else if (c is ScrollBar) {
                ScrollBar sb = c as ScrollBar;
                int val = GET_I2();
                sb.Value = val;
            }
        }

        /// <summary>
        /// A callable id of 0 unregisters: every entry for the control is removed, and i is stepped
        /// back after each RemoveAt so the entry that slides into slot i is checked too. The event
        /// handler stays attached but then finds no entry and queues nothing. A nonzero id adds a
        /// new entry for supported control types; other types are ignored.
        /// </summary>
        public static void DOM_setChangeCallback() {
            Control c = GET_CTRL1();
            int cb = GET_I2();
            if (cb == 0) {
                for (int i = 0; i < regCallables.Count; i++) {
                    if (regCallCtrls[i] == c) {
                        regCallables.RemoveAt(i);
                        regCallCtrls.RemoveAt(i);
                        i--;
                    }
                }
            } else {
                if (c is ComboBox) {
                    ComboBox cb2 = c as ComboBox;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    // The handler is detached first, so that it stays attached once however often
                    // the control is registered; it queues the control's first entry.
                    cb2.SelectedIndexChanged -= bulkComboHandler;
                    cb2.SelectedIndexChanged += bulkComboHandler;
                } else if (c is ListBox) {
                    ListBox lb = c as ListBox;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    lb.SelectedIndexChanged -= bulkListHandler;
                    lb.SelectedIndexChanged += bulkListHandler;
                } else if (c is CheckBox) {
                    CheckBox cb2 = c as CheckBox;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    cb2.CheckedChanged -= bulkCheckHandler;
                    cb2.CheckedChanged += bulkCheckHandler;
                } else if (c is RadioButton) {
                    RadioButton rb = c as RadioButton;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    rb.CheckedChanged -= bulkRadioHandler;
                    rb.CheckedChanged += bulkRadioHandler;
                } else if (c is TrackBar) {
                    TrackBar tb = c as TrackBar;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    tb.ValueChanged -= bulkTrackBarHandler;
                    tb.ValueChanged += bulkTrackBarHandler;
                } else if (c is ScrollBar) {
                    ScrollBar sb = c as ScrollBar;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    sb.ValueChanged -= bulkScrollBarHandler;
                    sb.ValueChanged += bulkScrollBarHandler;
                } else if (c is TextBox) {
                    TextBox tb = c as TextBox;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    tb.TextChanged -= bulkTextBoxHandler;
                    tb.TextChanged += bulkTextBoxHandler;
                } else if (c is Button) {
                    Button b = c as Button;
                    regCallables.Add(cb);
                    regCallCtrls.Add(c);
                    b.Click -= bulkButtonHandler;
                    b.Click += bulkButtonHandler;
                }
            }
        }

        /// <summary>
        /// resCurDir is prepended to every file path the loaders open. resources is the single
        /// store all Res functions read and write; storing under an existing key replaces the old
        /// value.
        /// </summary>
        public static string resCurDir = "";
        public static Dictionary<string, Object> resources = new Dictionary<string, object>();

        /// <summary>
        /// Every ".." sequence is removed, then a non-empty directory gets a trailing backslash
        /// unless it already ends in a slash or backslash, so the loaders can join it by plain
        /// concatenation: "data" becomes "data\", while "" stays empty and paths are used as given.
        /// </summary>
        public static void Res_setCurDir() {
            resCurDir = GET_S1();
            resCurDir = resCurDir.Replace("..", "");
            if (resCurDir != "" && !resCurDir.EndsWith("/") && !resCurDir.EndsWith("\\")) {
                resCurDir = resCurDir + "\\";
            }
        }

        public static void Res_getCurDir() {
            RETURN(resCurDir);
        }

        /// <summary>
        /// Chooses the loader by the upper-cased extension of the resource name, so ".Png" and
        /// ".PNG" are treated alike; names with any other extension are skipped without an error.
        /// For a sprite sheet, resPrefix serves as both the key prefix and the image prefix, so the
        /// sheet finds images stored by the same load under prefix plus entry name.
        /// </summary>
        public static void loadResource(string rName, string resPrefix, Stream st, int stLen) {
            string n = rName.ToUpper();
            if (n.EndsWith(".PNG") || n.EndsWith(".JPG") || n.EndsWith(".JPEG") || n.EndsWith(".GIF") || n.EndsWith(".BMP")) {
                loadImageFromStream(rName, st);
            } else if (n.EndsWith(".WAV") || n.EndsWith(".MP3") || n.EndsWith(".OGG") || n.EndsWith(".WMA") || n.EndsWith(".MID") || n.EndsWith(".MIDI") || n.EndsWith(".MOD")) {
                loadAudioFromStream(rName, st, stLen);
            } else if (n.EndsWith(".JSON")) {
                loadJSONFromStream(rName, st, stLen);
            } else if (n.EndsWith(".INI")) {
                loadINIFromStream(rName, st, stLen);
            } else if (n.EndsWith(".RTF")) {
                loadRichTextFromStream(rName, st, stLen);
            } else if (n.EndsWith(".TXT")) {
                loadTextFromStream(rName, st, stLen);
            } else if (n.EndsWith(".SPS")) {
                loadSpriteSheetFromStream(st, stLen, resPrefix, resPrefix);
            }
        }

        /// <summary>
        /// Resource keys are resPrefix plus the entry's file name, without any folder part, so
        /// entries with the same name in different folders overwrite each other. Any exception
        /// stops the load and sets the error, but resources stored before the failure stay in the
        /// dictionary.
        /// </summary>
        public static void Res_loadFromZip() {
            string path = resCurDir + GET_S1();
            string resPrefix = GET_S2();
            ZipArchive ziparch = null;

            try {
                ziparch = ZipFile.Open(path, ZipArchiveMode.Read);
                for (int i = 0; i < ziparch.Entries.Count; ++i) {
                    string rName = ziparch.Entries[i].Name;
                    if (!rName.ToUpper().EndsWith(".SPS")) {
                        Stream st = ziparch.Entries[i].Open();
                        loadResource(resPrefix + rName, resPrefix, st, (int)ziparch.Entries[i].Length);
                        st.Close();
                    }
                }

                // Do Sprite Sheets last, since they depend on images
                for (int i = 0; i < ziparch.Entries.Count; ++i) {
                    string rName = ziparch.Entries[i].Name;
                    if (rName.ToUpper().EndsWith(".SPS")) {
                        Stream st = ziparch.Entries[i].Open();
                        loadResource(resPrefix + rName, resPrefix, st, (int)ziparch.Entries[i].Length);
                        st.Close();
                    }
                }
            } catch {
                Statement.hasError = 295;
            } finally {
                if (ziparch != null) ziparch.Dispose();
            }
        }

        /// <summary>
        /// With an empty key, the path as given, without resCurDir, becomes the key. A file that is
        /// not a bitmap image is stored as null through the as cast; a load failure stores nothing.
        /// </summary>
        public static void Res_loadImage() {
            string path = GET_S1();
            string key = GET_S2();
            if (key == "") key = path;
            try {
                Bitmap imgFrame = Image.FromFile(resCurDir + path) as Bitmap;
                resources[key] = imgFrame;
            } catch {
                Statement.hasError = 300;
            }
        }

        public static void loadImageFromStream(string rName, Stream st) {
            // Image.FromStream keeps reading from the stream, and the caller closes st right after
            // this call, so the bitmap gets a copy of its own.
            MemoryStream ms = new MemoryStream();
            st.CopyTo(ms);
            Bitmap imgFrame = Image.FromStream(ms) as Bitmap;
            resources[rName] = imgFrame;
        }

        /// <summary>
        /// The file path, not the key, is passed as the name to test, so a custom key without an
        /// extension still loads as WAV when the file ends in .wav.
        /// </summary>
        public static void Res_loadAudio() {
            string path = GET_S1();
            string hint = GET_S2();
            string key = GET_S3();
            if (key == "") key = path;
            try {
                using (Stream st = File.Open(resCurDir + path, FileMode.Open, FileAccess.Read))
                    loadAudioFromStream(key, st, (int)st.Length, path);
            } catch {
                Statement.hasError = 301;
            }
        }

        /// <summary>
        /// The format is told by the file's name: srcName when given, else rName.
        /// </summary>
        public static void loadAudioFromStream(string rName, Stream st, int stLen, string srcName = null) {
            // Only WAV data is decoded; for every other extension, including those loadResource
            // routes here, the method returns without storing anything.
            string n = (srcName ?? rName).ToUpper();
            if (n.EndsWith(".WAV")) {
                // The first 36 bytes are read as a RIFF/WAVE header with the fmt chunk directly
                // after it: the RIFF size at offset 4, the fmt chunk size at 16, then format tag,
                // channel count, sample rate, byte rate, block align and bits per sample at 20 to
                // 34.
                byte[] head = new byte[36];
                st.Read(head, 0, 36);
                int size = BitConverter.ToInt32(head, 4);
                int fmtSize = BitConverter.ToInt16(head, 16);
                int format = BitConverter.ToInt16(head, 20);
                int nChannels = BitConverter.ToInt16(head, 22);
                int sampleRate = BitConverter.ToInt32(head, 24);
                int byteRate = BitConverter.ToInt32(head, 28);
                int blockAlign = BitConverter.ToInt16(head, 32);
                int bitsPerSample = BitConverter.ToInt16(head, 34);

                // The header buffer is reused for the 4-byte chunk ids and sizes read below.
                byte[] junk = head;

                // A fmt chunk longer than 16 bytes carries extra bytes; skipping them lands on the
                // next chunk id. Bytes are skipped by reading them, since a zip entry cannot seek.
                if (fmtSize > 16) { new BinaryReader(st).ReadBytes(fmtSize - 16); }

                st.Read(junk, 0, 4); // Read in data or LIST chunk
                // Skips any chunks before "data". The loop ends on a "data" id, or fails at the end
                // of the stream, and it assumes each Read returns the full 4 bytes.
                while (BiFunc.codePage437.GetString(junk, 0, 4) != "data") {
                    if (st.Read(junk, 0, 4) < 4) // Read in chunk size
                        throw new EndOfStreamException();
                    int skip = BitConverter.ToInt32(junk, 0);
                    new BinaryReader(st).ReadBytes(skip);  // Skip a possible LIST chunk
                    st.Read(junk, 0, 4); // Read in next data or LIST chunk
                }

                // The loop leaves the stream just after the "data" id, so these 4 bytes are the
                // data chunk's length.
                st.Read(junk, 0, 4);
                int dataSize = BitConverter.ToInt32(junk, 0);
                // One sample is kept per block, the first channel of each frame: 16-bit stereo has
                // a block align of 4, so a 4000-byte chunk gives 1000 samples holding only the
                // left channel.
                int wfSize = dataSize / blockAlign;

                double[] wf = new double[wfSize];

                byte[] data = new byte[dataSize];
                new BinaryReader(st).ReadBytes(dataSize).CopyTo(data, 0);

                int i = 0;
                for (int j = 0; j < wfSize; j++) {
                    double sample;
                    if (bitsPerSample == 8) {
                        // 8-bit WAV samples are unsigned; flipping the top bit and reading as
                        // sbyte centres them, so byte 0 gives -1.0, 128 gives 0.0 and 255 gives
                        // 127/128.
                        sample = (sbyte)(data[i] ^ 128) / 128.0;
                    } else if (bitsPerSample == 16) {
                        // 16-bit samples are signed little-endian, scaled into [-1, 1) by 32768.
                        sample = BitConverter.ToInt16(data, i) / 32768.0;
                    } else {
                        // Every other sample width is read as a 32-bit float taken as it is.
                        sample = BitConverter.ToSingle(data, i);
                    }
                    wf[j] = sample;
                    i += blockAlign;
                }

                // The decoded waveform is stored as a PlayInstrument built with the SAMPLES_ONLY
                // flag and no other source.
                PlayInstrument wfPI = new PlayInstrument(PlayInstrument.Flags.SAMPLES_ONLY, null, wf);

                resources[rName] = wfPI;

            }
        }

        /// <summary>
        /// mask lists, for each output value, its byte offset inside one palette entry, or -1 for a
        /// value that is always 0.0. Entry size is the count of non -1 offsets times bytesPerVal:
        /// mask [0,1,2,-1] with bytesPerVal 1 gives 3, so n entries read bytes 0-2, 3-5 and so on.
        /// The result is one flat list of n × mask.len doubles, each divided by divBy.
        /// </summary>
        public static void Res_loadPalette() {
            // Grab arguments from the stack
            string path = GET_S1();
            int n = GET_I2();
            int divBy = GET_I3();
            PDList mask = GET_L4();
            int bytesPerVal = GET_I5();
            string key = GET_S6();

            if (key == "") key = path;

            byte[] pal;
            try {
                pal = File.ReadAllBytes(resCurDir + path);
            } catch {
                Statement.hasError = 287;
                return;
            }

            // Initial Pointer and size calculation
            int ptr = 0;
            int entrySize = 0;
            // Mask elements are unboxed as ints, so the list must hold integers.
            for (int i = 0; i < mask.len; i++) {
                if ((int)mask.getValue(i) != -1) entrySize++;
            }
            entrySize *= bytesPerVal;

            PDList plt = new PDList();

            try {
                for (int i = 0; i < n; i++) {
                    for (int j = 0; j < mask.len; j++) {
                        if ((int)mask.getValue(j) != -1) {
                            // Offsets are in bytes from the entry's start, not in value counts, so
                            // with bytesPerVal 2 the mask [0,2,4] reads three consecutive 16-bit
                            // values.
                            int offset = ptr + (int)mask.getValue(j);
                            if (bytesPerVal == 1) {
                                plt.append(((double)pal[offset]) / (double)divBy);
                            } else if (bytesPerVal == 2) {
                                plt.append(((double)BitConverter.ToUInt16(pal, offset)) / (double)divBy);
                            } else if (bytesPerVal == 4) {
                                plt.append(((double)BitConverter.ToUInt32(pal, offset)) / (double)divBy);
                            } else if (bytesPerVal == 8) {
                                plt.append((BitConverter.ToDouble(pal, offset)) / (double)divBy);
                            } else {
                                // Widths other than 1, 2, 4 or 8 produce 0.0 for every value.
                                plt.append(0.0);
                            }
                        } else {
                            plt.append(0.0);
                        }
                    }
                    ptr += entrySize;
                }
                // Stored only after every entry has been read; reading past the end of the file
                // throws, sets the error and stores nothing. A divBy of 0 does not throw, because
                // double division gives infinity or NaN.
                resources[key] = plt;
            } catch {
                Statement.hasError = 296;
                return;
            }
        }

        /// <summary>
        /// File.ReadAllText decodes as UTF-8 unless a byte order mark says otherwise, while the zip
        /// path decodes code page 437, so non-ASCII text can differ between the two. A parse result
        /// of null counts as bad syntax and stores nothing.
        /// </summary>
        public static void Res_loadJSON() {
            // Grab arguments from the stack
            string path = GET_S1();
            string key = GET_S2();

            if (key == "") key = path;

            try {
                object json = JSON.parseJSON(File.ReadAllText(resCurDir + path));
                if (json == null) { Statement.hasError = KW.ERROR_BAD_JSON_SYNTAX; } else { resources[key] = json; }
            } catch {
                Statement.hasError = 287;
            }
        }

        public static void loadJSONFromStream(string rName, Stream st, int stLen) {
            byte[] txt = new BinaryReader(st).ReadBytes(stLen);

            // Read in code page 437, one character per byte.
            object json = JSON.parseJSON(BiFunc.codePage437.GetString(txt));
            if (json == null) { Statement.hasError = KW.ERROR_BAD_JSON_SYNTAX; } else { resources[rName] = json; }
        }


        /// <summary>
        /// Lines are read with File.ReadAllLines and parsed by readINILines; a read failure stores
        /// nothing.
        /// </summary>
        public static void Res_loadINI() {
            // Grab arguments from the stack
            string path = GET_S1();
            string key = GET_S2();

            if (key == "") key = path;

            try {
                PDDict ini = readINILines(File.ReadAllLines(resCurDir + path));
                resources[key] = ini;
            } catch {
                Statement.hasError = 287;
            }
        }

        /// <summary>
        /// Splitting on '\n' leaves any '\r' on each line, which the Trim in readINILines removes,
        /// so CRLF files parse the same as LF files.
        /// </summary>
        public static void loadINIFromStream(string rName, Stream st, int stLen) {
            byte[] txt = new BinaryReader(st).ReadBytes(stLen);

            PDDict ini = readINILines(BiFunc.codePage437.GetString(txt).Split('\n'));
            resources[rName] = ini;
        }

        /// <summary>
        /// Builds a flat dictionary whose keys carry the current section as a prefix: "[video]"
        /// followed by "w=640" stores "video.w" with the string "640". Keys before any section have
        /// no prefix, lines that are neither a section nor contain '=' are ignored, and the text
        /// around '=' is not trimmed, so "a = 1" stores the key "video.a " with the value " 1".
        /// </summary>
        public static PDDict readINILines(string[] lines) {
            PDDict ini = new PDDict();
            string parent = "";

            foreach (string s in lines) {
                string line = s.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    // New Section
                    parent = line.Trim(new char[] { '[', ']' }) + ".";
                } else if (line.Contains("=")) {
                    // Name Value Pair
                    string[] nvp = line.Split('=');
                    ini.setValue(parent + nvp[0], nvp[1]);
                }
            }
            return ini;
        }

        /// <summary>
        /// Two modes: bytesPerVal -1 reads text, split into rows by the characters of argument 4
        /// and into columns by the characters of argument 3; any other value reads fixed-width
        /// binary numbers. Width and height of -1 mean no given limit, and flags only matter in
        /// text mode.
        /// </summary>
        public static void Res_loadGrid() {
            // Grab arguments from the stack
            string path = GET_S1();
            int bytesPerVal = GET_I2();
            Register delimReg = GET_R3();
            Register delimReg2 = GET_R4();
            int width = GET_I5();
            int height = GET_I6();
            int flags = GET_I7();
            string key = GET_S8();

            if (key == "") key = path;

            byte[] grid;
            try {
                grid = File.ReadAllBytes(resCurDir + path);
            } catch {
                Statement.hasError = 287;
                return;
            }

            // Text mode needs a string of column delimiters, so any other register type sets the
            // error before anything is parsed.
            if (bytesPerVal == -1 && delimReg.typeID != KW.tStr) {
                Statement.hasError = 297;
                return;
            }

            if (bytesPerVal != -1) {
                // Binary Grid

                // Calculate width or height if there's only 1 dimension
                int rowWidth;
                // Binary rows are rowWidth bytes long. With a width, rowWidth is bytesPerVal ×
                // width; with only a height it is derived: 1200 bytes, height 10 and bytesPerVal 2
                // give rowWidth 120 and width 60. With neither, nothing can be derived and the
                // error is set.
                if (width != -1) {
                    rowWidth = bytesPerVal * width;
                } else if (height != -1) {
                    rowWidth = grid.Length / height;
                    width = rowWidth / bytesPerVal;
                } else {
                    Statement.hasError = 297;
                    return;
                }

                // Set an infinite height if we don't have one.  We'll stop when we run out of bytes anyway
                if (height == -1) height = Int32.MaxValue;


                PDList rArr = new PDList();
                int rPtr = 0;
                // Rows stop at the height or at the end of the data, and columns stop at the width
                // or at the end of the data, so a trailing partial row comes back shorter.
                for (int r = 0; r < height && rPtr < grid.Length; r++) {
                    int cPtr = rPtr;
                    PDList rowArr = new PDList();
                    for (int c = 0; c < width && cPtr < grid.Length; c++) {
                        // 1-byte values are unsigned (0 to 255), 2- and 4-byte values signed ints,
                        // 8-byte values doubles, and any other width yields 0 per column.
                        if (bytesPerVal == 1) {
                            rowArr.append((int)grid[cPtr]);
                        } else if (bytesPerVal == 2) {
                            rowArr.append((int)BitConverter.ToInt16(grid, cPtr));
                        } else if (bytesPerVal == 4) {
                            rowArr.append((int)BitConverter.ToInt32(grid, cPtr));
                        } else if (bytesPerVal == 8) {
                            rowArr.append(  (double)BitConverter.ToDouble(grid, cPtr));
                        } else {
                            rowArr.append(0);
                        }
                        cPtr += bytesPerVal;
                    }
                    rArr.append(rowArr);
                    rPtr += rowWidth;
                }

                // Store the new (binary) grid in resources
                resources[key] = rArr;
                return;
            }


            // RemoveEmptyEntries drops blank lines, so empty rows never reach the table and lnCur
            // counts only lines that have text.
            string[] lines = BiFunc.codePage437.GetString(grid).Split(delimReg2.s.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            PDDict gridRoot = new PDDict();

            int lnCur = 0;
            char[] del = delimReg.s.ToCharArray();

            // With nonzero flags, leading lines that start with "#" are metadata: "#ver<tab>2"
            // stores "ver" as "2" in the result, and a line with no tab is skipped. The first line
            // after them is read as the column headers and stored under "colHeaders".
            if (flags != 0) {
                while (lnCur < lines.Length) {
                    if (!lines[lnCur].StartsWith("#")) {
                        break;
                    }
                    string[] hdr = lines[lnCur].Split('\t');
                    if (hdr.Length >= 2) {
                        gridRoot.setValue(hdr[0].Substring(1), hdr[1]);
                    }
                    lnCur++;
                }

                string[] colHdrReq = lines[lnCur++].Split(del);

                PDList pdlColHdr = new PDList();
                foreach (string s in colHdrReq) {
                    pdlColHdr.append(s);
                }
                gridRoot.setValue("colHeaders", pdlColHdr);
            }

            PDList grdRows = new PDList();
            if (height == -1) height = Int32.MaxValue;
            if (width == -1) width = Int32.MaxValue;
            // Each remaining line becomes a row of string cells, cut to the width when one is
            // given; rows are stored under "table" in the same dictionary as the headers.
            for (int r = 0; r < height && lnCur < lines.Length; r++, lnCur++) {
                string[] tokens = lines[lnCur].Split(del);
                PDList row = new PDList();
                for (int c = 0; c < width && c < tokens.Length; c++) {
                    row.append(tokens[c]);
                }
                grdRows.append(row);
            }

            gridRoot.setValue("table", grdRows);
            resources[key] = gridRoot;
        }

        /// <summary>
        /// The RTF text is not parsed: the file's bytes are stored as one string, exactly as
        /// Res_loadText does.
        /// </summary>
        public static void Res_loadRichText() {
            // Grab arguments from the stack
            string path = GET_S1();
            string key = GET_S2();

            if (key == "") key = path;

            try {
                using (Stream st = File.Open(resCurDir + path, FileMode.Open, FileAccess.Read))
                    loadRichTextFromStream(key, st, (int)st.Length);
            } catch {
                Statement.hasError = 295;
                return;
            }
        }

        /// <summary>
        /// Code page 437 maps each byte to one character, so stLen bytes give a string of stLen
        /// characters.
        /// </summary>
        public static void loadRichTextFromStream(string rName, Stream st, int stLen) {
            byte[] txt = new BinaryReader(st).ReadBytes(stLen);

            string text = BiFunc.codePage437.GetString(txt);
            resources[rName] = text;
        }

        public static void Res_loadText() {
            // Grab arguments from the stack
            string path = GET_S1();
            string key = GET_S2();

            if (key == "") key = path;

            try {
                using (Stream st = File.Open(resCurDir + path, FileMode.Open, FileAccess.Read))
                    loadTextFromStream(key, st, (int)st.Length);
            } catch {
                Statement.hasError = 295;
                return;
            }
        }

        public static void loadTextFromStream(string rName, Stream st, int stLen) {
            byte[] txt = new BinaryReader(st).ReadBytes(stLen);

            string text = BiFunc.codePage437.GetString(txt);
            resources[rName] = text;
        }

        /// <summary>
        /// Computes the AFrame in tInst1's bounding box as the union over its fragments. Each
        /// fragment whose sprite has positive HW and HH contributes the larger of its H box and U
        /// box, chosen by comparing width plus height, mirrored by the flip bits and placed
        /// relative to the fragment's X/Y and the sprite's CX/CY, scaled. If no fragment
        /// contributes, the AFrame's box values are left as they were.
        /// </summary>
        public static void internalCalcCrudeHitBox() {
            PDList src = GET_INST1(AF_DEFS) as PDList;

            // Start values far outside any expected coordinate, so the first contributing fragment
            // always replaces them.
            int hbMinX = 100000000, hbMinY = 100000000;
            int hbMaxX = -100000000, hbMaxY = -100000000;

            foreach (object o in src.l) {
                PDList line = o as PDList;
                tList = line;
                tInst2 = line.getInst(SPRITE);
                // A sprite with a zero or negative HW or HH contributes nothing, even if its U box
                // has a size.
                if (GET_INST2_I(HW) > 0 && GET_INST2_I(HH) > 0) {
                    int lx = line.getInt(X), ly = line.getInt(Y);
                    double w, h;
                    if (GET_INST2_I(HW) + GET_INST2_I(HH) >= GET_INST2_I(UW) + GET_INST2_I(UH)) {
                        // Hit Box is Greater than Clip

                        int mx = GET_INST2_I(HX), my = GET_INST2_I(HY);
                        // Bit 1 mirrors the box across the sprite's width: WIDTH 32, HX 2 and HW
                        // 24 give mx = 32 - 2 - 24 = 6.
                        if ((line.getInt(FLIPS) & 1) != 0) {
                            mx = GET_INST2_I(WIDTH) - mx - GET_INST2_I(HW);
                        }
                        if ((line.getInt(FLIPS) & 2) != 0) {
                            my = GET_INST2_I(HEIGHT) - my - GET_INST2_I(HH);
                        }

                        // The box is measured from the sprite's middle, then moved by its distance
                        // from CX, scaled. Unflipped, WIDTH 32, HX 2, CX 0, X 100 and scale 1 give
                        // mx = 2 - 16 = -14 and lx = 100 - 14 = 86; flipped, mx = 6 - 16 = -10 and
                        // lx = 90.
                        mx -= GET_INST2_I(WIDTH) >> 1;
                        my -= GET_INST2_I(HEIGHT) >> 1;

                        lx -= (int)((GET_INST2_I(CX) - mx) * line.getFloat(XSCALE));
                        ly -= (int)((GET_INST2_I(CY) - my) * line.getFloat(YSCALE));
                        w = GET_INST2_I(HW) * line.getFloat(XSCALE);
                        h = GET_INST2_I(HH) * line.getFloat(YSCALE);
                    } else {
                        // Clip is Greater than Hit Box

                        int mx = GET_INST2_I(UX), my = GET_INST2_I(UY);
                        // Same mirroring and placement as the H box branch, applied to the U box
                        // values.
                        if ((line.getInt(FLIPS) & 1) != 0) {
                            mx = GET_INST2_I(WIDTH) - mx - GET_INST2_I(UW);
                        }
                        if ((line.getInt(FLIPS) & 2) != 0) {
                            my = GET_INST2_I(HEIGHT) - my - GET_INST2_I(UH);
                        }

                        mx -= GET_INST2_I(WIDTH) >> 1;
                        my -= GET_INST2_I(HEIGHT) >> 1;

                        lx -= (int)((GET_INST2_I(CX) - mx) * line.getFloat(XSCALE));
                        ly -= (int)((GET_INST2_I(CY) - my) * line.getFloat(YSCALE));
                        w = GET_INST2_I(UW) * line.getFloat(XSCALE);
                        h = GET_INST2_I(UH) * line.getFloat(YSCALE);
                    }

                    if (hbMinX > lx) hbMinX = lx;
                    if (hbMinY > ly) hbMinY = ly;

                    // The right and bottom edges are compared as doubles and truncated to int only
                    // when stored.
                    if (hbMaxX < lx + w) hbMaxX = (int)(lx + w);
                    if (hbMaxY < ly + h) hbMaxY = (int)(ly + h);
                }
            }

            // Testing only the minimums is enough, because any contributing fragment sets all four
            // bounds at once.
            if (hbMinX != 100000000 && hbMinY != 100000000) {
                // Set AFrame Attributes
                SET_INST1(AF_HX, hbMinX);
                SET_INST1(AF_HY, hbMinY);
                SET_INST1(AF_HW, hbMaxX - hbMinX);
                SET_INST1(AF_HH, hbMaxY - hbMinY);
            }
        }

        /// <summary>
        /// Loads argument 1 into tInst1 before calling the helper, which reads and writes the
        /// AFrame only through that field.
        /// </summary>
        public static void Res_calcCrudeHitBox() {
            tInst1 = GET_R1().asInst();
            internalCalcCrudeHitBox();
        }

        /// <summary>
        /// Resolves the timeline in tInst1 in place. Stage 0 runs as its own pass first, because
        /// the jump search in stage 1 compares against labels and needs every label filled before
        /// any entry looks one up.
        /// </summary>
        public static void internalConsolidate() {
            PDList tls = GET_INST1(TL_FRAMES) as PDList;

            int curAF = 0;
            PDInst curAFInst = null;
            // Stage 0: Fill in any omitted labels from the AFrame names
            for (int i = 0; i < tls.len; i++) {
                PDList tlEntry = tls.getValue(i) as PDList;
                // Only entries holding an AFrame, not a marker string, with an empty label take
                // the AFrame's name, so the sheet's frame names work as jump targets.
                if (tlEntry.getString(1) == "" && !(tlEntry.getValue(0) is string)) {
                    tInst2 = tlEntry.getInst(AFRAME);
                    tlEntry.setValue(1, GET_INST2_S(AF_NAME));
                }
            }

            // Stage 1: Linkify all jumps, resolve ., and resolve -
            for (int i = 0; i < tls.len; i++) {
                PDList tlEntry = tls.getValue(i) as PDList;
                // A jump target is resolved to the index of the first entry whose label matches.
                // In "walk, run, +walk", the third entry holds "." with jump "walk" and gets index
                // 0; a target that matches no label becomes STOP.
                if (tlEntry.getString(2) == "") {
                    if (i == tls.len - 1) {
                        tlEntry.setValue(2, STOP);
                    } else {
                        tlEntry.setValue(2, COMMON);
                    }
                } else if (tlEntry.getString(2) == "!") {
                    tlEntry.setValue(2, STOP);
                } else {
                    int orderIdx = STOP;
                    for (int j = 0; j < tls.len; j++) {
                        if ((tls.getValue(j) as PDList).getString(1) == tlEntry.getString(2)) {
                            orderIdx = j;
                            break;
                        }
                    }
                    tlEntry.setValue(2, orderIdx);
                }

                // curAF and curAFInst track the latest real frame. A "." entry gets that same
                // instance, so both entries share one object, and a "." before any real frame gets
                // null. "<" and ">" entries keep their string.
                if (!(tlEntry.getValue(0) is string)) {
                    curAF = i;
                    curAFInst = tlEntry.getInst(0);
                } else if (tlEntry.getString(0) == ".") {
                    tlEntry.setValue(0, curAFInst);
                } else if (tlEntry.getString(0) == "-") {
                    // "-" tweens between the previous real frame and the next one. With no earlier
                    // or no later real frame it holds the previous one.
                    int nxtAF = -1;
                    for (int j = i + 1; j < tls.len; j++) {
                        if (!((tls.getValue(j) as PDList).getValue(0) is string)) {
                            nxtAF = j;
                            break;
                        }
                    }
                    if (nxtAF == -1 || curAFInst == null) {
                        tlEntry.setValue(0, curAFInst);
                    } else {
                        PDInst nxtAFInst = (tls.getValue(nxtAF) as PDList).getInst(0);
                        PDList curDefs = curAFInst.vArr[AF_DEFS] as PDList;
                        PDList nxtDefs = nxtAFInst.vArr[AF_DEFS] as PDList;

                        // The ratio is measured from the last real frame, and "-" entries do not
                        // move curAF, so a run of them spreads evenly: real frames at 0 and 3 give
                        // "-" entries at 1 and 2 the ratios 1/3 and 2/3.
                        double ratio = (i - curAF) / (double)(nxtAF - curAF);

                        PDList intrp = new PDList();

                        // Fragments are paired by position in the two frames. Position and scale
                        // are blended linearly: X 10 and 30 at ratio 0.5 give 20, while sprite,
                        // flips and colour value come from the earlier frame unchanged.
                        for (int j = 0; j < curDefs.len; j++) {
                            PDList curL = curDefs.getList(j);
                            PDList nxtL = nxtDefs.getList(j);
                            PDList ln = new PDList();
                            ln.append(curL.getInst(0));
                            ln.append((int)((nxtL.getInt(X) - curL.getInt(X)) * ratio + curL.getInt(X)));
                            ln.append((int)((nxtL.getInt(Y) - curL.getInt(Y)) * ratio + curL.getInt(Y)));
                            ln.append((nxtL.getFloat(XSCALE) - curL.getFloat(XSCALE)) * ratio + curL.getFloat(XSCALE));
                            ln.append((nxtL.getFloat(YSCALE) - curL.getFloat(YSCALE)) * ratio + curL.getFloat(YSCALE));
                            ln.append((int)curL.getInt(FLIPS));

                            double oldA = curL.getFloat(ROTANGLE);
                            double newA = nxtL.getFloat(ROTANGLE);
                            // When the angles are more than π apart, 2π is added to the smaller
                            // one so the blend takes the short way round: 0.1 and 6.0 become 6.383
                            // and 6.0, and ratio 0.5 gives about 6.19.
                            if (Math.Abs(oldA - newA) > Math.PI) {
                                if (oldA < newA) {
                                    oldA += Math.PI * 2.0;
                                } else {
                                    newA += Math.PI * 2.0;
                                }
                            }

                            ln.append((newA - oldA) * ratio + oldA);
                            ln.append((int)curL.getInt(PALINDEX));
                            ln.append(""); // Name
                            intrp.append(ln);
                        }

                        // The blended frame copies its bounding box from the earlier frame instead
                        // of computing one, and its name is empty.
                        PDInst subAF = new PDInst(ClassDef.classDefs[afIndex], null);
                        subAF.initMembers();
                        subAF.vArr[AF_DEFS] = intrp;
                        subAF.vArr[AF_NAME] = "";
                        subAF.vArr[AF_HX] = curAFInst.vArr[AF_HX];
                        subAF.vArr[AF_HY] = curAFInst.vArr[AF_HY];
                        subAF.vArr[AF_HW] = curAFInst.vArr[AF_HW];
                        subAF.vArr[AF_HH] = curAFInst.vArr[AF_HH];

                        tlEntry.setValue(0, subAF);
                    }
                }
            }
        }

        /// <summary>
        /// Argument 2 prefixes the keys of everything created, and argument 3 prefixes the image
        /// key named in the sheet. A parse error or a missing resource throws, which sets the
        /// error, but resources created by earlier lines stay stored.
        /// </summary>
        public static void Res_loadSpriteSheet() {
            // Grab arguments from the stack
            string path = GET_S1();
            string resPrefix = GET_S2();
            string imgPrefix = GET_S3();

            try {
                using (FileStream st = File.Open(resCurDir + path, FileMode.Open, FileAccess.Read))
                    loadSpriteSheetFromStream(st, (int)st.Length, resPrefix, imgPrefix);
            } catch {
                Statement.hasError = 298;
                return;
            }
        }

        /// <summary>
        /// Each line is split on ':' and dispatched on its first field: "6" sets the colour masks,
        /// "4" names the source image, "1" makes a Sprite, "3" an AFrame, "7" a TimeLine and "8" a
        /// GUI font; other lines are ignored. Order matters, since sprites need an earlier "4"
        /// line, AFrames need their sprites and timelines their frames.
        /// </summary>
        public static void loadSpriteSheetFromStream(Stream st, int stLen, string resPrefix, string imgPrefix) {
            // Grab and split our .sps text data
            byte[] txt = new BinaryReader(st).ReadBytes(stLen);

            // Cache some of our ClassDefs
            spIndex = Statement.getClassFromToken("Sprite");
            afIndex = Statement.getClassFromToken("AFrame");
            tlIndex = Statement.getClassFromToken("TimeLine");

            string[] lines = BiFunc.codePage437.GetString(txt).Split('\n');

            // The masks persist over the lines that follow, so a "6" line affects only sprites and
            // fonts defined after it.
            int mask = 0xffffff;
            int eMask = 0xffffff;
            string rawBM = "";

            // Iterate through our lines and handle each specific feature
            foreach (string s in lines) {
                string[] cols = s.TrimEnd('\r').Split(':');
                string type = cols[0];
                if (type == "6") {
                    // Color Key Filter
                    int msk = int.Parse(cols[2]);
                    int eMsk = int.Parse(cols[3]);
                    // Only the low 24 bits of each mask are kept.
                    mask = msk & 0xffffff;
                    eMask = eMsk & 0xffffff;
                } else if (type == "4") {
                    // Bitmap Resource Key
                    string cleanRaw = s.TrimEnd('\r').Substring(2);
                    string cleanRaw2 = cleanRaw;
                    int lastSlash = cleanRaw.LastIndexOf("\\");
                    if (lastSlash != -1) {
                        cleanRaw2 = cleanRaw.Substring(lastSlash + 1);
                    }
                    rawBM = imgPrefix + cleanRaw2;
                } else if (type == "1") {
                    // Sprite
                    string skey = cols[1];
                    if (rawBM == "") {
                        PDCon.WriteLine("Error:  No image key set!");
                        continue;
                    }
                    // Fields 1 to 5 are the key and the clip x, y, w and h; each later field of
                    // the form NAME=value sets one option, and unknown or malformed options are
                    // ignored.
                    int x = int.Parse(cols[2]);
                    int y = int.Parse(cols[3]);
                    int w = int.Parse(cols[4]);
                    int h = int.Parse(cols[5]);
                    int cx = 0, cy = 0;
                    int hx = 0, hy = 0;
                    int hw = -1, hh = -1;
                    int ux = 0, uy = 0;
                    int uw = -1, uh = -1;

                    for (int i = 6; i < cols.Length; i++) {
                        string[] sCols = cols[i].Split('=');
                        if (sCols.Length == 2) {
                            switch (sCols[0]) {
                                case "CX":
                                    cx = int.Parse(sCols[1]);
                                    break;
                                case "CY":
                                    cy = int.Parse(sCols[1]);
                                    break;
                                case "HX":
                                    hx = int.Parse(sCols[1]);
                                    break;
                                case "HY":
                                    hy = int.Parse(sCols[1]);
                                    break;
                                case "HW":
                                    hw = int.Parse(sCols[1]);
                                    break;
                                case "HH":
                                    hh = int.Parse(sCols[1]);
                                    break;
                                case "UX":
                                    ux = int.Parse(sCols[1]);
                                    break;
                                case "UY":
                                    uy = int.Parse(sCols[1]);
                                    break;
                                case "UW":
                                    uw = int.Parse(sCols[1]);
                                    break;
                                case "UH":
                                    uh = int.Parse(sCols[1]);
                                    break;
                            }
                        }
                    }

                    // Without an HW option the H box size becomes the whole clip, and without a UW
                    // option the U box copies the H box: a 32×48 clip with no options gets HW 32,
                    // HH 48, UX 0 and UW 32.
                    if (hw == -1) { hw = w; hh = h; }
                    if (uw == -1) { ux = hx; uy = hy; uw = hw; uh = hh; }

                    PDInst spInst = new PDInst(ClassDef.classDefs[spIndex], null);
                    spInst.initMembers();
                    PDList spd = new PDList();
                    spd.append(null, 0);
                    spd.append(null, 0);
                    spd.append(null, 0);
                    spd.append(null, 0);
                    // The image must already be stored under rawBM; a missing key throws
                    // KeyNotFoundException, which ends the load.
                    GUI.setTexture2DInList((resources[rawBM] as Bitmap), (uint)mask, spd, 0, x, y, w, h);
                    spInst.vArr[SPRITE] = spd;
                    spInst.vArr[WIDTH] = w;
                    spInst.vArr[HEIGHT] = h;
                    spInst.vArr[CX] = cx;
                    spInst.vArr[CY] = cy;
                    spInst.vArr[HX] = hx;
                    spInst.vArr[HY] = hy;
                    spInst.vArr[HW] = hw;
                    spInst.vArr[HH] = hh;
                    spInst.vArr[UX] = ux;
                    spInst.vArr[UY] = uy;
                    spInst.vArr[UW] = uw;
                    spInst.vArr[UH] = uh;
                    resources[resPrefix + skey] = spInst;
                } else if (type == "3") {
                    // The text between the first '[' and the last ']' holds one bracketed group
                    // per fragment: "[key,x,y,SX=..,SY=..,F=..,R=..,P=..]". Each key is looked up
                    // with the resource prefix, so its Sprite must be stored already.
                    string afName = cols[1];
                    int start = s.IndexOf("[");
                    int end = s.LastIndexOf("]");
                    string insn = s.Substring(start + 1, end - start - 1);

                    PDList pdl = new PDList();
                    int cur = 0, last = 0;
                    // Each pass moves cur to the ']' just found, so the next IndexOf finds the
                    // following '['; the loop ends when no further '[' or ']' exists.
                    for (; cur != -1; cur = last) {
                        cur = insn.IndexOf("[", cur);
                        if (cur == -1) break;
                        last = insn.IndexOf("]", cur);
                        if (last == -1) break;
                        string[] toks = insn.Substring(cur + 1, last - cur - 1).Trim().Split(',');
                        string key = toks[0];
                        int posX = int.Parse(toks[1]);
                        int posY = int.Parse(toks[2]);
                        double sclX = 1.0;
                        double sclY = 1.0;
                        int flip = 0;
                        double rotAngle = 0;
                        int rotColor = 0;
                        for (int i = 3; i < toks.Length; i++) {
                            string[] sCols = toks[i].Split('=');
                            if (sCols.Length == 2) {
                                switch (sCols[0]) {
                                    case "SX":
                                        sclX = double.Parse(sCols[1]);
                                        break;
                                    case "SY":
                                        sclY = double.Parse(sCols[1]);
                                        break;
                                    case "F":
                                        flip = int.Parse(sCols[1]);
                                        break;
                                    case "R":
                                        rotAngle = double.Parse(sCols[1]);
                                        break;
                                    case "P":
                                        // Convert Alpha of RGB Strings to Alpha of ARGB
                                        rotColor = int.Parse(sCols[1]);
                                        // A nonzero colour value with no top byte gets 0xFF there,
                                        // so "P=255" becomes 0xFF0000FF, while 0 stays 0.
                                        if (rotColor != 0 && (rotColor & 0xff000000) == 0) {
                                            rotColor |= unchecked((int)0xff000000);
                                        }
                                        break;
                                }
                            }
                        }

                        PDList frag = new PDList();
                        frag.append(resources[resPrefix + key] as PDInst);
                        frag.append(posX);
                        frag.append(posY);
                        frag.append(sclX);
                        frag.append(sclY);
                        frag.append(flip);
                        frag.append(rotAngle);
                        frag.append(rotColor);
                        // The fragment's name is the key without the prefix, which is what
                        // internalCreateCompAFrame compares with "PH".
                        frag.append(key);
                        pdl.append(frag);
                    }

                    PDInst af = new PDInst(ClassDef.classDefs[afIndex], null);
                    af.initMembers();
                    af.vArr[AF_DEFS] = pdl;
                    af.vArr[AF_NAME] = afName;
                    af.vArr[AF_HX] = 0;
                    af.vArr[AF_HY] = 0;
                    af.vArr[AF_HW] = 0;
                    af.vArr[AF_HH] = 0;
                    // tInst1 is set just before the bounding box is computed, because
                    // internalCalcCrudeHitBox reads its AFrame only from there.
                    tInst1 = af;
                    internalCalcCrudeHitBox();
                    resources[resPrefix + afName] = af;
                } else if (type == "7") {
                    // Create a Sprite Sheet Timeline
                    string tlName = cols[1];
                    PDList arr = new PDList();
                    for (int i = 2; i < cols.Length; i++) {
                        string raw = cols[i].Trim();
                        PDList ent = new PDList();
                        if (raw == "." || raw == "-" || raw == "<" || raw == ">") {
                            ent.append(raw);
                            ent.append("");
                            ent.append("");
                            arr.append(ent);
                        } else if (raw.StartsWith("+")) {
                            ent.append(".");
                            ent.append("");
                            ent.append(raw.Substring(1));
                            arr.append(ent);
                        } else {
                            string evtName = "";
                            if (raw.StartsWith("!")) {
                                evtName = "!";
                                raw = raw.Substring(1);
                            }
                            string jmpName = "";
                            int jmpIdx = raw.IndexOf("?");
                            if (jmpIdx != -1) {
                                jmpName = raw.Substring(jmpIdx + 1);
                                raw = raw.Substring(0, jmpIdx);
                            }
                            // The frame key is looked up with the resource prefix; a missing key
                            // throws and ends the load.
                            ent.append(resources[resPrefix + raw] as PDInst);
                            ent.append(jmpName);
                            ent.append(evtName);
                            arr.append(ent);
                        }
                    }

                    PDInst tl = new PDInst(ClassDef.classDefs[tlIndex], null);
                    tl.initMembers();
                    tl.vArr[TL_T] = 0.0;
                    tl.vArr[TL_TRATE] = 1.0;
                    tl.vArr[TL_FRAMES] = arr;

                    // tInst1 is set because internalConsolidate resolves the timeline it points
                    // at, turning labels into indices before the timeline is stored.
                    tInst1 = tl;
                    internalConsolidate();
                    resources[resPrefix + tlName] = tl;
                } else if (type == "8") {
                    // Create a Sprite Sheet GUI_Font
                    string guiName = cols[1];
                    PDList arr = new PDList();

                    if (rawBM == "") {
                        PDCon.WriteLine("Error:  No image key set!");
                        continue;
                    }
                    // Eight integer fields are handed to GUI.getGUIFont with the current image and
                    // both masks; the font object it returns is stored as it is.
                    int ax = int.Parse(cols[2]);
                    int ay = int.Parse(cols[3]);
                    int cwd = int.Parse(cols[4]);
                    int chi = int.Parse(cols[5]);
                    int chw = int.Parse(cols[6]);
                    int chh = int.Parse(cols[7]);
                    int cdx = int.Parse(cols[8]);
                    int cdy = int.Parse(cols[9]);

                    object font = GUI.getGUIFont(resources[rawBM] as Bitmap, mask, eMask, ax, ay, cwd, chi, chw, chh, cdx, cdy);
                    resources[resPrefix + guiName] = font;
                }
            }

            // Handle common funky dependency
            if (resources.ContainsKey("PH") && resources.ContainsKey("EMPTY")) {
                // These keys carry no prefix, and only the dictionary entry changes: AFrames built
                // earlier keep the Sprite instance they already hold.
                resources["PH"] = resources["EMPTY"];
            }
        }

        /// <summary>
        /// Stores the string under the key, replacing anything stored there before.
        /// </summary>
        public static void Res_addString() {
            // Grab arguments from the stack
            string key = GET_S1();
            string value = GET_S2();

            resources[key] = value;
        }

        /// <summary>
        /// A missing key returns null. Strings, lists, dictionaries and instances come back as
        /// script values; anything else, such as a bitmap, a PlayInstrument or a font, comes back
        /// as an intrinsic object.
        /// </summary>
        public static void Res_get() {
            string key = GET_S1();

            if (!resources.TryGetValue(key, out object obj)) {
                RETURN_NULL();
            } else if (obj is string) {
                RETURN(obj as string);
            } else if (obj is PDList) {
                RETURN(obj as PDList);
            } else if (obj is PDDict) {
                RETURN(obj as PDDict);
            } else if (obj is PDInst) {
                RETURN(obj as PDInst);
            } else {
                Statement.rValue.typeID = KW.tIntrinsic;
                Statement.rValue.extra1 = 0;
                Statement.rValue.o = obj;
            }
        }

        /// <summary>
        /// An AFrame is returned as the stored instance itself, and a TimeLine yields the frame of
        /// its first entry. A Sprite is wrapped in a new one-fragment AFrame at offset 0,0 with
        /// scale 1, named after the key, whose bounding box stays at zeros because none is
        /// computed. Other values set the incompatible-type error.
        /// </summary>
        public static void Res_getAFrame() {
            string key = GET_S1();

            if (!resources.TryGetValue(key, out object obj)) {
                RETURN_NULL();
            } else if (!(obj is PDInst)) {
                Statement.hasError = KW.ERROR_RESOURCE_INCOMPATIBLE_TYPE;
            } else {
                PDInst inst = obj as PDInst;
                if (inst.cd.classID == afIndex) {
                    RETURN(inst);
                } else if (inst.cd.classID == tlIndex) {
                    RETURN((inst.vArr[TL_FRAMES] as PDList).getList(0).getInst(0));
                } else if (inst.cd.classID == spIndex) {
                    PDList pdl = new PDList();
                    PDList frag = new PDList();
                    frag.append(inst);
                    frag.append(0);
                    frag.append(0);
                    frag.append(1.0);
                    frag.append(1.0);
                    frag.append(0);
                    frag.append(0.0);
                    frag.append(0);
                    frag.append("");
                    pdl.append(frag);

                    PDInst af = new PDInst(ClassDef.classDefs[afIndex], null);
                    af.initMembers();
                    af.vArr[AF_DEFS] = pdl;
                    af.vArr[AF_NAME] = key;
                    af.vArr[AF_HX] = 0;
                    af.vArr[AF_HY] = 0;
                    af.vArr[AF_HW] = 0;
                    af.vArr[AF_HH] = 0;
                    RETURN(af);
                } else {
                    Statement.hasError = KW.ERROR_RESOURCE_INCOMPATIBLE_TYPE;
                }
            }
        }

        /// <summary>
        /// A stored TimeLine yields a new instance with its own time and rate but the same entry
        /// list, so changes to that list show in both. An AFrame yields a one-entry timeline with
        /// an empty label and a STOP jump, so it plays once and ends.
        /// </summary>
        public static void Res_getTimeLine() {
            string key = GET_S1();

            if (!resources.TryGetValue(key, out object obj)) {
                RETURN_NULL();
            } else if (!(obj is PDInst)) {
                Statement.hasError = KW.ERROR_RESOURCE_INCOMPATIBLE_TYPE;
            } else {
                PDInst inst = obj as PDInst;
                if (inst.cd.classID == tlIndex) {
                    PDInst tl = new PDInst(ClassDef.classDefs[tlIndex], null);
                    tl.initMembers();
                    tl.vArr[TL_T] = 0.0;
                    tl.vArr[TL_TRATE] = 1.0;
                    tl.vArr[TL_FRAMES] = inst.vArr[TL_FRAMES];
                    RETURN(tl);
                } else if (inst.cd.classID == afIndex) {
                    PDInst tl = new PDInst(ClassDef.classDefs[tlIndex], null);
                    tl.initMembers();
                    PDList tlSng = new PDList();

                    PDList frame = new PDList();
                    frame.append(inst);
                    frame.append("");
                    frame.append(STOP);
                    tlSng.append(frame);

                    tl.vArr[TL_T] = 0.0;
                    tl.vArr[TL_TRATE] = 1.0;
                    tl.vArr[TL_FRAMES] = tlSng;
                    RETURN(tl);
                } else {
                    Statement.hasError = KW.ERROR_RESOURCE_INCOMPATIBLE_TYPE;
                }
            }
        }

        /// <summary>
        /// Merges B's fragments into A's draw order at A's placeholders. Fragments are taken from
        /// one side until a "PH" fragment, which is dropped and switches sides. For A = [a1, PH,
        /// a2] and B = [b1, b2] the result is a1, b1, b2, a2; without placeholders it is all of A,
        /// then all of B. Only B's fragments are shifted by the offsets.
        /// </summary>
        public static PDInst internalCreateCompAFrame(PDInst aFrameA, PDInst aFrameB, int bOffsetX, int bOffsetY) {
            // Prepare to interweave aFrameA and aFrameB with respect to their definitions and draw orders so that PlaceHolders take z-order into account
            int curAF = 0;
            int[] iterAF = new int[2];
            int[] afOffsetX = new int[] { 0, bOffsetX };
            int[] afOffsetY = new int[] { 0, bOffsetY };
            PDList[] defs = new PDList[] { aFrameA.vArr[0] as PDList, aFrameB.vArr[0] as PDList };

            PDList arr = new PDList();

            // Iterate through both definition arrays at the same time, adding them and copying over
            while (iterAF[0] < defs[0].len || iterAF[1] < defs[1].len) {
                // When the current side is used up the other side takes over; the loop condition
                // guarantees it still has fragments.
                if (iterAF[curAF] >= defs[curAF].len) { curAF ^= 1; continue; }
                PDList ln = defs[curAF].getList(iterAF[curAF]);

                if (ln.getString(NAME) == "PH") {
                    // Skip this, a PlaceHolder can never ever take priority over a real draw on top
                    iterAF[curAF]++;
                    curAF ^= 1;
                    continue;
                }

                PDList newLine = new PDList();
                newLine.append(ln.getInst(SPRITE));
                newLine.append(ln.getInt(X) + afOffsetX[curAF]);
                newLine.append(ln.getInt(Y) + afOffsetY[curAF]);
                newLine.append(ln.getFloat(XSCALE));
                newLine.append(ln.getFloat(YSCALE));
                newLine.append(ln.getInt(FLIPS));
                newLine.append(ln.getFloat(ROTANGLE));
                newLine.append(ln.getInt(PALINDEX));
                newLine.append(ln.getString(NAME));
                arr.append(newLine);
                iterAF[curAF]++;
                continue;
            }

            // The new frame is unnamed and its bounding box is zeros.
            PDInst af = new PDInst(ClassDef.classDefs[afIndex], null);
            af.initMembers();
            af.vArr[AF_DEFS] = arr;
            af.vArr[AF_NAME] = "";
            af.vArr[AF_HX] = 0;
            af.vArr[AF_HY] = 0;
            af.vArr[AF_HW] = 0;
            af.vArr[AF_HH] = 0;
            return af;
        }

        public static void Res_createCompAFrame() {
            // Grab arguments from the stack
            PDInst aFrameA = GET_R1().asInst(), aFrameB = GET_R2().asInst();
            int bOffsetX = GET_I3(), bOffsetY = GET_I4();

            // The merged frame is returned without being stored in resources.
            RETURN(internalCreateCompAFrame(aFrameA, aFrameB, bOffsetX, bOffsetY));
        }

        public static void Res_createCompAFrameFromNames() {
            // Grab arguments from the stack
            string resKeyA = GET_S1(), resKeyB = GET_S2(), resKeyDst = GET_S3();
            int bOffsetX = GET_I4(), bOffsetY = GET_I5();

            // Missing keys throw KeyNotFoundException here, because the indexer is used instead of
            // TryGetValue; a value that is not an instance sets the error instead.
            object objA = resources[resKeyA];
            object objB = resources[resKeyB];

            if (!(objA is PDInst) || !(objB is PDInst)) {
                Statement.hasError = KW.ERROR_RESOURCE_INCOMPATIBLE_TYPE;
                return;
            }

            PDInst aFrameA = objA as PDInst, aFrameB = objB as PDInst;

            PDInst af = internalCreateCompAFrame(aFrameA, aFrameB, bOffsetX, bOffsetY);

            resources[resKeyDst] = af;
            RETURN(af);
        }

        /// <summary>
        /// Entry i of A is merged with entry i of B for every entry of A. Labels and the
        /// already-resolved jump indices are copied from A, so the result plays with A's timing. It
        /// is returned without being stored.
        /// </summary>
        public static void Res_createCompTimeLine() {
            // Grab arguments from the stack
            PDInst timeLineA = GET_R1().asInst(), timeLineB = GET_R2().asInst();
            int bOffsetX = GET_I3(), bOffsetY = GET_I4();

            PDList arrA = timeLineA.vArr[TL_FRAMES] as PDList;
            PDList arrB = timeLineB.vArr[TL_FRAMES] as PDList;

            PDList arr = new PDList();

            // Iterate through both lines and copy over
            for (int i = 0; i < arrA.len; i++) {
                PDList curLine = arrA.getList(i);
                PDInst curAF = curLine.getInst(0), curAFB = arrB.getList(i).getInst(0);
                PDInst newAF = internalCreateCompAFrame(curAF, curAFB, bOffsetX, bOffsetY);
                PDList newLine = new PDList();
                newLine.append(newAF);
                newLine.append(curLine.getString(1));
                newLine.append(curLine.getInt(2));
                arr.append(newLine);
            }

            PDInst tl = new PDInst(ClassDef.classDefs[tlIndex], null);
            tl.initMembers();
            tl.vArr[TL_T] = 0.0;
            tl.vArr[TL_TRATE] = 1.0;
            tl.vArr[TL_FRAMES] = arr;
            RETURN(tl);
        }

        public static void Res_createCompTimeLineFromNames() {
            // Grab arguments from the stack
            string resKeyA = GET_S1(), resKeyB = GET_S2(), resKeyDst = GET_S3();
            int bOffsetX = GET_I4(), bOffsetY = GET_I5();

            // Both lookups use the indexer, so a missing key throws rather than setting the error;
            // the finished timeline is both stored under the destination key and returned.
            object objA = resources[resKeyA];
            object objB = resources[resKeyB];

            if (!(objA is PDInst) || !(objB is PDInst)) {
                Statement.hasError = KW.ERROR_RESOURCE_INCOMPATIBLE_TYPE;
                return;
            }

            PDInst timelineA = objA as PDInst;
            PDInst timelineB = objB as PDInst;

            PDList arrA = timelineA.vArr[TL_FRAMES] as PDList;
            PDList arrB = timelineB.vArr[TL_FRAMES] as PDList;

            PDList arr = new PDList();

            // Iterate through both lines and copy over
            for (int i = 0; i < arrA.len; i++) {
                PDList curLine = arrA.getList(i);
                PDInst curAF = curLine.getInst(0), curAFB = arrB.getList(i).getInst(0);
                PDInst newAF = internalCreateCompAFrame(curAF, curAFB, bOffsetX, bOffsetY);
                PDList newLine = new PDList();
                newLine.append(newAF);
                newLine.append(curLine.getString(1));
                newLine.append(curLine.getInt(2));
                arr.append(newLine);
            }

            PDInst tl = new PDInst(ClassDef.classDefs[tlIndex], null);
            tl.initMembers();
            tl.vArr[TL_T] = 0.0;
            tl.vArr[TL_TRATE] = 1.0;
            tl.vArr[TL_FRAMES] = arr;
            resources[resKeyDst] = tl;
            RETURN(tl);
        }

        /// <summary>
        /// The same AFrame B, shifted by the offsets, is merged into every frame of timeline A,
        /// keeping A's labels and jumps.
        /// </summary>
        public static void Res_createCompTLAndAF() {
            // Grab arguments from the stack
            PDInst tlA = GET_R1().asInst(), afB = GET_R2().asInst();
            int bX = GET_I3(), bY = GET_I4();

            PDList srcLines = tlA.vArr[TL_FRAMES] as PDList;

            PDList dstLines = new PDList();

            for (int i = 0; i < srcLines.len; i++) {
                PDList srcLine = srcLines.getList(i);
                PDInst dstAF = internalCreateCompAFrame(srcLine.getInst(0), afB, bX, bY);
                PDList dstLine = new PDList();
                dstLine.append(dstAF);
                dstLine.append(srcLine.getString(1));
                dstLine.append(srcLine.getInt(2));
                dstLines.append(dstLine);
            }

            PDInst tl = new PDInst(ClassDef.classDefs[tlIndex], null);
            tl.initMembers();
            tl.vArr[TL_T] = 0.0;
            tl.vArr[TL_TRATE] = 1.0;
            tl.vArr[TL_FRAMES] = dstLines;
            RETURN(tl);
        }
        /// <summary>
        /// Entry bIdx of timeline B supplies the single frame merged into every frame of timeline
        /// A.
        /// </summary>
        public static void Res_createCompTLAndTLSingle() {
            // Grab arguments from the stack
            PDInst tlA = GET_R1().asInst(), tlB = GET_R2().asInst();
            int bIdx = GET_I3(), bX = GET_I4(), bY = GET_I5();

            PDList srcLines = tlA.vArr[TL_FRAMES] as PDList;
            PDList srcLinesB = tlB.vArr[TL_FRAMES] as PDList;

            PDList dstLines = new PDList();

            for (int i = 0; i < srcLines.len; i++) {
                PDList srcLine = srcLines.getList(i);
                PDList srcLine2 = srcLinesB.getList(bIdx);
                PDInst dstAF = internalCreateCompAFrame(srcLine.getInst(0), srcLine2.getInst(0), bX, bY);
                PDList dstLine = new PDList();
                dstLine.append(dstAF);
                dstLine.append(srcLine.getString(1));
                dstLine.append(srcLine.getInt(2));
                dstLines.append(dstLine);
            }

            PDInst tl = new PDInst(ClassDef.classDefs[tlIndex], null);
            tl.initMembers();
            tl.vArr[TL_T] = 0.0;
            tl.vArr[TL_TRATE] = 1.0;
            tl.vArr[TL_FRAMES] = dstLines;
            RETURN(tl);
        }

        /// <summary>
        /// Reads the instance member whose name matches the string; an unknown name returns null.
        /// </summary>
        public static void Res_getReflected() {
            // Grab arguments from the stack
            PDInst val = GET_R1().asInst();
            string name = GET_S2();

            int index = val.indexFor(name);
            if (index != -1) {
                Statement.rValue.setAny(val.vArr[index]);
            } else {
                Statement.rValue.setNull();
            }
        }

        /// <summary>
        /// An unknown member name is ignored without any error.
        /// </summary>
        public static void Res_setReflected() {
            // Grab arguments from the stack
            PDInst val = GET_R1().asInst();
            string name = GET_S2();
            Register value = GET_R3();

            int index = val.indexFor(name);
            if (index != -1) {
                // The register holds every value, int, float or string too, in its object field.
                val.vArr[index] = value.o;
            }
        }

        /// <summary>
        /// Turns the string into a token and looks for a global function with that name in any
        /// namespace, returning what the lookup gives.
        /// </summary>
        public static void Res_getReflectedGlobalFunc() {
            // Grab Arguments
            string resKey = GET_S1();
            RETURN(Statement.getFuncFromTokenAnyNS(KW.tokenFromStr(resKey)));
        }

        /// <summary>
        /// Binds each script name, given as namespace and function name, to its handler; the ByID
        /// names reach the same code as the ByName ones, and calcCrudeHitBox is registered under
        /// Res as "AFrame.calcCrudeHitBox".
        /// </summary>
        public static void initDOMResFuncs() {
            Statement.registerBIHandler("DOM", "getSubElementByName", DOM_getSubElementByName);
            Statement.registerBIHandler("DOM", "getSubElementByID", DOM_getSubElementByID);

            Statement.registerBIHandler("DOM", "getSubElementsByName", DOM_getSubElementsByName);
            Statement.registerBIHandler("DOM", "getSubElementsByID", DOM_getSubElementsByID);

            Statement.registerBIHandler("DOM", "getText", DOM_getText);
            Statement.registerBIHandler("DOM", "setText", DOM_setText);
            Statement.registerBIHandler("DOM", "getVal", DOM_getVal);
            Statement.registerBIHandler("DOM", "setVal", DOM_setVal);
            Statement.registerBIHandler("DOM", "setChangeCallback", DOM_setChangeCallback);

            Statement.registerBIHandler("Res", "setCurDir", Res_setCurDir);
            Statement.registerBIHandler("Res", "getCurDir", Res_getCurDir);

            Statement.registerBIHandler("Res", "loadFromZip", Res_loadFromZip);
            Statement.registerBIHandler("Res", "loadImage", Res_loadImage);
            Statement.registerBIHandler("Res", "loadAudio", Res_loadAudio);
            Statement.registerBIHandler("Res", "loadPalette", Res_loadPalette);
            Statement.registerBIHandler("Res", "loadJSON", Res_loadJSON);
            Statement.registerBIHandler("Res", "loadINI", Res_loadINI);
            Statement.registerBIHandler("Res", "loadGrid", Res_loadGrid);
            Statement.registerBIHandler("Res", "loadRichText", Res_loadRichText);
            Statement.registerBIHandler("Res", "loadText", Res_loadText);
            Statement.registerBIHandler("Res", "AFrame.calcCrudeHitBox", Res_calcCrudeHitBox);
            Statement.registerBIHandler("Res", "loadSpriteSheet", Res_loadSpriteSheet);

            Statement.registerBIHandler("Res", "addString", Res_addString);

            Statement.registerBIHandler("Res", "get", Res_get);
            Statement.registerBIHandler("Res", "getAFrame", Res_getAFrame);
            Statement.registerBIHandler("Res", "getTimeLine", Res_getTimeLine);

            Statement.registerBIHandler("Res", "createCompAFrame", Res_createCompAFrame);
            Statement.registerBIHandler("Res", "createCompAFrameFromNames", Res_createCompAFrameFromNames);
            Statement.registerBIHandler("Res", "createCompTimeLine", Res_createCompTimeLine);
            Statement.registerBIHandler("Res", "createCompTimeLineFromNames", Res_createCompTimeLineFromNames);
            Statement.registerBIHandler("Res", "createCompTLAndAF", Res_createCompTLAndAF);
            Statement.registerBIHandler("Res", "createCompTLAndTLSingle", Res_createCompTLAndTLSingle);

            Statement.registerBIHandler("Res", "getReflected", Res_getReflected);
            Statement.registerBIHandler("Res", "setReflected", Res_setReflected);

            Statement.registerBIHandler("Res", "getReflectedGlobalFunc", Res_getReflectedGlobalFunc);
        }
    }
}
