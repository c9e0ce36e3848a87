/*
 * Built-in types. Values 1 to 18 match System.TypeCode (Object 1, Boolean 3, Int32 9, String 18),
 * with 2, 15, 16 and 17 unused, and values from 19 go beyond it.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    public enum IntrinsicType
    {
        Void = 0,

        Object = 1,
        Boolean = 3,
        Char = 4,
        SByte = 5,
        Byte = 6,
        Int16 = 7,
        UInt16 = 8,
        Int32 = 9,
        UInt32 = 10,
        Int64 = 11,
        UInt64 = 12,
        Single = 13,
        Double = 14,

        String = 18,

        IntPtr = 19, // System.IntPtr
        UIntPtr = 20, // System.UIntPtr
        NativeReal = 21,
        TypedReference = 22,

        Null = 23,
        Token = 24,
    }
}
