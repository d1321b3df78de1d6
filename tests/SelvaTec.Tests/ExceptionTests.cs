/*
 * Runs scripts that raise errors. Built-in errors are caught by name, and finally runs on normal
 * exit, error, return, break and continue. A raised error crosses a function call, and sys.exit
 * passes any except.
 */
using Xunit;

public class ExceptionTests
{
    /// <summary>
    /// Wraps body in a try whose except names kind, so the result is "caught\non\n" when kind
    /// matches and the error message otherwise.
    /// </summary>
    static string caught(string body, string kind)
    {
        return Script.run("def main():\n    try:\n        " + body + "\n    except " + kind + ":\n        print(\"caught\")\n    print(\"on\")\n");
    }

    [Fact]
    public void IndexErrorCaught() { Assert.Equal("caught\non\n", caught("print([1, 2][5])", "IndexError")); }

    [Fact]
    public void KeyErrorCaught() { Assert.Equal("caught\non\n", caught("print({\"a\": 1}[\"z\"])", "KeyError")); }

    [Fact]
    public void TypeErrorFromABuiltInCaught()
    {
        Assert.Equal("caught\non\n", caught("print(\"x\".startswith(5))", "TypeError"));
        // An except KeyError does not catch the TypeError, so the script stops with its message.
        Assert.EndsWith("Invalid type\n", caught("print(\"x\".startswith(5))", "KeyError"));
    }

    [Fact]
    public void FinallyRunsOnBothPaths()
    {
        string output = Script.run(@"
def main():
    try:
        print(""body"")
    finally:
        print(""finally 1"")
    try:
        try:
            x = [][0]
        finally:
            print(""finally 2"")
    except Exception:
        print(""caught"")
    for i in range(3):
        try:
            if i == 1:
                break
        except Exception:
            pass
    try:
        raise IOError
    except IOError:
        print(""loop left at"", i)
");
        Assert.Equal("body\nfinally 1\nfinally 2\ncaught\nloop left at 1\n", output);
    }

    [Fact]
    public void FinallyRunsOnReturnBreakAndContinue()
    {
        string output = Script.run(@"
def f():
    try:
        return ""x""
    finally:
        print(""fin"")

def g():
    try:
        x = [][3]
    except IndexError:
        return ""from except""
    finally:
        print(""fin g"")

def main():
    print(f())
    for i in range(3):
        try:
            if i == 0:
                continue
            if i == 1:
                break
        finally:
            print(""loop"", i)
    print(g())
");
        // f's finally prints before its returned value is printed, and both continue and break
        // pass through the loop's finally.
        Assert.Equal("fin\nx\nloop 0\nloop 1\nfin g\nfrom except\n", output);
    }

    [Fact]
    public void ErrorPassingAFinallyReportsItsOwnLine()
    {
        string output;
        Assert.Equal(1, Script.run("def main():\n    a = [1]\n    try:\n        x = a[9]\n    finally:\n        print(\"f\")\n", out output));
        Assert.EndsWith("main.pd, line 4: Index out of range\n", output);
    }

    [Fact]
    public void RaisedExceptionCaughtInTheCaller()
    {
        string output;
        int code = Script.run(@"
def check(n):
    if n > 1:
        raise KeyError(""too big"")
    return n

def main():
    try:
        check(5)
        print(""not reached"")
    except KeyError:
        print(""caught in caller"")
    check(7)
", out output);
        Assert.Equal(1, code);
        Assert.EndsWith("caught in caller\n" + System.IO.Path.Combine(Script.dir, "main.pd") + ", line 4: KeyError: too big\n", output);
    }

    [Fact]
    public void SysExitCannotBeCaught()
    {
        string output;
        int code = Script.run("import sys\n\ndef main():\n    try:\n        sys.exit(4)\n    except Exception:\n        print(\"caught\")\n    print(\"on\")\n", out output);
        Assert.Equal(4, code);
        // Exit code 4 comes through from sys.exit, and nothing is printed, so neither the except
        // nor the later print ran.
        Assert.Equal("", output);
    }
}
