/*
 * Checks that a script compiled into a stored .pdc file prints the same output as its source. It
 * also checks that a stored file holding no program fails as a syntax error.
 */
using System.IO;
using Xunit;

public class StoredTests
{
    [Fact]
    public void StoredScriptRunsLikeItsSource()
    {
        // count goes from 3 to 4. Square(2).area() is 2 * 2 * 2.5 = 10, and Square.sides is read
        // from the class.
        string source = @"
greeting = ""hi""
scale = 2.5
count = 3

class Shape:
    def __init__(self, name):
        self.name = name
    def area(self):
        return 0
    def show(self):
        return self.name + "" "" + str(self.area())

class Square(Shape):
    sides = 4
    def __init__(self, side):
        Shape.__init__(self, ""square"")
        self.side = side
    def area(self):
        return self.side * self.side * scale

def label(text, sep="": "", times=1):
    return (greeting + sep + text) * times

def main():
    global count
    count += 1
    print(label(""x""), label(""y"", ""-"", 2), count, Square.sides)
    print(Square(2).show(), Shape(""blob"").show())
";
        string fromSource;
        Assert.Equal(0, Script.run(source, out fromSource));
        string compiled = Path.Combine(Script.dir, "main.pdc");
        // Compiles the main.pd that Script.run has just written.
        Assert.Equal(0, SelvaTec.Program.compile(Path.Combine(Script.dir, "main.pd"), compiled));
        Assert.Equal("hi: x hi-yhi-y 4 4\nsquare 10 blob 0\n", fromSource);
        string fromStored;
        Assert.Equal(0, Script.run(File.ReadAllText(compiled), out fromStored, "main.pdc"));
        Assert.Equal(fromSource, fromStored);
    }

    [Fact]
    public void StoredFileThatIsNoProgramIsAnError()
    {
        string output;
        Assert.Equal(1, Script.run("{\"main\":1,\"code\":[1,2]}", out output, "broken.pdc"));
        Assert.EndsWith("broken.pdc, line 1: Statement syntax error\n", output);
    }
}
