/*
 * A 24-byte native value type whose copy and destruction are handed to NativeModule routines.
 * Copying zeroes the int fields at offsets 16 and 20, resets the destination storage, and then
 * assigns from the source.
 */
namespace std
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 24)]
    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal struct IntPtrLinkedList
    {
        [System.Runtime.CompilerServices.SpecialName]
        public unsafe static void CopyConstruct(IntPtrLinkedList* destination, IntPtrLinkedList* source)
        {
            *(int*)((byte*)destination + 16) = 0;
            *(int*)((byte*)destination + 20) = 0;
            NativeModule.ResetStorage(destination, false, 0u);
            NativeModule.AssignRange(destination, source, 0u, uint.MaxValue);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static unsafe void Destroy(IntPtrLinkedList* target)
        {
            // This is the same reset call as in CopyConstruct, but with the flag set to true
            // instead of false.
            NativeModule.ResetStorage(target, true, 0u);
        }
    }
}
