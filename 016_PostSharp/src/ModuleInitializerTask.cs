/*
 * Finds every method annotated with ModuleInitializerAttribute and arranges for the module's
 * initialization code to call it. Execute reads the annotations from the annotation repository and
 * checks that each target method can be called with no arguments. Each method that passes is
 * wrapped in a ModuleInitializerClient and registered with the type initialization manager of the
 * aspect infrastructure task at module scope. The manager later asks the client to emit its call,
 * and it orders clients using the attribute's Order value.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility;
using PostSharp.Extensibility;
using PostSharp;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Dependencies;

internal sealed class ModuleInitializerTask : Task
{
    public override bool Execute()
    {
        IAnnotationRepositoryService annotationRepositoryService = this.Project.GetService<IAnnotationRepositoryService>( true );
        AspectInfrastructureTask aspectInfrastructureTask = this.Project.GetTask<AspectInfrastructureTask>( true );

        
        IEnumerator<IAnnotationInstance> enumerator = annotationRepositoryService.GetAnnotationsOfType( typeof(ModuleInitializerAttribute), false );
        while (enumerator.MoveNext())
        {
            // The attribute is built as a runtime object so that its Order value can be passed to
            // the client below.
            ModuleInitializerAttribute attribute = CustomAttributeHelper.ConstructRuntimeObject<ModuleInitializerAttribute>( enumerator.Current.Value );
            // The cast assumes the attribute can only target methods; a target of any other kind
            // would throw InvalidCastException here.
            MethodDefDeclaration method = (MethodDefDeclaration)enumerator.Current.TargetElement;

            // A module initializer must be static, public or internal, non-generic, parameterless
            // and return void, because the emitted call pushes no arguments and leaves nothing on
            // the stack. Any failed check writes PS0229 at the method and skips it, but Execute
            // still returns true.
            if (!method.IsStatic || !VisibilityHelper.IsPublicOrInternal(method) || method.Parameters.Count > 0 || method.GenericParameters.Count > 0 || !method.ReturnParameter.ParameterType.Equals( method.Module.Cache.GetIntrinsic( IntrinsicType.Void ) ))
            {
                PostSharp.CoreMessageSource.Instance.Write( (MessageLocation)method, SeverityType.Error, "PS0229", method );
                continue;
            }


            // Module scope asks the manager to run this call as part of module initialization
            // rather than a single type's initialization.
            aspectInfrastructureTask.TypeInitializationManager.RegisterClient( new ModuleInitializerClient( method, attribute ), TypeInitializationClientScopes.Module );
        }

        return true;
    }



    /// <summary>
    /// Adapts one validated initializer method to the type initialization infrastructure. Its
    /// ordering data comes only from the attribute's Order.
    /// </summary>
    private class ModuleInitializerClient : ITypeInitializationClient, IPriorityAwareDependencyObject, IAspectDependencyObject
    {
        private readonly MethodDefDeclaration method;
        private readonly ModuleInitializerAttribute attribute;
        private readonly AspectDependency[] dependencies;

        public ModuleInitializerClient( MethodDefDeclaration method, ModuleInitializerAttribute attribute )
        {
            this.method = method;
            this.attribute = attribute;
            // The only ordering dependency is the attribute's Order, the same value that Priority
            // returns.
            this.dependencies = new AspectDependency[] {new OrderAspectDependency( attribute.Order )};
        }

        public void Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes callingScope )
        {
            // A new instruction sequence is added to the block handed over by the manager, so the
            // call is kept apart from code emitted by other clients.
            InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After );
            writer.AttachInstructionSequence( sequence );

            // The call has no arguments and no return value to pop, as Execute has already
            // checked.
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.method );
            // Detaching releases the writer so the manager can attach it to other sequences.
            writer.DetachInstructionSequence();
        }

        public bool IsBeforeFieldInitSupported
        {
            get { return true; }
        }

        public bool HasEffect( string constructionReason )
        {
            // The call is emitted whatever the construction reason.
            return true;
        }

        public IEnumerable<AspectDependency> Dependencies
        {
            get { return this.dependencies; }
        }

        public string GetDisplayName()
        {
            return this.method.GetDisplayName();
        }

        public bool IsCommutative
        {
            // Returning false declares that swapping this client with another may change the
            // result.
            get { return false; }
        }

        public int Priority
        {
            get { return this.attribute.Order; }
        }

        
    }
}
