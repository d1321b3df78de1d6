/*
 * Checks the script language end to end: each test writes a script, runs it through Script.run as
 * the program would, and compares the captured console output and, where taken, the exit code.
 * Scripts hold only declarations at top level and start in main. Printed values are separated by
 * spaces, booleans print as 1 or 0, and lists print as "[ a,b]". Error cases check that the
 * message ends with the file name, the line and the text, and that the run returns 1.
 */
using Xunit;

public class LanguageTests
{
    [Fact]
    public void ArithmeticLoopsSwitchAndDefaults()
    {
        // The while loop adds only odd i: 1+3+5+7 = 16. Continue skips 8, and 9 ends the loop
        // through break. Floor division and modulo round toward negative infinity, so -7 // 2 is
        // -4 and -7 % 3 is 2, while 7 / 2 gives 3.5. range(1, 7, 2) yields 1, 3 and 5, so the
        // global count ends at 9.
        string output = Script.run(@"
count = 0

def fact(n):
    if n <= 1:
        return 1
    return n * fact(n - 1)

def greet(who, punct=""!"", times=2):
    return (who + punct) * times

def kind(x):
    switch x:
        case 1, 2:
            return ""small""
        case 3:
            return ""three""
        default:
            return ""big""

def main():
    global count
    total = 0
    i = 0
    while i < 10:
        i += 1
        if i % 2 == 0:
            continue
        if i > 7:
            break
        total += i
    print(total, fact(10), 7 // 2, 7 / 2, -7 // 2, -7 % 3, 2 ** 10)
    print(1.5 * 2.25, 10 - 0.5, ""ab"" + ""cd"", ""xy"" * 3)
    for k in range(1, 7, 2):
        count += k
    print(count, greet(""hi""), greet(""yo"", ""?"", 1), kind(2), kind(3), kind(9))
");
        // greet("hi") uses both defaults: ("hi" + "!") * 2 gives hi!hi!. kind matches 2 in the
        // two-value case, and 9 falls through to default.
        Assert.Equal("16 3628800 3 3.5 -4 2 1024\n3.375 9.5 abcd xyxyxy\n9 hi!hi! yo? small three big\n", output);
    }

    [Fact]
    public void RangeKeptInAGlobalOrMember()
    {
        // A range stored in a global or an attribute keeps its start, stop and step. It prints as
        // <range start:stop:step> and can still be iterated and measured with len.
        string output = Script.run(@"
r = None

class C:
    def __init__(self):
        self.r = range(2, 5)

def main():
    global r
    r = range(2, 5)
    print(r, C().r, len(C().r))
    for i in r:
        print(i)
");
        Assert.Equal("<range 2:5:1> <range 2:5:1> 3\n2\n3\n4\n", output);
    }

    [Fact]
    public void StrListAndDictMethods()
    {
        // After strip, s is "Hello World" with 11 characters, and s[::-2] reads indices 10, 8, 6,
        // 4, 2, 0 to give drWolH. The list goes from [3,1,2] to [3,1,2,5] to [9,3,1,2,5], sorts to
        // [1,2,3,5,9] and loses 9. That leaves four items, with 5 at index 3.
        string output = Script.run(@"
def main():
    s = ""  Hello World  "".strip()
    print(s[0], s[-1], s[1:5], s[::-2], len(s), s.lower(), s.upper(), s.find(""World""), s.count(""o""))
    print(""-"".join(s.split("" "")), s.replace(""l"", ""L"", 2), s.startswith(""He""), s.isdigit(), ""abcabc"".rfind(""a"", 0, 3))
    print(""a,b,c"".split("","", 1)[1])
    l = [3, 1, 2]
    l.append(5)
    l.insert(0, 9)
    l.sort()
    l.remove(9)
    f = [2.7, 2, 1.5, 3]
    f.sort()
    print(len(l), l[0], l[-1], l.index(5), l.count(2), 2 in l, 9 in l, f)
    d = {""a"": 1, ""b"": 2}
    d[""c""] = 3
    d.update({""e"": 5})
    print(d[""c""], len(d), d.get(""z"", 0), d.has_key(""e""), len(d.keys()))
");
        // replace with a count of 2 changes only the first two l's. rfind searches only indices 0
        // to 2 of abcabc, so it finds 0.
        Assert.Equal("H d ello drWolH 11 hello world HELLO WORLD 6 2\nHello-World HeLLo World 1 0 0\nb,c\n4 1 5 3 1 1 0 [ 1.5,2,2.7,3]\n3 4 0 1 4\n", output);
    }

    [Fact]
    public void FileWrittenReadBackAndSeeked()
    {
        // Backslashes become slashes so the path can sit inside a script string literal, where a
        // backslash starts an escape such as \n.
        string path = System.IO.Path.Combine(Script.dir, "out.txt").Replace("\\", "/");
        // The file holds the 11 characters of "hello file\n", so read(5) leaves the position at 5.
        // seek(-5, 2) moves to 5 before the end, so read(-1) returns "file\n" and print adds a
        // second newline. Mode a+ appends "!" after that newline and still reads from the start.
        string output = Script.run(@"
def main():
    f = open(""" + path + @""", ""w+"")
    f.write(""hello file\n"")
    f.seek(0, 0)
    print(f.read(5), f.tell())
    f.seek(-5, 2)
    print(f.read(-1))
    f.close()
    g = open(""" + path + @""")
    print(g.read(3))
    g.close()
    a = open(""" + path + @""", ""a+"")
    a.write(""!"")
    a.seek(0, 0)
    print(a.read())
");
        Assert.Equal("hello 5\nfile\n\nhel\nhello file\n!\n", output);
    }

    [Fact]
    public void MathOsAndStructModules()
    {
        string dir = Script.dir.Replace("\\", "/");
        // math.log(8, 2) is 3 and math.fmod(5, 3) is 2. os.stat must report the modification time
        // just set by os.utime. 420 is even, so the mode's lowest bit is 0. With "<" no padding is
        // added, so "<hI" packs 2 + 4 = 6 bytes, and "2s" keeps only ab of abcd.
        string output = Script.run(@"
import math
import os
import struct

def main():
    print(math.sqrt(2.25), math.floor(2.7), math.log(8, 2), math.factorial(5), math.atan2(0, 1), math.fmod(5, 3), math.erf(0.5))
    print(os.path.join(""a"", ""b""), os.path.basename(""x/y.txt""), os.path.split(""x/y.txt"")[0])
    print(os.path.isdir(os.getcwd()), os.getenv(""SELVATEC_UNSET"", ""dflt""))
    os.utime(""" + dir + @""", [1000000000, 1000000000])
    print(os.stat(""" + dir + @""")[""st_mtime""])
    open(""" + dir + @"/mode.txt"", ""w"").close()
    os.chmod(""" + dir + @"/mode.txt"", 420)
    print(os.stat(""" + dir + @"/mode.txt"")[""st_mode""] & 1)
    s = struct.packItems(""<hI"", [258, 65536])
    print(len(s), struct.calcsize(""<hI""), struct.unpack(""<hI"", s)[1], struct.calcsize(""10h""))
    print(struct.unpack(""Hb"", struct.packItems(""Hb"", [65535, -1])), struct.unpack(""2sh"", struct.packItems(""2sh"", [""abcd"", 1])))
");
        // Backslashes in the output become slashes, so the joined path compares the same whatever
        // separator the platform uses.
        Assert.Equal("1.5 2 3 120 0 2 0.52049987781304\na/b y.txt x\n1 dflt\n1000000000\n0\n6 6 65536 20\n[ 65535,-1] [ ab,1]\n", output.Replace('\\', '/'));
    }

    [Fact]
    public void SysExitEndsWithItsCode()
    {
        string output;
        // sys.exit ends the script at once: the run returns its argument and nothing after it
        // prints.
        int code = Script.run("import sys\n\ndef main():\n    print(\"bye\")\n    sys.exit(3)\n    print(\"not reached\")\n", out output);
        Assert.Equal(3, code);
        Assert.Equal("bye\n", output);
    }

    [Fact]
    public void SyntaxErrorReportsFileLineAndMessage()
    {
        string output;
        int code = Script.run("def main():\n    x = 1\n    y = (x +\n", out output);
        Assert.Equal(1, code);
        Assert.EndsWith("main.pd, line 3: Mismatched enclosure symbols\n", output);
        Script.run("def main()\n    pass\n", out output);
        Assert.EndsWith("main.pd, line 1: Statement syntax error\n", output);
    }

    [Fact]
    public void IndexPastTheEndStopsTheScript()
    {
        string output;
        // A runtime error prints the script's full path and line and stops the script before
        // "after". It also makes the run return 1.
        int code = Script.run("def main():\n    l = [1, 2]\n    print(\"before\")\n    print(l[2])\n    print(\"after\")\n", out output);
        Assert.Equal(1, code);
        Assert.Equal("before\n" + System.IO.Path.Combine(Script.dir, "main.pd") + ", line 4: Index out of range\n", output);
    }

    [Fact]
    public void TopLevelHoldsDeclarationsOnly()
    {
        string output;
        // Top level rejects this assignment and also a bare call. A break with no enclosing loop
        // is rejected too.
        Assert.Equal(1, Script.run("x = [1]\n\ndef main():\n    pass\n", out output));
        Assert.EndsWith("line 1: Assignment not allowed outside function body\n", output);
        Script.run("print(1)\n", out output);
        Assert.EndsWith("line 1: Statement invalid outside function definition\n", output);
        Script.run("def main():\n    break\n", out output);
        Assert.EndsWith("line 2: No valid control block for break statement\n", output);
    }

    [Fact]
    public void CallsCheckTheirArgumentCount()
    {
        string output;
        Assert.Equal(1, Script.run("def f(a, b=2):\n    return a + b\n\ndef main():\n    print(f(1), f(1, 5))\n    f()\n", out output));
        Assert.EndsWith("3 6\n" + System.IO.Path.Combine(Script.dir, "main.pd") + ", line 6: Incorrect number of function arguments\n", output);
    }

    [Fact]
    public void SlicesShortCircuitsAndOperatorErrors()
    {
        // s[4:1:-1] walks 4, 3, 2 and gives edc, while l[-9:2] clamps the start to 0 and gives [1,
        // 2]. Of the three and/or lines, only 1 and bump() evaluates its right side, so calls ends
        // at 1. Each try then checks which exception type a bad operation raises.
        string output = Script.run(@"
calls = 0

def bump():
    global calls
    calls += 1
    return 1

def main():
    s = ""abcdef""
    l = [1, 2, 3, 4, 5]
    print(s[1:5:2], s[-2:], s[::-2], s[4:1:-1], len(l[1:-1]), l[::-1][0], l[-9:2][1], ""cd"" in s, 3 in l)
    x = 0 and bump()
    y = 1 or bump()
    z = 1 and bump()
    print(x, y, z, calls)
    try:
        x = ""a"" + 1
    except OperationError:
        print(""undefined operator"")
    try:
        x = 1 // 0
    except OperationError:
        print(""division by zero"")
    try:
        x = {""a"": 1}[1]
    except TypeError:
        print(""key must be a string"")
    try:
        x = l[""x""]
    except TypeError:
        print(""index must be an int"")
    try:
        x = len(5)
    except TypeError:
        print(""no length"")
    try:
        x = {1: 2}
    except TypeError:
        print(""string keys only"")
");
        Assert.Equal("bd ef fdb edc 3 5 2 1 1\n0 1 1 1\nundefined operator\ndivision by zero\nkey must be a string\nindex must be an int\nno length\nstring keys only\n", output);
    }
}
