/*
 * Finds each method marked with ModuleInitializerAttribute and registers a client that makes the
 * module initializer call it. Execute checks each marked method and hands a
 * TypeInitializationClient to the type initialization manager at module scope. The manager later
 * calls Emit, which writes the call instruction, and the client's dependencies and Priority, both
 * taken from the attribute's Order, are what it exposes for ordering among clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.CodingModel;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Tasks;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver
{
    internal sealed class ModuleInitializerTask : Task
    {
        public override bool Execute()
        {
            IAnnotationRepositoryService annotationRepositoryService = this.Project.GetService<IAnnotationRepositoryService>(true);
            AspectInfrastructureTask aspectInfrastructureTask = this.Project.GetTask<AspectInfrastructureTask>(true);

            IEnumerator<IAnnotationInstance> enumerator = annotationRepositoryService.GetAnnotationsOfType(typeof(ModuleInitializerAttribute), false, false);
            while (enumerator.MoveNext())
            {
                ModuleInitializerAttribute attribute = CustomAttributeHelper.ConstructRuntimeObject<ModuleInitializerAttribute>(enumerator.Current.Value);
                MethodDefDeclaration sourceMethod = (MethodDefDeclaration)enumerator.Current.TargetElement;
                // A marked method must be static, public or internal, parameterless, non-generic
                // and return void; otherwise error PS0229 is written on it and it is skipped,
                // while Execute still returns true.
                if (!sourceMethod.IsStatic
                    || !VisibilityHelper.IsPublicOrInternal(sourceMethod) 
                    || sourceMethod.Parameters.Count != 0 || sourceMethod.GenericParameters.Count != 0 
                    || !sourceMethod.ReturnParameter.ParameterType.Equals(sourceMethod.Module.Cache.GetIntrinsic(IntrinsicType.Void)))
                {
                    CoreMessageSource.Instance.Write(sourceMethod, SeverityType.Error, "PS0229", sourceMethod);
                    continue;
                }

                var client = new TypeInitializationClient(sourceMethod, attribute);
                aspectInfrastructureTask.TypeInitializationManager.RegisterClient(client, TypeInitializationClientScopes.Module);
            }

            return true;
        }

        private class TypeInitializationClient : ITypeInitializationClient, IPriorityAwareDependencyObject
        {
            private readonly MethodDefDeclaration method;
            private readonly ModuleInitializerAttribute attribute;
            private readonly AspectDependency[] dependencies;

            public TypeInitializationClient(MethodDefDeclaration method, ModuleInitializerAttribute attribute)
            {
                this.method = method;
                this.attribute = attribute;
                // The only dependency is a priority dependency built from Order, the same value
                // that Priority returns.
                this.dependencies = new[] { new AspectPriorityDependency(attribute.Order) };
            }

            public void Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
            {
                // A fresh sequence is added to the block, and the writer stays attached to it only
                // while the single call instruction is written.
                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(sequence);
                writer.EmitInstructionMethod(OpCodeNumber.Call, this.method);
                writer.DetachInstructionSequence();
            }

            public bool IsBeforeFieldInitSupported => true;

            /// <summary>
            /// Answers true for any effect name, and IsCommutative below is always false.
            /// </summary>
            public bool HasEffect(string effect)
            {
                return true;
            }

            public System.Collections.Generic.IList<AspectDependency> Dependencies
            {
                get { return this.dependencies; }
            }

            public string GetDisplayName()
            {
                return this.method.GetDisplayName();
            }

            public bool IsCommutative
            {
                get { return false; }
            }

            public int Priority => this.attribute.Order;
        }
    }
}
