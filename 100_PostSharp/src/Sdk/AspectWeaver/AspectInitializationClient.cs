/*
 * Emits the IL that initializes one aspect instance during type initialization, and describes how
 * that step is ordered against other initialization steps. The constructor builds the dependency
 * list: two fixed dependencies, plus, when enabled, the Order dependencies and priority of the
 * aspect weaver instance. For a non-static scope, Emit hands the work to the instance. For the
 * static scope, it fills the aspect's prototype field in its own child block. The value comes from
 * a serialized array element or from aspect construction; if neither is available, an error is
 * reported. Runtime initialization follows in a separate block when the instance requires it.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.Serialization;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// <see cref="ITypeInitializationClient"/> that initializes an instance of an aspect.
    /// </summary>
    internal class AspectInitializationClient : ITypeInitializationClient, IAspectDependencyObject,
                                                IAspectInstanceAwareDependencyObject, IPriorityAwareDependencyObject,
                                                IAspectDependencyObjectIgnoreConflict
    {
        public AspectInitializationClient(AspectWeaverInstance aspectWeaverInstance, bool useAspectDependencies = true)
        {
            this.AspectWeaverInstance = aspectWeaverInstance;

            // When dependencies are disabled, Priority keeps its default of zero and Dependencies
            // is the shared static list itself, so it must not be modified.
            if (useAspectDependencies)
            {
                // The capacity covers every entry that could be added; only entries whose action
                // is Order are actually copied, so the list may end up shorter.
                var dependencies = new List<AspectDependency>(staticDependencies.Count + aspectWeaverInstance.Dependencies.Count);
                dependencies.AddRange(staticDependencies);
                this.Priority = aspectWeaverInstance.Priority;

                foreach (var dependency in aspectWeaverInstance.Dependencies)
                {
                    if (dependency.Action == AspectDependencyAction.Order)
                        dependencies.Add(dependency);
                }

                this.Dependencies = dependencies;
            }
            else
                this.Dependencies = staticDependencies;
        }

        /// <summary>
        /// Declares that this object provides the "AspectInstantiation" role and must come after
        /// anything in the "AspectInfrastructure" or "ReflectionInitialization" roles.
        /// </summary>
        private static readonly List<AspectDependency> staticDependencies = new List<AspectDependency>
                                                                            {
                                                                                new ProvideAspectRoleDependency("AspectInstantiation"),

                                                                                new AspectDependency(
                                                                                    AspectDependencyAction.Order,
                                                                                    AspectDependencyPosition.After,
                                                                                    new OrDependencyCondition(
                                                                                        new AspectRoleDependencyCondition(
                                                                                            "AspectInfrastructure"),
                                                                                        new AspectRoleDependencyCondition(
                                                                                            "ReflectionInitialization")))
                                                                            };

        // ReSharper disable UnusedParameter.Global
        /// <summary>
        /// Determines if the dependency object provides a given effect. Do not apply any
        /// dependencies on classes providing such effects; instead, apply dependencies on
        /// the <i>provider</i> of such effects, i.e. use instances of <see cref="ProvideEffectDependency"/>.
        /// </summary>
        /// <param name="effect">The name of the effect.</param>
        /// <returns>True if the dependency object provides the effect, otherwise false.</returns>
        public bool HasEffect(string effect)
        {
            // Always false, so no effect-based dependency ever matches this object.
            return false;
        }

        public IList<AspectDependency> Dependencies { get; }

        public string GetDisplayName()
        {
            return "Initializing aspect " + this.AspectWeaverInstance.AspectWeaver.AspectType.Name + " at " +
                   this.AspectWeaverInstance.TargetElement;
        }

        public bool IsCommutative
        {
            // Reported as commutative, so this initialization is treated as order-independent with
            // respect to other commutative clients.
            get { return true; }
        }

        public void Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
        {
            AspectWeaverInstance aspectInstance = this.AspectWeaverInstance;

            // Every scope other than Static is delegated entirely to the aspect weaver instance,
            // which writes into the caller's block.
            if (scope != TypeInitializationClientScopes.Static)
            {
                aspectInstance.EmitInstanceInitialization(writer, block, scope);
                return;
            }

            // The static path writes into its own child block and a hidden sequence point, so the
            // generated code is not mapped to any source line.
            InstructionBlock aspectBlock = block.AddChildBlock();
            InstructionSequence aspectSequence = aspectBlock.AddInstructionSequence();
            writer.AttachInstructionSequence(aspectSequence);
            writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

            AspectSerializationData serializationData = aspectInstance.SerializationData;

            // Serialized data takes precedence over construction. Only when there is none is
            // AspectConstruction used, and with neither the aspect cannot be created.
            if (serializationData != null)
            {
                // For example, with Index 3 this loads the array from ArrayField, reads element 3
                // as object, casts it to the prototype field's type and stores it in the prototype
                // field.
                writer.EmitInstructionField(OpCodeNumber.Ldsfld, serializationData.ArrayField);
                writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, serializationData.Index);
                writer.EmitInstructionType(OpCodeNumber.Ldelem, block.MethodBody.Module.Cache.GetIntrinsic(IntrinsicType.Object));
                writer.EmitInstructionType(OpCodeNumber.Castclass, aspectInstance.AspectRuntimeInstanceField.PrototypeField.FieldType);
                writer.EmitInstructionField(OpCodeNumber.Stsfld, aspectInstance.AspectRuntimeInstanceField.PrototypeField);
            }
            else if (aspectInstance.AspectConstruction != null)
                aspectInstance.EmitAspectConstruction(writer);
            else
            {
                // Reports error LA0035 against the aspect type and target. A no-op is emitted, and
                // the method returns before any runtime initialization is emitted.
                AspectWeaverMessageSource.Instance.Write(aspectInstance.AspectWeaver.AspectType, SeverityType.Error, "LA0035", aspectInstance.AspectWeaver.AspectType, aspectInstance.TargetElement);
                writer.EmitInstruction(OpCodeNumber.Nop);
                writer.DetachInstructionSequence(false);

                return;
            }



            // The sequence is detached before runtime initialization, which is given a new child
            // block of its own after the prototype assignment.
            writer.DetachInstructionSequence();

            if (aspectInstance.RequiresRuntimeInstanceInitialization)
            {
                InstructionBlock newBlock;
                newBlock = block.AddChildBlock();
                aspectInstance.EmitRuntimeInitialization(writer, newBlock);
            }
        }

        /// <summary>
        /// Always false, so this client does not allow the type to be initialized in
        /// before-field-init mode.
        /// </summary>
        public bool IsBeforeFieldInitSupported => false;

        public int Priority { get; }

        public AspectWeaverInstance AspectWeaverInstance { get; }

        /// <summary>
        /// Always true, so conflicts with any other dependency object are ignored.
        /// </summary>
        public bool IgnoreConflict(IAspectDependencyObject dependencyObject)
        {
            return true;
        }
    }
}
