/*
 * Loads each kind of resource file from the test data folder through the Res module and checks
 * what the script reads back. res points Res at that folder and then runs its body inside main, so
 * the body's lines need four spaces of indent. Failed loads are checked by the message at the end
 * of the output. Later tests cover sprite-sheet drawing, reflection, and Windows Forms controls
 * read and changed through the DOM module.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LanreLio;
using Xunit;

public class ResTests
{
    /// <summary>
    /// Backslashes become slashes so the path can go into a script string literal, where a
    /// backslash starts an escape. The path ends with a slash.
    /// </summary>
    public static string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data").Replace("\\", "/") + "/";

    static string res(string body)
    {
        return Script.run("import GUI\nimport Res\n\ndef main():\n    Res.setCurDir(\"" + data + "\")\n" + body);
    }

    [Fact]
    public void ImageLoadedOrItsErrorReported()
    {
        Assert.Equal("1\n", res("    Res.loadImage(\"hero.png\", \"hero\")\n    print(Res.get(\"hero\") != None)\n"));
        Assert.EndsWith("Image format invalid\n", res("    Res.loadImage(\"nothing.png\", \"none\")\n"));
    }

    [Fact]
    public void SpriteSheetGivesSpritesFramesTimeLinesAndFonts()
    {
        // The sheet finds its image through the "img_" prefix, which is why hero.png is stored as
        // img_hero.png. The sprites, frames and time lines read here carry the "hero_" prefix.
        string output = res(@"
    Res.loadImage(""hero.png"", ""img_hero.png"")
    Res.loadSpriteSheet(""hero.sps"", ""hero_"", ""img_"")
    s = Res.get(""hero_SWORD"")
    print(s.WIDTH, s.HEIGHT, s.HX, s.HY, s.HW, s.HH, s.UW)
    a = Res.getAFrame(""hero_HERO_ATTACK"")
    a.calcCrudeHitBox()
    print(a.NAME, len(a.DEFS), a.HX, a.HY, a.HW, a.HH)
    t = Res.getTimeLine(""hero_HERO_IDLE"")
    print(len(t.FRAMES), len(Res.createCompAFrame(a, Res.getAFrame(""hero_HERO_STAND""), 5, 5).DEFS), len(Res.getTimeLine(""hero_HERO_FADE"").FRAMES))
    GUI.setCanvas({})
    GUI.startDrawing()
    GUI.drawUnscaledImage(s, 10, 10)
    GUI.drawScaledImage(s, 10, 10, 2.0, 2.0)
    GUI.drawRotatedImage(s, 10, 10, 1.0, 1.0, 0.5)
    GUI.setFont(Res.get(""hero_FONT8""))
    GUI.drawText(""HI"", 5, 5, 1.0, 1.0, 0xFFFFFF)
    print(GUI.getTextDims(""HI"", 1.0, 1.0)[0])
    d = GUI.Disp()
    d.TL = t
    d.draw()
    print(d.hitBoxTestTLIso(d))
    GUI.endDrawing(1)
");
        Assert.Equal("16 16 0 6 16 4 16\nHERO_ATTACK 2 -32 -71 52 53\n3 3 2\n16\n1\n", output);
        Assert.Equal(6, GUI.totalSprites); // three images, two glyphs and the Disp's frame
        // A malformed sheet fails with its own message.
        Assert.EndsWith("Sprite sheet format invalid\n", res("    Res.loadSpriteSheet(\"bad.sps\", \"b_\", \"b_\")\n"));
    }

    [Fact]
    public void AudioLoadedAsAnInstrument()
    {
        Assert.Equal("1 1\n", res("    Res.loadAudio(\"tone.wav\", \"\", \"tone\")\n    Res.loadAudio(\"list.wav\", \"\", \"list\")\n    print(Res.get(\"tone\") != None, Res.get(\"list\") != None)\n"));
        Assert.EndsWith("Audio format invalid\n", res("    Res.loadAudio(\"nothing.wav\", \"\", \"x\")\n"));
        // Unlike the format error above, a file without its data chunk raises IOError, and the
        // script catches it.
        Assert.Equal("caught\n", res("    try:\n        Res.loadAudio(\"nodata.wav\", \"\", \"cut\")\n    except IOError:\n        print(\"caught\")\n"));
    }

    [Fact]
    public void PaletteReadAsFloats()
    {
        // The palette comes back as a flat list of 16 numbers for its 4 entries.
        Assert.Equal("16 0 1 0\n", res("    Res.loadPalette(\"p.pal\", 4, 255, [0, 1, 2, -1], 1, \"pal\")\n    p = Res.get(\"pal\")\n    print(len(p), p[0], p[4], p[5])\n"));
    }

    [Fact]
    public void JsonLoadedAndBadSyntaxReported()
    {
        // JSON null arrives as None, and numbers keep their int or float form.
        Assert.Equal("1 1.5 cave 1\n", res("    Res.loadJSON(\"data.json\", \"j\")\n    j = Res.get(\"j\")\n    print(j[\"level\"], j[\"speeds\"][0], j[\"name\"], j[\"boss\"] == None)\n"));
        Assert.EndsWith("JSON parse error\n", res("    Res.loadJSON(\"bad.json\", \"b\")\n"));
    }

    [Fact]
    public void IniSectionsPrefixTheirKeys()
    {
        // Keys inside an INI section are read back with the section name and a dot in front.
        Assert.Equal("Demo 640\n", res("    Res.loadINI(\"conf.ini\", \"i\")\n    i = Res.get(\"i\")\n    print(i[\"title\"], i[\"Video.w\"])\n"));
    }

    [Fact]
    public void GridsFromBinaryAndText()
    {
        // The binary grid yields 3 rows. The text grid is split on commas and CRLF and comes back
        // as a dict holding the table, its column headers and a name.
        Assert.Equal("3 11\n7 tile Level 1\n", res(@"
    Res.loadGrid(""m.bin"", 1, None, None, 4, -1, 0, ""b"")
    b = Res.get(""b"")
    print(len(b), b[2][3])
    Res.loadGrid(""m.csv"", -1, "","", ""\r\n"", -1, -1, 1, ""c"")
    c = Res.get(""c"")
    print(c[""table""][1][2], c[""colHeaders""][2], c[""name""])
"));
    }

    [Fact]
    public void TextAndRichTextReadWhole()
    {
        Assert.Equal("hello text {\\rtf1 Hi}\n", res("    Res.loadText(\"note.txt\", \"t\")\n    Res.loadRichText(\"note.rtf\", \"r\")\n    print(Res.get(\"t\"), Res.get(\"r\"))\n"));
    }

    [Fact]
    public void ZipLoadsEveryKindWithItsPrefix()
    {
        // Archive members of several kinds come back under the p_ prefix: images, sprite sheet
        // parts, JSON and audio.
        Assert.Equal("1 32 1 1 1 1\n", res(@"
    Res.loadFromZip(""pack.zip"", ""p_"")
    print(Res.get(""p_hero.png"") != None, Res.get(""p_STAND"").WIDTH, Res.getTimeLine(""p_HERO_IDLE"") != None, Res.get(""p_data.json"")[""level""], Res.get(""p_hero.jpeg"") != None, Res.get(""p_list.wav"") != None)
"));
        // A file that is not a ZIP archive fails with its own message.
        Assert.EndsWith("ZIP archive invalid\n", res("    Res.loadFromZip(\"note.txt\", \"n_\")\n"));
    }

    [Fact]
    public void StringsAndReflection()
    {
        // setReflected and getReflected reach a Disp field by its name, and getReflectedGlobalFunc
        // returns a script function that can be called.
        Assert.Equal("hi there 3 9 7\n", Script.run(@"
import GUI
import Res

def seven():
    return 7

def main():
    Res.addString(""greet"", ""hi there"")
    d = GUI.Disp()
    d.X = 3
    Res.setReflected(d, ""Y"", 9)
    f = Res.getReflectedGlobalFunc(""seven"")
    print(Res.get(""greet""), Res.getReflected(d, ""X""), d.Y, f())
"));
    }

    [Fact]
    public void DomControlsReadSetAndCallBack()
    {
        // The form is never shown. Registering it with DOMRes lets the script find its controls by
        // name or ID.
        Form panel = new Form();
        panel.Controls.Add(new TextBox { Name = "nameBox", Text = "Bob" });
        ComboBox colors = new ComboBox { Name = "colorBox", DropDownStyle = ComboBoxStyle.DropDownList };
        colors.Items.AddRange(new object[] { "red", "green", "blue" });
        colors.SelectedIndex = 0;
        panel.Controls.Add(colors);
        panel.Controls.Add(new CheckBox { Name = "soundBox" });
        DOMRes.addFormRef(panel);
        // Clearing the check box callback with 0 and setting it again leaves one callback. So each
        // set call below prints exactly one changed line, and the check box's empty text gives the
        // double space.
        string output = Script.run(@"
import DOM
import GUI

def changed(ctrl, value):
    print(""changed"", DOM.getText(ctrl), value)

def main():
    t = DOM.getSubElementByName(""nameBox"")
    c = DOM.getSubElementByID(""colorBox"")
    k = DOM.getSubElementByName(""soundBox"")
    print(DOM.getText(t), DOM.getVal(c), DOM.getText(c), DOM.getVal(k), len(DOM.getSubElementsByName(""s"")))
    DOM.setChangeCallback(t, changed)
    DOM.setChangeCallback(c, changed)
    DOM.setChangeCallback(k, changed)
    DOM.setChangeCallback(k, 0)
    DOM.setChangeCallback(k, changed)
    DOM.setText(t, ""Ann"")
    DOM.setVal(c, 2)
    DOM.setVal(k, 1)
    GUI.startDrawing()
    GUI.endDrawing(1)
    print(DOM.getVal(t), DOM.getText(c), DOM.getVal(k))
");
        // The form is unregistered so later scripts do not see these controls.
        DOMRes.forms.Remove(panel);
        Assert.Equal("Bob 0 red 0 1\nchanged Ann Ann\nchanged blue 2\nchanged  1\nAnn blue 1\n", output);
    }
}
