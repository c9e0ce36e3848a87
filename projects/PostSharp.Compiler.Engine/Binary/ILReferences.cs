using System;
using System.Globalization;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.CodeModel
{
    // The IL text forms of the operands and declarations of a method body (100's TextInstructionWriter writes them).

    public sealed partial class InstructionSequence
    {
        /// <summary>Writes the label of the sequence.</summary>
        internal void WriteILReference( ILWriter writer ) => writer.WriteLabelReference( this.Token );
    }

    public sealed partial class ParameterDeclaration
    {
        /// <summary>Writes the parameter as the operand of an argument instruction: its name, or its IL ordinal when it has none.</summary>
        internal void WriteILReference( ILWriter writer )
        {
            if ( !string.IsNullOrEmpty( this.Name ) )
            {
                writer.WriteQuotedString( this.Name );
            }
            else
            {
                MethodDefDeclaration method = this.DeclaringMethod;
                writer.WriteInteger( method != null && !method.IsStatic ? this.Ordinal + 1 : this.Ordinal );
            }
        }
    }

    public sealed partial class LocalVariableSymbol : IComparable<LocalVariableSymbol>
    {
        /// <summary>Writes the local variable as the operand of a local instruction (its ordinal).</summary>
        internal void WriteILReference( ILWriter writer ) => writer.WriteInteger( this.LocalVariable.Ordinal );

        /// <summary>Writes the declaration of the local variable in <c>.locals</c>: ordinal, type and name.</summary>
        internal void WriteILDefinition( ILWriter writer, GenericMap genericMap )
        {
            writer.WriteSymbol( '[' );
            writer.WriteInteger( this.LocalVariable.Ordinal );
            writer.WriteSymbol( ']' );
            ((ITypeSignatureInternal) this.LocalVariable.Type).WriteILReference( writer, genericMap, WriteTypeReferenceOptions.WriteTypeKind );

            if ( !string.IsNullOrEmpty( this.Name ) )
            {
                writer.WriteQuotedString( this.Name );
            }
        }

        /// <summary>Orders the symbols by the ordinal of their local variable.</summary>
        public int CompareTo( LocalVariableSymbol other )
            => other == null ? 1 : this.LocalVariable.Ordinal.CompareTo( other.LocalVariable.Ordinal );
    }

    public sealed partial class MethodBodyDeclaration
    {
        /// <summary>Gets the source document of a sequence point of the body's original symbols, or <c>null</c>.</summary>
        public ISourceDocument AnySymbolDocument
        {
            get
            {
                foreach ( SymbolSequencePoint sequencePoint in this.OriginalSymbolSequencePoints ?? Array.Empty<SymbolSequencePoint>() )
                {
                    if ( sequencePoint.SourceDocument != null )
                    {
                        return sequencePoint.SourceDocument;
                    }
                }

                return this.EntrySymbolSequencePoint?.SourceDocument ?? this.ExitSymbolSequencePoint?.SourceDocument;
            }
        }
    }
}
