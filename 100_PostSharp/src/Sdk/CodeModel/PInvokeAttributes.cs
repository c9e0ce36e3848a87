/*
 * Flags describing a platform-invoke mapping: name mangling, character set, last-error, best-fit
 * and calling convention.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum PInvokeAttributes
    {
        None = 0,
        NoMangle = 1,

        /// <summary>
        /// Compare (value &amp; CharSetMask) against a constant; CharSetNotSpec is zero, so HasFlag
        /// with it is true for every value.
        /// </summary>
        CharSetMask = 6,
        CharSetNotSpec = 0,
        CharSetAnsi = 2,
        CharSetUnicode = 4,
        CharSetAuto = 6,

        SupportsLastError = 0x0040,

        BestFitDisabled = 0x0020,
        BestFitEnabled = 0x0010,
        ThrowOnUnmappableCharEnabled = 0x1000,

        /// <summary>
        /// Equals 0x0700; for example, (value &amp; CallConventionMask) == 0x0200 selects Cdecl.
        /// </summary>
        CallConventionMask = 0x0700 | 0x0100,
        CallConventionWinApi = 0x0100,
        CallConventionCdecl = 0x0200,
        CallConventionStdCall = 0x0300,
        CallConventionThisCall = 0x0400,
        CallConventionFastCall = 0x0500
    }
}
