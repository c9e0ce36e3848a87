/*
 * Weaves the transformations that apply to a field. When none of them intercepts, the field is
 * simply run through the modification pipeline. Otherwise the field is encapsulated in a property,
 * the property is recorded as the field's redirection, and the getter and setter each get a new
 * body that goes through the method-body pipeline. That pipeline receives one extra
 * transformation, FinalInterception, which emits the real load or store of the underlying field,
 * or a NotSupportedException throw when the field is marked for removal.
 */
namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    using System;
    using PostSharp.Reflection;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.AspectInfrastructure.DependencyModel;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeWeaver;
    using PostSharp.Sdk.Collections;
    using PostSharp.Sdk.Extensibility;
    using PostSharp.Sdk.Extensibility.Tasks;
    using PostSharp.Sdk.Utilities;

    internal class FieldTransformationPipeline : TransformationPipeline
    {
        public FieldTransformationPipeline( AspectInfrastructureTask task ) : base( task )
        {
        }


        #region ITransformationPipeline Members

        /// <summary>
        /// Executes the pipeline of a field.
        /// </summary>
        /// <param name="targetElement">The field to which the transformations apply.</param>
        /// <param name="transformations">Transformation instances to be applied in the pipeline.</param>
        /// <param name="state">Transversal state of the pipeline.</param>
        /// <param name="semantic">Semantic of the field.</param>
        public override bool ExecutePipeline( MetadataDeclaration targetElement,
                                              IDependencyTransformationInstance[] transformations,
                                              PipelineTransversalState state,
                                              MethodSemantics semantic )
        {
            // With no interception, no accessor body is built. The modification pipeline runs on
            // the field as both original and current target, and it gets a new transversal state
            // rather than the incoming one.
            if ( !HasInterception( transformations ) )
            {
                this.ExecuteModificationPipeline( targetElement, targetElement, transformations,
                                                  new PipelineTransversalState(), semantic );
                return true;
            }

            FieldDefDeclaration fieldDef = (FieldDefDeclaration) targetElement;

            // We must encapsulate the field.
            FieldEncapsulation encapsulation = this.Task.CodeWeaver.EncapsulateField( fieldDef, true );
            // Associates the field with the new property as its redirection before any accessor
            // body is generated.
            AspectInfrastructureTask.SetRedirection( fieldDef, encapsulation.Property );

            // Both accessors receive the same transformation list and state. Only the semantic
            // differs, and it decides whether a return local is created and which field
            // instruction FinalInterception emits.
            this.ImplementAccessor( fieldDef, encapsulation.Property, encapsulation.GetMethod,
                                    MethodSemantics.Getter, transformations, state );
            this.ImplementAccessor( fieldDef, encapsulation.Property, encapsulation.SetMethod, MethodSemantics.Setter,
                                    transformations, state );

            return true;
        }

        #endregion


        /// <summary>
        /// Replaces the accessor's body with a root block that holds two children, created in this
        /// order: an interception block that is handed to the pipeline, and an advised-code block
        /// whose single sequence only returns.
        /// </summary>
        private void ImplementAccessor( FieldDefDeclaration fieldDef, PropertyDeclaration property,
                                        MethodDefDeclaration methodDef, MethodSemantics semantic,
                                        IDependencyTransformationInstance[] transformations,
                                        PipelineTransversalState state )
        {
            // Implement the final interception on the property method.
            methodDef.MethodBody = new MethodBodyDeclaration();
            methodDef.MethodBody.RootInstructionBlock = methodDef.MethodBody.CreateInstructionBlock();
            InstructionBlock interceptionInstructionBlock =
                methodDef.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );

            InstructionBlock advisedCodeBlock =
                methodDef.MethodBody.RootInstructionBlock.AddChildBlock( null, NodePosition.After, null );
            InstructionSequence emptySequence = advisedCodeBlock.AddInstructionSequence( null, NodePosition.After, null );

            LocalVariableSymbol returnVariableSymbol;

            using ( InstructionWriter writer = new InstructionWriter() )
            {
                writer.AttachInstructionSequence( emptySequence );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                // Only the getter yields a value. It declares a return local of the field's type
                // and loads it just before ret, so whatever the interception code stores in that
                // local becomes the getter's result. The setter body is a bare ret.
                if ( semantic == MethodSemantics.Getter )
                {
                    returnVariableSymbol =
                        methodDef.MethodBody.RootInstructionBlock.DefineLocalVariable( fieldDef.FieldType,
                                                                                       DebuggerSpecialNames.
                                                                                           ReturnValueVariableName );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, returnVariableSymbol );
                }
                else
                {
                    returnVariableSymbol = null;
                }

                writer.EmitInstruction( OpCodeNumber.Ret );

                writer.DetachInstructionSequence();
            }

            this.Task.WeavingHelper.AddCompilerGeneratedAttribute( methodDef.CustomAttributes );
            this.Task.WeavingHelper.AddDebuggerNonUserCodeAttribute( methodDef.CustomAttributes );

            // The mapping is built from the accessor's canonical generic instance and its generic
            // context. FinalInterception later uses the mapping's GenericMap to resolve the field
            // when the declaring type is generic.
            MethodMapping methodMapping = new CanonicalMethodMapping(this.Task,
                                                         GenericHelper.GetCanonicalGenericInstance(methodDef),
                                                         methodDef.GetGenericContext( GenericContextOptions.None ));

            // FinalInterception is appended after the caller's transformations. The field goes in
            // as the original target, which Implement casts back to FieldDefDeclaration; the
            // property, when present, is the current target.
            this.ExecuteMethodBodyTransformationPipeline(fieldDef, property ?? (MetadataDeclaration) fieldDef, semantic,
                                                         interceptionInstructionBlock,
                                                         TransformationPipeline.AppendTransformation(transformations,
                                                                                                     new FinalInterception()),
                                                         methodMapping, returnVariableSymbol, emptySequence, fieldDef.DeclaringType, 
                                                         state );
        }

        /// <summary>
        /// Last transformation in an encapsulated field accessor. The getter reads the field into
        /// the context's return local, and the setter writes the accessor's value argument into the
        /// field. Both go through the method mapping, so instance and argument loads follow the
        /// mapped method.
        /// </summary>
        private class FinalInterception : IMethodBodyTransformationInstance
        {
            #region IMethodBodyTransformationInstance Members

            public void Implement( MethodBodyTransformationContext context )
            {
                FieldDefDeclaration fieldDef = (FieldDefDeclaration) context.OriginalTargetElement;
                IField field = fieldDef.GetGenericInstance( context.MethodMapping.GenericMap );

                // Emitted code goes into a new sequence appended to the block supplied by the
                // context.
                InstructionSequence instructionSequence = context.InstructionBlock.AddInstructionSequence( null,
                                                                                                           NodePosition
                                                                                                               .After,
                                                                                                           null );

                using ( InstructionWriter writer = new InstructionWriter() )
                {
                    writer.AttachInstructionSequence( instructionSequence );
                    writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                    MethodMappingWriter methodMapping = context.MethodMapping.CreateWriter();

                    // Only Getter and Setter emit anything. Any other semantic leaves the sequence
                    // with just the hidden sequence point.
                    switch ( context.MethodSemantic )
                    {
                        case MethodSemantics.Getter:

                            // A field marked for removal is never accessed. Instead, either
                            // accessor throws NotSupportedException.
                            if ( RemoveTask.IsMarkedForRemoval( fieldDef ) )
                                EmitThrowNotSupported( writer );

                            else if ( fieldDef.IsStatic )
                            {
                                // A static field needs no instance. ldsfld pushes the value, and
                                // stloc stores it in the return local that the accessor body loads
                                // before ret.
                                writer.EmitInstructionField( OpCodeNumber.Ldsfld, field );
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                            }
                            else
                            {
                                // For an instance field, the target object comes from the mapping
                                // and is pushed before ldfld.
                                methodMapping.EmitLoadInstance(true, writer);
                                writer.EmitInstructionField( OpCodeNumber.Ldfld, field );
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                            }
                            break;

                        case MethodSemantics.Setter:

                            if ( RemoveTask.IsMarkedForRemoval( fieldDef ) )
                                EmitThrowNotSupported( writer );
                            else if ( fieldDef.IsStatic )
                            {
                                // In both setter branches, mapping argument 0 is the value being
                                // stored. In the instance branch, EmitLoadInstance pushes the
                                // object first, which gives the object-then-value stack order that
                                // stfld requires.
                                methodMapping.EmitLoadArgument(0, writer);
                                writer.EmitInstructionField( OpCodeNumber.Stsfld, field );
                            }
                            else
                            {
                                methodMapping.EmitLoadInstance(true, writer);
                                methodMapping.EmitLoadArgument(0, writer);
                                writer.EmitInstructionField( OpCodeNumber.Stfld, field );
                            }
                            break;

                    }

                    writer.DetachInstructionSequence();
                }
            }

            public MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement,
                                                               MethodSemantics semantic )
            {
                // The same option, UseBindingType, is returned for every target element and
                // semantic.
                return MethodBodyTransformationOptions.UseBindingType;
            }

            #endregion

            /// <summary>
            /// Emits newobj with the parameterless NotSupportedException constructor, looked up
            /// through the module cache, and then throw. No message or inner exception is passed.
            /// </summary>
            private static void EmitThrowNotSupported( InstructionWriter writer )
            {
                ModuleDeclaration module = writer.MethodBody.Module;

                writer.EmitInstructionMethod( OpCodeNumber.Newobj,
                                              module.Cache.GetItem(
                                                  () =>
                                                  module.FindMethod(
                                                      module.FindType( typeof (NotSupportedException) ), ".ctor", 0 ) ) );

                writer.EmitInstruction( OpCodeNumber.Throw );
            }
        }
    }
}
