// Stand-in for SharpDX.D3DCompiler, which calls the native shader compiler: it keeps the source
// it is given and compiles nothing.
using System;

namespace SharpDX.D3DCompiler
{
    public class ShaderBytecode : IDisposable
    {
        public string Source;
        public static ShaderBytecode Compile(string source, string entryPoint, string profile) { return new ShaderBytecode { Source = source }; }
        public void Dispose() { }
    }

    public class ShaderSignature : IDisposable
    {
        public static ShaderSignature GetInputSignature(ShaderBytecode bytecode) { return new ShaderSignature(); }
        public void Dispose() { }
    }
}
