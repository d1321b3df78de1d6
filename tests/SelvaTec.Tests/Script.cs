using System;
using System.IO;

/// <summary>
/// Runs a script the way the program does and returns its exit code and console output.
/// </summary>
static class Script
{
    public static string dir = Path.Combine(Path.GetTempPath(), "selvatec-tests");

    static Script()
    { // the program's INI goes here too
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    public static int run(string source, out string output, string name = "main.pd")
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, source.Replace("\r\n", "\n"));
        TextWriter saved = Console.Out;
        StringWriter w = new StringWriter();
        Console.SetOut(w);
        try
        {
            return SelvaTec.Program.runScript(path);
        }
        finally
        {
            Console.SetOut(saved);
            output = w.ToString();
        }
    }

    public static string run(string source)
    {
        string output;
        run(source, out output);
        return output;
    }
}
