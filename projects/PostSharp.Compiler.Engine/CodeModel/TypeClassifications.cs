using System;

// 100 declares the classifications in Hosting/api.cs, a file kept out of the build (its other declarations stand in
// their own files).
namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum TypeClassifications
    {
        None = 0,

        // No classification found yet: where 100's TypeClassificationHelpers.Merge starts.
        Unknown = None,
        Interface = 2,
        Class = 4,
        Struct = 8,
        Enum = 16,
        Module = 32,
        Delegate = 64,
        Pointer = ManagedPointer | NativePointer,
        ManagedPointer = 128,
        NativePointer = 256,
        MethodPointer = 512,
        Array = 1024,
        Boxed = 2048,
        GenericTypeInstance = 4096,
        GenericParameter = 8192,
        Intrinsic = 16384,
        Signature = ManagedPointer | NativePointer | MethodPointer | Array | Boxed | GenericParameter | GenericTypeInstance | Intrinsic,
        ReferenceType = Interface | Class | Delegate | Array | Boxed,
        ValueType = Struct | Enum | ManagedPointer | NativePointer | MethodPointer,
        Any = Interface | Class | Struct | Enum | Delegate | Pointer | MethodPointer | Array | Boxed | GenericParameter | GenericTypeInstance | Intrinsic,
        NoAutoBoxing = 0x01000000,
        Flags = 0x01000000
    }
}
