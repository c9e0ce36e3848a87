/*
 * The spacing policy for a written symbol, as one of three levels: None, IfWord or Required.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.Binary
{
    internal enum SymbolSpacingKind { None, IfWord, Required }
}
