/*
 * Keeps an integer count per opcode number in two pinned int arrays that are reached through raw
 * pointers. GetCountPointer picks the array and the slot, and GetCount and SetCount read and write
 * through that pointer. Dispose releases both pins and nulls the pointers, and the finalizer calls
 * Dispose if the caller never did.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.CodeModel;

internal sealed class OpCodeCounter : IDisposable
{
    private unsafe int* values1;
    private unsafe int* values2;

    private readonly GCHandle handle1;
    private readonly GCHandle handle2;

    /// <summary>
    /// Pinning keeps the arrays from being moved by the garbage collector, so the stored pointers
    /// stay valid until Dispose frees the handles.
    /// </summary>
    public unsafe OpCodeCounter()
    {
        int[] arr1 = new int[225];
        this.handle1 = GCHandle.Alloc(arr1, GCHandleType.Pinned);
        this.values1 = (int*) this.handle1.AddrOfPinnedObject();

        int[] arr2 = new int[31];
        this.handle2 = GCHandle.Alloc(arr2, GCHandleType.Pinned);
        this.values2 = (int*)this.handle2.AddrOfPinnedObject();
    }

    public unsafe int GetCount(OpCodeNumber opCode)
    {
        return *GetCountPointer(opCode);
    }

    public unsafe int * GetCountPointer(OpCodeNumber opCode)
    {
        // The low byte is the index; 0x25 equals its own low byte and maps to values1[0x25], while
        // 0x0102 gives index 2 but differs from it, so it maps to values2[2].
        int index = (int)opCode & 0xFF;

        if (((int)opCode) == index)
        {
            return this.values1 + index;
        }
        else
        {
            return this.values2 + index;
        }
    }

    public unsafe void SetCount(OpCodeNumber opCode, int value)
    {
        *this.GetCountPointer(opCode) = value;
    }

    #region IDisposable Members

    public void Dispose()
    {
        unsafe
        {
            // The null checks let Dispose run twice without freeing a handle twice.
            if (this.values1 != null)
            {
                this.handle1.Free();
                this.values1 = null;
            }

            if (this.values2 != null)
            {
                this.handle2.Free();
                this.values2 = null;
            }
        }

        GC.SuppressFinalize(this);
    }

    #endregion

    ~OpCodeCounter()
    {
        this.Dispose();
    }
}
