/*
 * Weaves the transformations applied to a field. Plain modifications stay on the field and are run
 * first. If any method-body transformation is present, the task turns the field into an enhanced
 * location, and those transformations are registered on its getter, setter and
 * instance-initialized method. Each accessor is then implemented. An accessor without a body gets
 * a synthesized one, whose pipeline ends with FinalInterception to perform the real field load or
 * store. An accessor that already has a body is handed to the task's own execution. Afterwards
 * each accessor's entries are removed from the task's pending transformation instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    internal class LocationTransformationPipeline : TransformationPipeline
    {
        public LocationTransformationPipeline( AspectInfrastructureTask task )
            : base( task )
        {
        }

        /// <inheritdoc />
        public override bool ExecutePipeline(
            MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations,
            PipelineTransversalState state, MethodSemantics semantic )
        {
            // The cast throws InvalidCastException if the target is not an IMember.
            IMember member = (IMember) targetElement;
            List<ITransformationInstance> modificationTransformations = new List<ITransformationInstance>();
            // Aspect weaver markers go into both lists, so they stay on the field and are also
            // copied to the accessors.
            List<IDependencyTransformationInstance> movedTransformations = new List<IDependencyTransformationInstance>();
            
            // These flags are OR-ed across all instances. A single instance that needs a setter is
            // enough to request one.
            bool needsSetter = false, needsInitializer = false, needsDecision = false;
            foreach (IDependencyTransformationInstance transformationInstance in transformations)
            {
                if (transformationInstance is AspectWeaverInstanceMarker)
                {
                    modificationTransformations.Add(transformationInstance);
                    movedTransformations.Add(transformationInstance);
                }
                else if (transformationInstance is IMethodBodyTransformationInstance)
                {
                    // This is an aspect applied to the field, so move it to the property methods.
                    movedTransformations.Add( transformationInstance );

                    // Any method-body transformation forces the field to be enhanced into
                    // accessors.
                    needsDecision = true;
                    
                    // Here we need to check which semantics are intercepted by this instance
                    IExtendedSemanticsTransformationInstance extendedSemantics = transformationInstance as IExtendedSemanticsTransformationInstance;
                    // Instances without extended semantics still move to the accessors, but they
                    // request neither a setter nor an initializer.
                    if (extendedSemantics != null)
                    {
                        needsSetter |= extendedSemantics.SupportedSemantics.Has( MethodSemantics.Setter );
                        needsInitializer |= extendedSemantics.SupportedSemantics.Has( ExtendedMethodSemantics.OnInstanceInitialized );
                    }
                }
                else
                {
                    // These are modifications, so keep them on the field.
                    modificationTransformations.Add( transformationInstance );
                }
            }
            
            // We must apply the modifications before the moving of method body aspects.
            bool success = this.ExecuteModificationPipeline(targetElement, targetElement, modificationTransformations.ToArray(), new PipelineTransversalState(), semantic);
            
            // With no method-body transformation, no accessors are created and only the
            // modification result is returned.
            if (needsDecision)
            {
                // Create the enhanced location first.
                EnhancedLocationInfo info = this.Task.PrepareLocationForEnhancement( member, needsSetter, needsInitializer );

                // Move the pipelines from the field to the property.
                this.MoveTransformationsOntoMethods( info, movedTransformations );

                // Now implement actual accessors.
                foreach ((MethodSemantics itemSemantics, MethodDefDeclaration accessor) in info.GetAccessors())
                {
                    // The `&=` keeps a failure visible in the result while the remaining accessors
                    // are still implemented.
                    success &= this.ImplementAccessor( info.Field, info.Property, accessor, itemSemantics, state );
                }
            }
      

            return success;
        }

        /// <summary>
        /// Moves the remaining transformations from the field to its property accessors.
        /// </summary>
        private void MoveTransformationsOntoMethods( EnhancedLocationInfo enhancedLocationInfo, List<IDependencyTransformationInstance> movedTransformations  )
        {
            // The property getter, the setter and the initializer method may each be null. A null
            // one is skipped.
            void AddTransformationToMember( MethodDefDeclaration method )
            {
                if (method != null)
                {
                    foreach (IDependencyTransformationInstance transformationInstance in movedTransformations)
                    {
                        // The same instance list is registered under each method, so every
                        // accessor sees all moved transformations.
                        this.Task.TransformationInstances.Add( method, transformationInstance );
                    }
                }
            }

            AddTransformationToMember(enhancedLocationInfo.Property.Getter);
            AddTransformationToMember(enhancedLocationInfo.Property.Setter);
            AddTransformationToMember(enhancedLocationInfo.OnInstanceInitializedMethod);
        }

        private bool ImplementAccessor(
            FieldDefDeclaration fieldDef,
            PropertyDeclaration property,
            MethodDefDeclaration methodDef,
            MethodSemantics semantic,
            PipelineTransversalState state )
        {
            // A body is synthesized only when there is none or its root block is null. An existing
            // body goes straight to the task's ExecuteTransformations.
            if (!methodDef.HasBody || methodDef.MethodBody.RootInstructionBlock == null)
            {
                if ( methodDef.MayHaveBody )
                {
                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        // Implement the getter and the setter.
                        methodDef.MethodBody = new MethodBodyDeclaration();
                        // rootBlock and tryBlock below are both added as children of this root
                        // block.
                        methodDef.MethodBody.RootInstructionBlock = methodDef.MethodBody.CreateInstructionBlock();

                        // The root block contains the return value and other variables.
                        InstructionBlock rootBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock( null,
                            NodePosition.After, null );

                        // Create a block representing the try section.
                        InstructionBlock tryBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock( null,
                            NodePosition.After, null );
                        InstructionSequence tryBlockSequence = tryBlock.AddInstructionSequence( null, NodePosition.After,
                            null );
                        // Everything emitted before the detach goes into the try sequence. The
                        // hidden sequence point keeps the debugger from stepping into this
                        // generated code.
                        writer.AttachInstructionSequence( tryBlockSequence );
                        writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                        // Declare the return variable.
                        LocalVariableSymbol returnVariable;

                        // A getter ends with `ldloc ret; ret`, returning the local that
                        // FinalInterception fills. A setter or initializer body is just `ret`.
                        if ( semantic == MethodSemantics.Getter )
                        {
                            returnVariable = methodDef.MethodBody.RootInstructionBlock.DefineLocalVariable(
                                fieldDef.FieldType,
                                DebuggerSpecialNames.GetReturnValueVariableName( fieldDef.Domain ) );
                            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc,
                                returnVariable );
                        }
                        else
                        {
                            returnVariable = null;
                        }

                        writer.EmitInstruction( OpCodeNumber.Ret );

                        writer.DetachInstructionSequence();

                        // Mark the method as compiler generated.
                        CompilerGeneratedAttributeHelper.AddAttributes( methodDef );

                        CanonicalMethodMapping methodMapping = CanonicalMethodMapping.Create( this.Task, methodDef );

                        // On failure the method returns before WrapTrampolineWithFinally runs and
                        // before its entries are removed from TransformationInstances.
                        if ( !this.Task.TryGetOrderedTransformations( methodDef, semantic, false,
                                out IDependencyTransformationInstance[] implementationTransformations ) )
                        {
                            // execution order is ambiguous so we cannot continue
                            return false;
                        }

                        ITransformationInstance[] additionalTransformations;

                        // The initializer gets only the ordered transformations. FinalInterception
                        // would emit no field access for it anyway, because its switch handles
                        // only getters and setters.
                        if (semantic == ExtendedMethodSemantics.OnInstanceInitialized)
                        {
                            additionalTransformations = implementationTransformations;
                        }
                        else
                        {
                            additionalTransformations = TransformationPipeline.AppendTransformation(
                                implementationTransformations,
                                new FinalInterception() );
                        }

                        // Bindings are made against the property when there is one, and otherwise
                        // against the field itself.
                        MetadataDeclaration bindingTarget = property;
                        if ( property == null )
                        {
                            bindingTarget = fieldDef;
                        }

                        // The field must be passed as the original target, because
                        // FinalInterception casts OriginalTargetElement to FieldDefDeclaration.
                        // The return variable and the try sequence come from the body built above.
                        this.ExecuteMethodBodyTransformationPipeline(
                            fieldDef, bindingTarget, semantic, rootBlock,
                            additionalTransformations,
                            methodMapping, returnVariable, tryBlockSequence, fieldDef.DeclaringType, state );
                    }
                }
                else
                {
                    this.Task.ExecuteTransformations( methodDef, state, semantic );
                }
            }
            else
            {
                this.Task.ExecuteTransformations( methodDef, state, semantic );
            }

            IDebuggerExtensibilityService debuggerInterceptor =
                this.Task.Project.GetService<IDebuggerExtensibilityService>( true );

            // This runs for both synthesized and existing bodies, but not after an ordering
            // failure.
            debuggerInterceptor.WrapTrampolineWithFinally(methodDef);

            // Forget that their transformations were not applied yet.
            this.Task.TransformationInstances.Remove( methodDef );
            return true;
        }
        
        /// <summary>
        /// Represents a transformation instance for the <see cref="LocationTransformationPipeline"/>
        /// pipeline implementing the final interception of a getter or a setter. This instance is added silently to
        /// all accessors.
        /// </summary>
        private class FinalInterception : IMethodBodyTransformationInstance
        {
            public void Implement( MethodBodyTransformationContext context )
            {
                // This relies on ImplementAccessor passing the field as the original target
                // element.
                FieldDefDeclaration field = (FieldDefDeclaration) context.OriginalTargetElement;
                // The field reference is resolved through the accessor's generic map, so a field
                // of a generic type is accessed with the accessor's type arguments.
                IField genericField = field.GetGenericInstance( context.MethodMapping.GenericMap );

                // The load or store goes into a new sequence appended to the context's block.
                InstructionSequence backingFieldSequence =
                    context.InstructionBlock.AddInstructionSequence( null, NodePosition.After,
                        null );

                using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                {
                    writer.AttachInstructionSequence( backingFieldSequence );
                    writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    MethodMappingWriter methodWriter = context.MethodMapping.CreateWriter();

                    switch (context.MethodSemantic)
                    {
                        // Argument 0 of the method mapping is the value being assigned. A static
                        // field gets `value; stsfld`, and an instance field gets `this; value;
                        // stfld`.
                        case MethodSemantics.Setter:
                            /*
                             * Here we check if we are tagged for removal
                             * If that is the case because RemoveTask added us
                             * a throw of an exception instead of setting the
                             * value.
                             */
                            if (RemoveTask.IsMarkedForRemoval(field))
                            {
                                // A field marked for removal makes the setter throw instead of
                                // storing.
                                EmitThrowNotSupported(writer);
                            }
                            else if (field.IsStatic)
                            {
                                methodWriter.EmitLoadArgument(0, writer);
                                writer.EmitInstructionField(OpCodeNumber.Stsfld, genericField);
                            }
                            else
                            {
                                methodWriter.EmitLoadInstance(true, writer);
                                methodWriter.EmitLoadArgument(0, writer);
                                writer.EmitInstructionField(OpCodeNumber.Stfld, genericField);

                                // Patch for structures (they are copied by value while they must be stored
                                // by address).
                                if (field.DeclaringType.IsValueType())
                                {
                                    methodWriter.EmitStoreInstance(false, writer, w => methodWriter.EmitLoadInstance(true, w));
                                }
                            }

                            break;

                        // The loaded value is stored into the return variable that
                        // ImplementAccessor declared and loads before `ret`.
                        case MethodSemantics.Getter:
                            /*
                             * Here we check if we are tagged for removal
                             * If that is the case because RemoveTask added us
                             * a throw of an exception instead of getting the
                             * value.
                             */
                            if (RemoveTask.IsMarkedForRemoval(field))
                            {
                                EmitThrowNotSupported(writer);
                            }
                            else if (field.IsStatic)
                            {
                                // For a static field no instance is loaded, just `ldsfld` followed
                                // by `stloc` into the return value.
                                writer.EmitInstructionField(OpCodeNumber.Ldsfld, genericField);
                                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);
                            }
                            else
                            {
                                methodWriter.EmitLoadInstance(true, writer);
                                writer.EmitInstructionField(OpCodeNumber.Ldfld, genericField);
                                writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);
                            }

                            break;
                    }

                    writer.DetachInstructionSequence();
                }
            }
            
            /// <summary>
            /// Emits `newobj NotSupportedException()` followed by `throw`. The constructor
            /// reference is looked up through the module cache.
            /// </summary>
            private static void EmitThrowNotSupported(InstructionWriter writer)
            {
                ModuleDeclaration module = writer.MethodBody.Module;

                writer.EmitInstructionMethod(OpCodeNumber.Newobj,
                    module.Cache.GetItem(()
                                             => module.FindMethod( module.FindType( typeof(NotSupportedException) ),
                                                 ".ctor",
                                                 0 ) ) );
                writer.EmitInstruction(OpCodeNumber.Throw);
            }

            /// <summary>
            /// Every target and semantic gets UseBindingType.
            /// </summary>
            public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.UseBindingType;
            }
        }
    }
}
