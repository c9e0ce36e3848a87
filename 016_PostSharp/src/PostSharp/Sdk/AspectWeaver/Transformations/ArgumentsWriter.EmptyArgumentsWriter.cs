/*
 * Handles methods that keep no parameters. The arguments object is the shared static
 * Arguments.Empty field, and EmitCreateArguments stores it into the cache storage. Because there
 * is nothing to read or write per parameter, loading or storing an argument throws
 * NotSupportedException.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    partial class ArgumentsWriter
    {
        /// <summary>
        /// An <see cref="ArgumentsWriter"/> that provides access to <see cref="Arguments.Empty"/>
        /// regardless of the number of original parameters. 
        /// </summary>
        private class EmptyArgumentsWriter : ArgumentsWriter
        {

            /// <summary>
            /// The type is the base Arguments class, with zero parameters and zero ignored first
            /// parameters.
            /// </summary>
            public EmptyArgumentsWriter( ILocalStorageProvider localStorageProvider, ModuleDeclaration module )
                : base( localStorageProvider, module.Cache.GetType( typeof( Arguments ) ), 0, 0 ) { }

            public override void EmitCreateArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
            {

                // As in the other writers, creation is only allowed before any load mode is set.
                if ( this.loadArgumentsKind != LoadArgumentsMode.None )
                    throw new InvalidOperationException();
                INamedType argumentsType = (INamedType) instructionWriter.MethodBody.Module.FindType( typeof( Arguments ) );
                ModuleDeclaration module = instructionWriter.MethodBody.Module;
                IField emptyField = module.FindField( argumentsType, "Empty" );

                this.StoreArguments( instructionWriter, 
                    iw =>
                        {
                            // Nothing is allocated; the one static instance is loaded and then
                            // stored by StoreArguments.
                            iw.EmitInstructionField( OpCodeNumber.Ldsfld, emptyField );
                        } );

            }

            public override void EmitStoreByRefArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction )
            {
                throw new NotSupportedException();
            }

            public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
            {
                throw new NotSupportedException();
            }
        }
    }
}
