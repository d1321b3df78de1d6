// Stand-in for SharpDX.D3DCompiler, which calls the native shader compiler: it compiles nothing.
using System;

namespace SharpDX.D3DCompiler
{
    public class ShaderBytecode : IDisposable
    {
        public static ShaderBytecode Compile(string source, string entryPoint, string profile) { return new ShaderBytecode(); }
        public void Dispose() { }
    }

    public class ShaderSignature : IDisposable
    {
        public static ShaderSignature GetInputSignature(ShaderBytecode bytecode) { return new ShaderSignature(); }
        public void Dispose() { }
    }
}
