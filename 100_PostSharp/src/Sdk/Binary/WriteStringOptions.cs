/*
 * Bit flags that control how a string is written. The values are powers of two so they combine;
 * for example, DoubleQuoted | LineBreak equals 12.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using System.Security.Cryptography;
using PostSharp.Sdk.Binary.NativeStructures;

namespace PostSharp.Sdk.Binary
{
    [Flags]
    internal enum WriteStringOptions
    {
        /// <summary>
        /// None (0) leaves every option off.
        /// </summary>
        None = 0,
        IgnoreByteArray = 1,
        IgnoreEscapeQuestionMark = 2,
        LineBreak = 4,
        DoubleQuoted = 8,
    }
}
