using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Backstage.Extensibility;
using PostSharp.Extensibility;
using PostSharp.Sdk.Annotations;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Binary.Metadata.TableReaders;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.CustomAttributes;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Binary.Metadata.Writers;
using PostSharp.Sdk.Utilities;
using Trace = PostSharp.Backstage.Diagnostics.Trace;
using System.Security.Cryptography;
using PostSharp.Sdk.Binary.NativeStructures;

namespace PostSharp.Sdk.Binary
{
    [Flags]
    internal enum WriteStringOptions
    {
        None = 0,
        IgnoreByteArray = 1,
        IgnoreEscapeQuestionMark = 2,
        LineBreak = 4,
        DoubleQuoted = 8,
    }
}
