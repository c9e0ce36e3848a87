/*
 * Heuristics that decide which declarations the line count treats as compiler-generated. They rely
 * on CompilerGeneratedAttribute and, for fields, a name prefix. Fields, properties and events
 * inherit the verdict of their declaring type. A type is judged only by its own attribute, never
 * by its enclosing types.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeModel.Visitors;
using PostSharp.Sdk.Extensibility.Compilers;
using System;

namespace PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode
{
    internal static class SimpleCompilerGeneratedDetectionService
    {
        public static bool IsCompilerGenerated( TypeDefDeclaration typeDefDeclaration )
        {
            return HasCompilerGeneratedAttribute( typeDefDeclaration );
        }

        /// <summary>
        /// A field is treated as compiler-generated if its name starts with CS$ (ordinal
        /// comparison), its declaring type is compiler-generated, or it carries the attribute
        /// itself.
        /// </summary>
        public static bool IsCompilerGenerated( FieldDefDeclaration fieldDefDeclaration )
        {
            return fieldDefDeclaration.Name.StartsWith( @"CS$", StringComparison.Ordinal )
                || IsCompilerGenerated( fieldDefDeclaration.DeclaringType )
                || HasCompilerGeneratedAttribute( fieldDefDeclaration );
        }
        
        /// <summary>
        /// Matches the attribute by full type name, so any metadata declaration kind can be
        /// checked.
        /// </summary>
        public static bool HasCompilerGeneratedAttribute( MetadataDeclaration declaration )
            => declaration.CustomAttributes.GetOneByType( "System.Runtime.CompilerServices.CompilerGeneratedAttribute" ) != null;

        public static bool IsCompilerGenerated( PropertyDeclaration propertyDeclaration )
        {
            return IsCompilerGenerated( propertyDeclaration.DeclaringType )
                || HasCompilerGeneratedAttribute( propertyDeclaration );
        }

        public static bool IsCompilerGenerated( EventDeclaration eventDeclaration )
        {
            return IsCompilerGenerated( eventDeclaration.DeclaringType )
                || HasCompilerGeneratedAttribute( eventDeclaration );
        }
    }
}
