/*
 * Flag set for platform invoke. The character set and the calling convention are small numbers
 * stored under CharSetMask and CallConventionMask, while the other members are single bits.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Options of platform invoke (P/Invoke).
    /// </summary>
    [Flags]
    public enum PInvokeAttributes
    {
        None = 0x0000,
        NoMangle = 0x0001, // PInvokeLoadOptions.NoDllNameMangling
        CharSetMask = 0x0006, // PInvokeLoadOptions.DllCharSetMask
        /// <summary>
        /// Equals None, so an unspecified character set shows only as (value &amp; CharSetMask) ==
        /// 0.
        /// </summary>
        CharSetNotSpec = 0x0000, // PInvokeLoadOptions.DllCharSetNotSpec
        CharSetAnsi = 0x0002, // PInvokeLoadOptions.DllCharSetAnsi 
        CharSetUnicode = 0x0004, // PInvokeLoadOptions.DllCharSetUnicode
        /// <summary>
        /// Auto (0x6) contains both the Ansi and Unicode bits, so a HasFlag test for Ansi also
        /// succeeds for Auto; compare the masked value instead.
        /// </summary>
        CharSetAuto = CharSetAnsi | CharSetUnicode, // PInvokeLoadOptions.DllCharSetAuto
        SupportsLastError = 0x0040, // PInvokeLoadOptions.DllSupportsLastError 
        BestFitDisabled = 0x0020, //  PInvokeAttributes.NoBestFit 
        BestFitEnabled = 0x0010, //  PInvokeAttributes.BestFitMapping  
        ThrowOnUnmappableCharEnabled = 0x1000, //  PInvokeAttributes.ThrowOnUnmappableChar

        // Calling convention 
        CallConventionMask = 0x0700, // PInvokeLoadOptions.DllCallConventionMask 
        CallConventionWinApi = 0x0100, // PInvokeLoadOptions.DllCallConventionWinApi 
        CallConventionCdecl = 0x0200,  // PInvokeLoadOptions.DllCallConventionCdecl 
        /// <summary>
        /// StdCall (0x0300) is WinApi | Cdecl bitwise, so match on the masked value; for example
        /// 0x0342 &amp; 0x0700 gives 0x0300.
        /// </summary>
        CallConventionStdCall = 0x0300, // PInvokeLoadOptions.DllCallConventionStdCall 
        CallConventionThisCall = 0x0400, // PInvokeLoadOptions.DllCallConventionThisCal
        CallConventionFastCall = 0x0500, // PInvokeLoadOptions.DllCallConventionFast 
    }
}
