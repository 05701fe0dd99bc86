using System.Runtime.InteropServices;

namespace AppCoreSpace
{
    /// <summary>The native TV record, opaque; NativeModule.WriteRecord fills it.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 672)]
    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.CompilerServices.NativeCppClass]
    public struct TVInfo
    {
    }
}
