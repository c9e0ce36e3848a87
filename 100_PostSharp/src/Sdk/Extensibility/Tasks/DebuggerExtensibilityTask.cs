/*
 * Collects two kinds of records while other weaving steps run and turns them into custom
 * attributes when Execute runs: body moves come from MoveMethodBody, and source-to-binding method
 * pairs come from SetBindingMethod. Execute collapses each chain of moves. The first method of the
 * chain gets a DebuggerTargetMethodAttribute naming the last body, plus
 * DebuggerBindingMethodAttribute entries for its binding methods, and the last body gets a
 * DebuggerSourceMethodAttribute pointing back. Execute then hands declarations marked with
 * RequiresDebuggerEnhancementAttribute, and aspect types, to debugger enhancers. Initialize must
 * run before any record is added, because the record lists are created there, while
 * WrapTrampolineWithFinally rewrites one method body on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Aspects.Internals;
using PostSharp.Reflection;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    internal sealed class DebuggerExtensibilityTask : Task, IDebuggerExtensibilityService, IService, INotifyMoveMethodBodyService
    {
        /// <summary>
        /// Links a method to a binding method; Execute attaches BindingMethod to the first method
        /// of whichever move chain contains SourceMethod, and ignores the record when SourceMethod
        /// is in no chain.
        /// </summary>
        public struct BindingMethodRecord
        {
            public MethodDefDeclaration SourceMethod { get; }

            public MethodDefDeclaration BindingMethod { get; }

            public BindingMethodRecord(MethodDefDeclaration sourceMethod, MethodDefDeclaration bindingMethod)
            {
                this.SourceMethod = sourceMethod;
                this.BindingMethod = bindingMethod;
            }
        }

        /// <summary>
        /// One body move from SourceMethod to TargetMethod; records where one's TargetMethod is
        /// another's SourceMethod form a chain, e.g. A→B and B→C, which Execute shortens to A→C.
        /// </summary>
        private struct MoveMethodRecord
        {
            public MethodDefDeclaration SourceMethod { get; }

            public MethodDefDeclaration TargetMethod { get; }

            public MoveMethodRecord(MethodDefDeclaration sourceMethod, MethodDefDeclaration targetMethod)
            {
                this.SourceMethod = sourceMethod;
                this.TargetMethod = targetMethod;
            }
        }


        /// <summary>
        /// Enhancer for every declaration that is not a type definition; type definitions need a
        /// plug-in enhancer instead, as AddCustomAttributes shows.
        /// </summary>
        private IDebuggerAspectEnhancer defaultEnhancer;
        private PlugInManager plugInManager;
        /// <summary>
        /// Constructors of the three attributes that Execute writes; each is given one method,
        /// serialized as a metadata token.
        /// </summary>
        private IMethod debuggerTargetMethodAttributeConstructor;
        private IMethod debuggerSourceMethodAttributeConstructor;
        private IMethod debuggerBindingMethodAttributeConstructor;
        /// <summary>
        /// Filled in call order by MoveMethodBody and SetBindingMethod, duplicates included, and
        /// read by Execute.
        /// </summary>
        private List<MoveMethodRecord> moveMethodRecords;
        private List<BindingMethodRecord> bindingMethodRecords;
        /// <summary>
        /// System.Attribute as seen from this module; Execute translates it into each target type's
        /// module before testing assignability.
        /// </summary>
        private ITypeSignature attributeType;
        /// <summary>
        /// May be null, in which case Execute skips the aspect enhancement pass.
        /// </summary>
        private ITypeHierarchyService hierarchyService;

        /// <summary>
        /// When true, MoveMethodBody and SetBindingMethod drop their records, so Execute writes no
        /// debugger attributes, and WrapTrampolineWithFinally emits only a hidden sequence point.
        /// </summary>
        public bool DebuggerExtensionsDisabled { get; set; }

        /// <summary>
        /// Resolves the attribute constructors through the module cache and creates the record
        /// lists and the default enhancer; the record methods and Execute depend on all of these.
        /// </summary>
        protected override void  Initialize()
        {
            ModuleDeclaration module = this.Project.Module;
            this.debuggerTargetMethodAttributeConstructor = module.Cache.GetItem(
                delegate
                {
                    return module.FindMethod((INamedType)module.FindType(typeof(DebuggerTargetMethodAttribute)), ".ctor");
                });
            this.debuggerSourceMethodAttributeConstructor = module.Cache.GetItem(
                delegate
                {
                    return module.FindMethod((INamedType)module.FindType(typeof(DebuggerSourceMethodAttribute)), ".ctor");
                });
            this.debuggerBindingMethodAttributeConstructor = module.Cache.GetItem(
                delegate
                {
                    return module.FindMethod((INamedType)module.FindType(typeof(DebuggerBindingMethodAttribute)), ".ctor");
                });
            this.defaultEnhancer = new AspectWeaver.DebuggerEnhancers.DebuggerAspectEnhancer();
            this.defaultEnhancer.Initialize(module);
            this.attributeType = module.FindType(typeof(Attribute));
            this.plugInManager = PlugInManager.Get(this.Project);
            // Passing false lets the service be absent, giving null.
            this.hierarchyService = this.Project.GetService<ITypeHierarchyService>(false);
            this.moveMethodRecords = new List<MoveMethodRecord>();
            this.bindingMethodRecords = new List<BindingMethodRecord>();
        }

        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;

            // Create a hashset of move method begins as target.
            HashSet<MethodDefDeclaration> sourceMethods = new HashSet<MethodDefDeclaration>();
            // moveMethodMap follows moves forward and reverseMoveMethodMap backward; when a method
            // appears twice as source or as target, the later record overwrites the earlier one.
            Dictionary<MethodDefDeclaration, MethodDefDeclaration> moveMethodMap =
                new Dictionary<MethodDefDeclaration, MethodDefDeclaration>();
            Dictionary<MethodDefDeclaration, MethodDefDeclaration> reverseMoveMethodMap =
                new Dictionary<MethodDefDeclaration, MethodDefDeclaration>();
            for (int i = 0; i < this.moveMethodRecords.Count; i++)
            {
                moveMethodMap[this.moveMethodRecords[i].SourceMethod] = this.moveMethodRecords[i].TargetMethod;
                reverseMoveMethodMap[this.moveMethodRecords[i].TargetMethod] = this.moveMethodRecords[i].SourceMethod;
                sourceMethods.Add(this.moveMethodRecords[i].SourceMethod);
            }

            // Each chain will be traversed exactly once, starting from its end.
            HashSet<MethodDefDeclaration> endMethods = new HashSet<MethodDefDeclaration>();
            // A source that is never a target starts a chain; with A→B and B→C only A qualifies.
            foreach (MethodDefDeclaration sourceMethod in sourceMethods)
            {
                if (!reverseMoveMethodMap.ContainsKey(sourceMethod))
                {
                    endMethods.Add(sourceMethod);
                }
            }

            // Traverse each chain and build a shortcut.
            List<MethodDefDeclaration> moveSteps = new List<MethodDefDeclaration>();
            foreach (MethodDefDeclaration endMethod in endMethods)
            {
                // Walk the chain: with A→B and B→C, moveSteps ends as [A, B, C], and TryGetValue
                // failing on C ends the loop.
                MethodDefDeclaration methodBody = moveMethodMap[endMethod];
                moveSteps.Add(endMethod);
                do
                {
                    moveSteps.Add(methodBody);
                }
                while (moveMethodMap.TryGetValue(methodBody, out methodBody));

                // There is no need to stop where source != endMethod, since we're going
                // to write over all of moveSteps anyway.
                moveMethodMap[endMethod] = moveSteps[moveSteps.Count - 1];
                // moveMethodMap[A] now gives C directly, and this loop maps every chain member, A
                // included, back to A in reverseMoveMethodMap, which the binding pass relies on.
                for (int i = 0; i < moveSteps.Count; i++)
                {
                    reverseMoveMethodMap[moveSteps[i]] = endMethod;
                }

                // Reused for the next chain, so it must start empty.
                moveSteps.Clear();
            }

            // Accumulate mappings from end methods to binding methods.
            MultiDictionary<MethodDefDeclaration, MethodDefDeclaration> boundMethodMap =
                new MultiDictionary<MethodDefDeclaration, MethodDefDeclaration>();
            // A binding record for any member of a chain (A, B or C in the example) is filed under
            // A; records whose source is in no chain are dropped.
            foreach (BindingMethodRecord bindingMethods in this.bindingMethodRecords)
            {
                MethodDefDeclaration endMethod;
                if (reverseMoveMethodMap.TryGetValue(bindingMethods.SourceMethod, out endMethod))
                {
                    boundMethodMap.Add(endMethod, bindingMethods.BindingMethod);
                }
            }

            // Add custom attributes to final methods.
            foreach (MethodDefDeclaration endMethod in endMethods)
            {
                // finalMethod is the last body of the chain, e.g. C for A.
                MethodDefDeclaration finalMethod = moveMethodMap[endMethod];
                MethodDefDeclaration[] bindingMethods = boundMethodMap[endMethod].ToArray();

                CustomAttributeDeclaration debuggerTargetMethodAttribute = new CustomAttributeDeclaration(
                    this.debuggerTargetMethodAttributeConstructor);
                // One positional argument at index 0, with no name, holding finalMethod as a
                // metadata token.
                debuggerTargetMethodAttribute.ConstructorArguments.Add(
                    new MemberValuePair(
                        MemberKind.Parameter,
                        0,
                         String.Empty,
                        new SerializedValue(
                            new MetadataTokenSerializationType(module),
                            finalMethod)));
                // The chain's first method points forward to the final body, and the next
                // attribute makes the final body point back to the first method.
                endMethod.CustomAttributes.Add(debuggerTargetMethodAttribute);

                CustomAttributeDeclaration debuggerSourceMethodAttribute = new CustomAttributeDeclaration(
                    this.debuggerSourceMethodAttributeConstructor);
                debuggerSourceMethodAttribute.ConstructorArguments.Add(
                    new MemberValuePair(
                        MemberKind.Parameter,
                        0,
                        String.Empty,
                        new SerializedValue(
                            new MetadataTokenSerializationType(module),
                            endMethod)));
                finalMethod.CustomAttributes.Add(debuggerSourceMethodAttribute);

                // One binding attribute per binding method filed under endMethod, each placed on
                // endMethod itself.
                for (int i = 0; i < bindingMethods.Length; i++)
                {
                    CustomAttributeDeclaration debuggerBindingMethodAttribute = new CustomAttributeDeclaration(
                        this.debuggerBindingMethodAttributeConstructor);
                    debuggerBindingMethodAttribute.ConstructorArguments.Add(
                        new MemberValuePair(
                            MemberKind.Parameter,
                            0,
                             String.Empty,
                            new SerializedValue(
                                new MetadataTokenSerializationType(module),
                                bindingMethods[i])));
                    endMethod.CustomAttributes.Add(debuggerBindingMethodAttribute);
                }
            }

            // Apply debugger extensions to debugged declarations.
            IAnnotationRepositoryService annotationRepository =
                this.Project.GetService<IAnnotationRepositoryService>(false);
            // Without an annotation repository the enhancement passes are skipped, but the
            // attributes above have already been added.
            if (annotationRepository == null)
            {
                return true;
            }

            // Enumerates declarations annotated with RequiresDebuggerEnhancementAttribute.
            IEnumerator<IAnnotationInstance> debuggedDeclarationEnumerator =
                annotationRepository.GetAnnotationsOfType(
                    module.FindType(typeof(RequiresDebuggerEnhancementAttribute)).GetTypeDefinition(BindingOptions.Default),
                    true,
                    true);
            while (debuggedDeclarationEnumerator.MoveNext())
            {
                IType type = debuggedDeclarationEnumerator.Current.TargetElement as IType;
                // The attribute's first constructor argument is read as the step-over behavior
                // handed to the enhancer.
                DebuggerStepOverAspectBehavior behavior =
                    (DebuggerStepOverAspectBehavior)
                        debuggedDeclarationEnumerator.Current.Value.ConstructorArguments[0].Value.Value;
                // When the annotation sits on an attribute class, the enhancement goes to each
                // declaration annotated with that class rather than to the class itself; any other
                // target is enhanced directly.
                if (type != null && type.IsAssignableTo(attributeType.TranslateType(type.Module)))
                {
                    IEnumerator<IAnnotationInstance> memberEnumerator =
                        annotationRepository.GetAnnotationsOfType(
                            (TypeDefDeclaration)debuggedDeclarationEnumerator.Current.TargetElement,
                            false,
                            false);
                    while (memberEnumerator.MoveNext())
                    {
                        // targetType is the attribute class here, so for a member that is a type
                        // definition the plug-in enhancer is chosen by the attribute class, not by
                        // the member.
                        this.AddCustomAttributes(memberEnumerator.Current.TargetElement, behavior, type);
                    }
                }
                else
                {
                    // type is null when the target is not a type; AddCustomAttributes reads it
                    // only for type definitions.
                    this.AddCustomAttributes(debuggedDeclarationEnumerator.Current.TargetElement, behavior, type);
                }
            }

            // Apply debugger extensions to aspects.
            if (this.hierarchyService == null)
            {
                return true;
            }

            // Each type in this module derived from IAspect gets the plug-in enhancer registered
            // for it, with the default step-over behavior; types with no enhancer are skipped
            // without a message.
            IEnumerator<TypeDefDeclaration> aspectEnumerator =
                this.hierarchyService.GetDerivedTypesEnumerator(
                    module.FindType(typeof(IAspect)).GetTypeDefinition(BindingOptions.Default),
                    true,
                    module);
            while (aspectEnumerator.MoveNext())
            {
                IDebuggerAspectEnhancer aspectEnhancer =
                    this.plugInManager.GetDebuggerAspectEnhancer(aspectEnumerator.Current);
                if (aspectEnhancer != null)
                {
                    aspectEnhancer.Enhance(
                        aspectEnumerator.Current,
                        DebuggerStepOverAspectBehavior.Default);
                }
            }

            return true;
        }

        /// <summary>
        /// Non-type declarations use the default enhancer; a type definition needs a plug-in
        /// enhancer for targetType, and when none exists a warning LA0161 naming targetType is
        /// written and nothing is enhanced.
        /// </summary>
        private void AddCustomAttributes(
            MetadataDeclaration declaration,
            DebuggerStepOverAspectBehavior behavior,
            IType targetType)
        {
            IDebuggerAspectEnhancer enhancer = this.defaultEnhancer;
            if (declaration is TypeDefDeclaration)
            {
                enhancer = this.plugInManager.GetDebuggerAspectEnhancer(targetType);
                if (enhancer == null)
                {
                    AspectWeaverMessageSource.Instance.Write(
                        (IMetadataDeclaration)targetType,
                        SeverityType.Warning,
                        "LA0161",
                        targetType.GetDisplayName());
                    return;
                }
            }

            enhancer.Enhance(declaration, behavior);
        }

        /// <summary>
        /// Only stores the pair for Execute; nothing is stored while DebuggerExtensionsDisabled is
        /// true.
        /// </summary>
        public void SetBindingMethod(MethodDefDeclaration sourceMethod, MethodDefDeclaration bindingMethod)
        {
            if (this.DebuggerExtensionsDisabled)
            {
                return;
            }

            this.bindingMethodRecords.Add(new BindingMethodRecord(sourceMethod, bindingMethod));
        }

        /// <summary>
        /// Stores one move for Execute; the order of calls does not matter for chaining because
        /// Execute rebuilds chains from the maps.
        /// </summary>
        public void MoveMethodBody(MethodDefDeclaration sourceMethod, MethodDefDeclaration targetMethod)
        {
            if (this.DebuggerExtensionsDisabled)
            {
                return;
            }

            this.moveMethodRecords.Add(new MoveMethodRecord(sourceMethod, targetMethod));
        }

        /// <summary>
        /// With extensions enabled, wraps the body in try/finally and marks the entry and the
        /// finally with dedicated sequence points; with them disabled, it only puts a hidden
        /// sequence point before the body.
        /// </summary>
        public void WrapTrampolineWithFinally(MethodDefDeclaration method)
        {
            if (this.DebuggerExtensionsDisabled)
            {
                // Nesting moves the existing body into a child of a fresh root, so the new block
                // can be placed before it.
                method.MethodBody.RootInstructionBlock = method.MethodBody.RootInstructionBlock.Nest();
                InstructionBlock block = method.MethodBody.RootInstructionBlock
                    .AddChildBlock(null, NodePosition.Before, null);
                InstructionSequence instructionSequence = block
                    .AddInstructionSequence(null, NodePosition.After, null);
                using (InstructionWriter writer = InstructionWriter.GetInstance())
                {
                    writer.AttachInstructionSequence(instructionSequence);
                    // The sequence point is marked hidden for the debugger, and the nop gives it
                    // an instruction to attach to.
                    writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
                    writer.EmitInstruction(OpCodeNumber.Nop);
                    writer.DetachInstructionSequence();
                }

                return;
            }

            // Returns become leave instructions because IL cannot return from inside a protected
            // block; the result exposes an entry block for the marker and a principal block that
            // receives the finally handler.
            IMethodBodyRestructurer<IMethodBodyRestructureResult> restructurer =
                method.CreateMethodBodyRestructurer(MethodBodyRestructureOptions.ChangeReturnInstructions
                    | MethodBodyRestructureOptions.UseLeave
                    | MethodBodyRestructureOptions.CreateEntryBlock
                    | MethodBodyRestructureOptions.CreateLeaveBlock);
            using (InstructionWriter writer = InstructionWriter.GetInstance())
            {
                IMethodBodyRestructureResult restructureResult = restructurer.Restructure(writer);
                InstructionSequence instructionSequence = restructureResult.EntryBlock
                    .AddInstructionSequence(
                        null,
                        NodePosition.After,
                        null);
                writer.AttachInstructionSequence(instructionSequence);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.TrampolineWithFinally);
                writer.EmitInstruction(OpCodeNumber.Nop);
                writer.DetachInstructionSequence();
                // Handler body: a Finally sequence point on a nop, then endfinally, which IL
                // requires to close a finally handler.
                InstructionBlock finallyBlock = method.MethodBody.CreateInstructionBlock();
                restructureResult.PrincipalBlock.AddExceptionHandlerFinally(
                    finallyBlock,
                    NodePosition.After,
                    null);
                instructionSequence = finallyBlock.AddInstructionSequence(
                    null,
                    NodePosition.After,
                    null);
                writer.AttachInstructionSequence(instructionSequence);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Finally);
                writer.EmitInstruction(OpCodeNumber.Nop);
                writer.EmitInstruction(OpCodeNumber.Endfinally);
                writer.DetachInstructionSequence();
            }
        }
    }
}
