/*
 * Checks two core pieces without running a script: the JSON parser, which returns null on a
 * trailing comma, an unclosed list or trailing text, and the built-in call path. Tests run one at
 * a time because they share the static Statement stack and sp.
 */
using SelteTec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    [Fact]
    public void ParseJSONReadsValuesAndRefusesBadSyntax()
    {
        PDDict d = (PDDict)JSON.parseJSON("{\"level\": 1, \"speeds\": [1.5, 2], \"boss\": null, \"name\": \"a\\\"b\"}");
        Assert.Equal(1, d.d["level"]);
        PDList speeds = (PDList)d.d["speeds"];
        Assert.Equal(1.5, speeds.getValue(0));
        Assert.Equal(2, speeds.getValue(1));
        Assert.Null(d.d["boss"]);
        Assert.Equal("a\"b", d.d["name"]);
        Assert.Null(JSON.parseJSON("{\"level\": 1,}"));
        Assert.Null(JSON.parseJSON("[1, 2"));
        Assert.Null(JSON.parseJSON("{\"a\": 1} x"));
    }

    [Fact]
    public void RegisteredHandlerReadsStackAndWritesRValue()
    {
        STD.initStdPDLibFuncs();
        // Arguments start at sp + 1, so math.dist reads 3 and 4 from slots 11 and 12 and gives
        // 5.0.
        Statement.sp = 10;
        Statement.stack[11].setInt(3);
        Statement.stack[12].setFloat(4.0);
        Assert.True(Statement.callBIHandler("math", "dist"));
        Assert.Equal(5.0, Statement.rValue.f);
        Assert.False(Statement.callBIHandler("math", "nosuch"));
    }
}
