/*
 * Replaces each call to an intercepted method with a call to a generated "hook" method whose body
 * runs the aspect transformations and then invokes the original target. ExecutePipeline registers
 * an Advice with the code weaver. At every call site the weaver reaches, the Advice asks
 * GetCallSiteWrapperMethodSpec for a hook and emits a call to it. GetCallSiteWrapperMethodSpec
 * chooses which type hosts the hook from the target's accessibility and the call kind. It reuses a
 * cached hook or builds one with CreateHook and CreateHookMethod, then instantiates it with the
 * call site's generic arguments. Hooks are cached per host type and target method in a dictionary
 * kept in the task's tags, so every pipeline instance of the same task shares it.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Diagnostics;
using PostSharp.Sdk.Utilities;

#endregion

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    internal class MethodCallTransformationPipeline : MethodTransformationPipeline
    {
        public MethodCallTransformationPipeline(AspectInfrastructureTask task)
            : base(task)
        {
            // Every pipeline built for the same task reads the same tag, so they all share one
            // hook cache. The first one to run creates the dictionary and stores it.
            this.hooks = this.Task.Tags.GetTag<Dictionary<TypeDefDeclaration, Dictionary<IMethod, HookInfo>>>(insteadOfMethodCallHooksGuid);

            if (this.hooks == null)
            {
                this.hooks = new Dictionary<TypeDefDeclaration, Dictionary<IMethod, HookInfo>>();
                this.Task.Tags.SetTag(insteadOfMethodCallHooksGuid, this.hooks);
            }
        }

        /// <summary>
        /// Only registers the advice; no hook is built here. Hooks are created lazily as the weaver
        /// visits each call site of the target.
        /// </summary>
        public override bool ExecutePipeline(MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic)
        {
            // Register for weaving the call site wrappers.
            Task.CodeWeaverInternal.RegisterClient(new Advice(this, (MethodDefDeclaration)targetElement, transformations));
            return true;
        }

        /// <summary>
        /// Key under which the shared hook dictionary is stored in the task's tags.
        /// </summary>
        private static readonly TagId insteadOfMethodCallHooksGuid = TagId.Register("{1BB038B9-49CC-4297-82FA-E201B95DAD8C}");

        /// <summary>
        /// Describes call hooks already generated: every time we process a method call, we first check
        /// if we have not already created the corresponding hook.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, Dictionary<IMethod, HookInfo>> hooks;

        /// <summary>
        /// One cache entry per host type and target method. A virtual-call (callvirt) site and a
        /// non-virtual (call) site get separate wrappers, because their bodies invoke the target
        /// differently.
        /// </summary>
        private class HookInfo
        {
            public MethodDefDeclaration VirtualWrapper;
            public MethodDefDeclaration NonVirtualWrapper;
            /// <summary>
            /// Holds whatever map SetCachedHook was last given for this entry.
            /// GetCallSiteWrapperMethodSpec passes the hook-to-target map returned by CreateHook.
            /// The virtual and non-virtual wrappers share this single slot.
            /// </summary>
            public GenericMap CallerToHookGenericMap;
        }

        /// <summary>
        /// Weaver client bound to one target method. It subscribes to instead-of-call join points
        /// on that method and turns each call site into a call to a hook.
        /// </summary>
        private class Advice : IAdvice, IWeaverClient
        {
            private readonly MethodDefDeclaration targetMethodDef;
            private readonly MethodCallTransformationPipeline parent;
            private readonly IDependencyTransformationInstance[] transformations;

            public Advice(MethodCallTransformationPipeline parent, MethodDefDeclaration targetMethodDef, IDependencyTransformationInstance[] transformations)
            {
                this.parent = parent;
                this.transformations = transformations;
                this.targetMethodDef = targetMethodDef;
            }

            public int Priority => 0;

            /// <summary>
            /// Every call site the weaver reports for the target is woven; there is no filtering.
            /// </summary>
            public bool RequiresWeave(WeavingContext context)
            {
                return true;
            }

            public void Weave(WeavingContext context, InstructionBlock block)
            {
                // The call instruction's operand can be a generic instance or a member reference,
                // not just the definition. The callvirt test decides whether the virtual or the
                // non-virtual wrapper is used.
                IMethod hookMethodSpec = this.parent.GetCallSiteWrapperMethodSpec(
                    this.targetMethodDef,
                    context.JoinPoint.Instruction.MethodOperand,
                    context.Method.DeclaringType,
                    context.JoinPoint.Instruction.OpCodeNumber == OpCodeNumber.Callvirt, this.transformations);

                // The arguments of the original call are already on the stack. For an instance
                // target the receiver comes first and becomes the hook's leading parameter, so a
                // plain call to the hook consumes the same stack.
                InstructionSequence callSequence = block.MethodBody.CreateInstructionSequence();
                block.AddInstructionSequence(callSequence, NodePosition.Before, null);
                context.InstructionWriter.AttachInstructionSequence(callSequence);
                // Reuses the original call's sequence point so the debugger maps the new call to
                // the same source location.
                context.InstructionWriter.EmitSymbolSequencePoint(context.JoinPoint.Instruction.SymbolSequencePoint);
                context.InstructionWriter.EmitInstructionMethod(OpCodeNumber.Call, hookMethodSpec);
                context.InstructionWriter.DetachInstructionSequence();
            }

            #region IWeaverClient Members

            void IWeaverClient.ProvisionAdvices(Weaver weaver)
            {
                // Restricts the instead-of-call advice to calls whose target is this pipeline's
                // method.
                weaver.AddMethodLevelAdvice(this, null, JoinPointKinds.InsteadOfCall, new Singleton<MetadataDeclaration>(this.targetMethodDef));
                return;
            }

            #endregion
        }

        /// <summary>
        /// Two-level lookup, host type first, then target method. Returns false when either level
        /// is missing. It also returns false when the entry exists but only the wrapper for the
        /// other call kind has been built, which makes the caller create the missing one.
        /// </summary>
        private bool TryGetCachedHook(MethodDefDeclaration targetMethodDef, TypeDefDeclaration containerType,
            bool virtualCall, out MethodDefDeclaration hookMethod, out GenericMap genericMap)
        {
            Dictionary<IMethod, HookInfo> containerTypeHooks;
            if (!this.hooks.TryGetValue(containerType, out containerTypeHooks))
            {
                hookMethod = null;
                genericMap = GenericMap.Empty;
                return false;
            }

            HookInfo hookDictionary;
            if (!containerTypeHooks.TryGetValue(targetMethodDef, out hookDictionary))
            {
                hookMethod = null;
                genericMap = GenericMap.Empty;
                return false;
            }

            hookMethod = virtualCall ? hookDictionary.VirtualWrapper : hookDictionary.NonVirtualWrapper;
            genericMap = hookDictionary.CallerToHookGenericMap;
            return hookMethod != null;
        }

        /// <summary>
        /// Creates the missing dictionary levels and fills in only the wrapper slot matching
        /// virtualCall. The generic map is overwritten every time.
        /// </summary>
        private void SetCachedHook(MethodDefDeclaration targetMethodDef, TypeDefDeclaration containerType,
                                       bool virtualCall, MethodDefDeclaration hookMethod, GenericMap genericMap)
        {
            Dictionary<IMethod, HookInfo> containerTypeHooks;
            if (!this.hooks.TryGetValue(containerType, out containerTypeHooks))
            {
                containerTypeHooks = new Dictionary<IMethod, HookInfo>();
                this.hooks.Add(containerType, containerTypeHooks);
            }

            HookInfo hookDictionary;
            if (!containerTypeHooks.TryGetValue(targetMethodDef, out hookDictionary))
            {
                hookDictionary = new HookInfo();
                containerTypeHooks.Add(targetMethodDef, hookDictionary);
            }

            if (virtualCall)
                hookDictionary.VirtualWrapper = hookMethod;
            else
                hookDictionary.NonVirtualWrapper = hookMethod;

            hookDictionary.CallerToHookGenericMap = genericMap;
        }

        /// <summary>
        /// Declares the hook's signature (name, attributes, generic parameters, return type,
        /// parameters) inside containerType, with no body. It also returns three generic maps that
        /// CreateHook needs to write the body and that the caller needs to instantiate the hook.
        /// </summary>
        private void CreateHookMethod(MethodDefDeclaration targetMethodDef, TypeDefDeclaration containerType, string postfix,
                                      bool hookInDerivedType,
                                      GenericMap hookToCallerTypeGenericMap,

                      out MethodDefDeclaration hookMethod,
                      out GenericMap callerToHookGenericMap,
                      out GenericMap hookToTargetGenericMap,
                      out GenericMap hookToCallerGenericMap)
        {
            ModuleDeclaration module = this.Task.Project.Module;

            // Create the hook method declaration.
            hookMethod = new MethodDefDeclaration();

            bool isFreeFunction;

            // A hook in a derived or caller type mirrors the target's static flag and calling
            // convention. An instance target therefore gets an instance hook, and the receiver is
            // passed as the implicit this.
            if (hookInDerivedType)
            {
                string targetMethodName = targetMethodDef.Name;
                hookMethod.Name = containerType.Methods.GetUniqueName(DebuggerSpecialNames.GetDeclarationSpecialName(postfix + "{0}", targetMethodName, DebuggerSpecialDeclarationKind.LambdaMethod));
                // These three access bits cover the whole member-access field, so the hook keeps
                // the target's accessibility together with its static flag.
                hookMethod.Attributes = targetMethodDef.Attributes & (MethodAttributes.Static |
                    MethodAttributes.Private | MethodAttributes.Family | MethodAttributes.FamANDAssem);

                hookMethod.CallingConvention = targetMethodDef.IsStatic ? CallingConvention.Default : CallingConvention.HasThis;
                isFreeFunction = false;
            }
            else
            {
                // The hook lives in a shared type, so the target's declaring type name is prefixed
                // to avoid clashes. GetUniqueName still disambiguates overloads.
                string targetMethodName = targetMethodDef.DeclaringType.GetReflectionName( ReflectionNameOptions.XmlDocOptions) + "." + targetMethodDef.Name;
                hookMethod.Name = containerType.Methods.GetUniqueName(DebuggerSpecialNames.GetDeclarationSpecialName(postfix + "{0}", targetMethodName, DebuggerSpecialDeclarationKind.LambdaMethod));
                // Private (1) ORed with FamANDAssem (2) gives the Assembly access value (3), so
                // the free-function hook is static and internal.
                hookMethod.Attributes = MethodAttributes.Static | MethodAttributes.Private | MethodAttributes.FamANDAssem;

                isFreeFunction = true;
            }

            containerType.Methods.Add(hookMethod);
            // Excludes the hook from weaving. The hook's body itself calls the target, so it must
            // not be treated as a method to weave.
            this.Task.CodeWeaverInternal.IgnoreMethod(hookMethod);

            int addedGenericParameterCount = 0;
            // A free-function hook sits outside the target's generic type, so the type's generic
            // parameters are re-declared as leading method parameters of the hook. For example,
            // for Foo<T>.Bar<U> the hook gets method parameters (T, U) at ordinals 0 and 1.
            if (targetMethodDef.DeclaringType.IsGenericDefinition && !hookInDerivedType)
            {
                // Map type generic arguments to method generic arguments.
                ITypeSignature[] typeArguments = new ITypeSignature[targetMethodDef.DeclaringType.GenericParameters.Count];
                ITypeSignature[] methodArguments = new ITypeSignature[targetMethodDef.GenericParameters.Count];
                ITypeSignature[] hookArguments = new ITypeSignature[methodArguments.Length + typeArguments.Length];

                // Builds both directions of the mapping. Target type parameter i becomes hook
                // method parameter i, and target method parameter i becomes hook method parameter
                // n+i. Going back, the first n hook parameters map to the type parameters and the
                // rest to the method parameters.
                for (int i = 0; i < typeArguments.Length; i++)
                {
                    typeArguments[i] = GenericParameterTypeSignature.GetInstance(module, i, GenericParameterKind.Method);
                    hookArguments[i] = GenericParameterTypeSignature.GetInstance(module, i, GenericParameterKind.Type);
                }
                for (int i = 0; i < methodArguments.Length; i++)
                {
                    methodArguments[i] = GenericParameterTypeSignature.GetInstance(module, i + typeArguments.Length, GenericParameterKind.Method);
                    hookArguments[i + typeArguments.Length] = GenericParameterTypeSignature.GetInstance(module, i, GenericParameterKind.Method);
                }

                // For Foo<T>.Bar<U>, callerToHook maps T to !!0 and U to !!1. hookToTarget maps
                // !!0 to !0 and !!1 to !!0.
                callerToHookGenericMap  = new GenericMap(module, typeArguments, methodArguments);
                hookToTargetGenericMap  = new GenericMap(module, null, hookArguments);

                foreach (GenericParameterDeclaration genericParameterDef in targetMethodDef.DeclaringType.GenericParameters)
                {
                    GenericParameterDeclaration clonedDef = genericParameterDef.Clone(module);
                    // Variance is stripped because the CLI allows variance only on interface and
                    // delegate type parameters, never on method parameters.
                    clonedDef.Attributes &= ~GenericParameterAttributes.VarianceMask;
                    clonedDef.Kind = GenericParameterKind.Method;

                    hookMethod.GenericParameters.Add(clonedDef);
                    clonedDef.Constraints.AddRangeCloned(genericParameterDef.Constraints, callerToHookGenericMap);
                }

                addedGenericParameterCount = typeArguments.Length;
                hookToCallerGenericMap = callerToHookGenericMap;
            }
            else
            {
                // No type parameters are moved here. Both maps keep the host type's own generic
                // context and map the target's method parameters one-to-one onto the hook's method
                // parameters.
                callerToHookGenericMap =
                    new GenericMap(
                        module,
                        containerType.GetGenericContext(GenericContextOptions.None),
                        module.Cache.GetGenericParameterArray(targetMethodDef.GenericParameters.Count,
                                                       GenericParameterKind.Method)
                        );

                // hookToCaller uses the type map supplied by the caller, which for derived-type
                // hooks translates the target's base-type parameters into the host type's
                // parameters.
                hookToTargetGenericMap = callerToHookGenericMap;

                // there is no type to map, but there may be parameters in the caller to map
                hookToCallerGenericMap = new GenericMap(module, hookToCallerTypeGenericMap, callerToHookGenericMap.GetGenericMethodParameters());
            }

            foreach (GenericParameterDeclaration genericParameterDef in targetMethodDef.GenericParameters)
            {
                GenericParameterDeclaration clonedDef = genericParameterDef.Clone(module);
                clonedDef.Attributes &= ~GenericParameterAttributes.VarianceMask;
                // Method parameters come after any re-declared type parameters. In the
                // Foo<T>.Bar<U> example, U moves from ordinal 0 to ordinal 1.
                clonedDef.Ordinal += addedGenericParameterCount;
                clonedDef.Kind = GenericParameterKind.Method;

                hookMethod.GenericParameters.Add(clonedDef);
                clonedDef.Constraints.AddRangeCloned(genericParameterDef.Constraints, hookToCallerGenericMap);
            }

            hookMethod.ReturnParameter = targetMethodDef.ReturnParameter.Clone(module);

            // Map signatures to the new method declaring type.
            hookMethod.ReturnParameter.ParameterType = hookMethod.ReturnParameter.ParameterType.MapGenericArguments(hookToCallerGenericMap);

            // One extra slot is reserved for a possible receiver parameter.
            hookMethod.Parameters.EnsureCapacity(targetMethodDef.Parameters.Count + 1);

            int parameterOffset;
            // A static free function has no implicit this, so an instance target's receiver
            // becomes an explicit first parameter. The target's own parameters then shift by one.
            if (isFreeFunction && !targetMethodDef.IsStatic)
            {
                ParameterDeclaration thisParameter = new ParameterDeclaration { Name = "~this" };

                ITypeSignature type;
                if (targetMethodDef.DeclaringType.IsGenericDefinition)
                {
                    type = ((IGenericTypeDefinition)targetMethodDef.DeclaringType.Translate(module)).GetGenericInstance(hookToCallerGenericMap);
                }
                else
                {
                    var declaringType = targetMethodDef.DeclaringType;

                    IntrinsicType primitiveType;
                    // A declaring type whose name converts to an intrinsic is represented by the
                    // intrinsic signature rather than a translated reference.
                    if (IntrinsicTypeSignature.TryConvertTypeNameToIntrinsicType(declaringType.Name, out primitiveType))
                    {
                        type = module.Cache.GetIntrinsic(primitiveType);
                    }
                    else
                    {
                        type = declaringType.Translate(module);
                    }
                }

                // For value types the receiver on the stack is an address, as with any value-type
                // instance call, so the parameter is wrapped in a pointer signature.
                if (targetMethodDef.DeclaringType.IsValueType())
                    type = new PointerTypeSignature(type, true);

                thisParameter.ParameterType = type;
                hookMethod.Parameters.Add(thisParameter);
                parameterOffset = 1;
            }
            else
            {
                parameterOffset = 0;
            }

            foreach (ParameterDeclaration parameterDef in targetMethodDef.Parameters)
            {
                ParameterDeclaration clonedDef = parameterDef.Clone(module);
                // Ordinals are shifted past the receiver parameter when one was added, and types
                // are rewritten into the hook's generic context.
                clonedDef.Ordinal = parameterOffset + parameterDef.Ordinal;
                clonedDef.ParameterType = clonedDef.ParameterType.MapGenericArguments(hookToCallerGenericMap);
                hookMethod.Parameters.Add(clonedDef);
            }

            CompilerGeneratedAttributeHelper.AddAttributes(hookMethod);
        }

        /// <summary>
        /// Declares the hook and gives it a body. The body consists of an empty block that the
        /// transformation pipeline fills, followed by an epilogue that returns the result variable.
        /// </summary>
        private void CreateHook(MethodDefDeclaration targetMethodDef, TypeDefDeclaration hookDeclaringType, GenericMap baseTypeToHookDeclaringTypeGenericMap, bool virtualCall, bool hookInDerivedType, IDependencyTransformationInstance[] transformations,
                                       out MethodDefDeclaration hookMethod, out GenericMap hookToTargetGenericMap)
        {
            ModuleDeclaration module = hookDeclaringType.Module;

            GenericMap hookToCallerGenericMap;
            GenericMap callerToHookGenericMap;
            // The "v" postfix gives virtual-call wrappers names that differ from non-virtual ones
            // for the same target and host type.
            this.CreateHookMethod(targetMethodDef, hookDeclaringType, virtualCall ? "v" : "", hookInDerivedType, 
                baseTypeToHookDeclaringTypeGenericMap,
                out hookMethod, out callerToHookGenericMap, 
                out hookToTargetGenericMap, 
                out hookToCallerGenericMap);

            // Write the hook method body.
            using (InstructionWriter writer = InstructionWriter.GetInstance())
            {
                IGenericMethodDefinition template = (IGenericMethodDefinition)targetMethodDef.Translate(module);

                // Create the method body.
                hookMethod.MethodBody = new MethodBodyDeclaration();
                hookMethod.MethodBody.RootInstructionBlock = hookMethod.MethodBody.CreateInstructionBlock();

                // rootBlock is added before the epilogue block. The transformations write into it,
                // while the epilogue below stays last in the body.
                InstructionBlock rootBlock = hookMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

                // Create the rest of the method body.
                InstructionBlock methodBodyBlock = hookMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

                InstructionSequence methodBodySequence = methodBodyBlock.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(methodBodySequence);

                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                LocalVariableSymbol retVariable;

                // For a non-void target, a return-value local is declared. The epilogue loads it
                // and returns it, so the transformed code must store the result there.
                if (
                        !hookMethod.ReturnParameter.ParameterType.IsIntrinsic(
                            IntrinsicType.Void
                            )
                    )
                {
                    retVariable =
                        hookMethod.MethodBody.RootInstructionBlock.DefineLocalVariable(
                            hookMethod.ReturnParameter.ParameterType,
                            DebuggerSpecialNames.GetReturnValueVariableName( targetMethodDef.Domain ) );

                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, retVariable);
                }
                else
                {
                    retVariable = null;
                }

                writer.EmitInstruction(OpCodeNumber.Ret);

                writer.DetachInstructionSequence();

                // A derived-type hook resolves the target's canonical instance against the host
                // type. A free-function hook resolves it against the target's own declaring type.
                IGenericTypeDefinition mappedDeclaringType = hookInDerivedType ? hookDeclaringType : (IGenericTypeDefinition)((IMember)template).DeclaringType;

                // The mapping expresses the target method and its declaring type in the hook's
                // generic context. The pipeline then runs the supplied transformations with an
                // InvokeMethodInterception appended, which receives the virtual flag, the target,
                // and the base-type map (used only when the hook is in a derived type).
                CanonicalMethodMapping mapping = new CanonicalMethodMapping(
                    Task,
                    ((ITypeSignature)mappedDeclaringType.GetCanonicalGenericInstance()).MapGenericArguments(callerToHookGenericMap),
                    ((IMethodSignature)template.GetCanonicalGenericInstance()).MapGenericArguments(hookToCallerGenericMap),
                    hookToCallerGenericMap,
                    targetMethodDef );

                // Transform body

                ExecuteMethodBodyTransformationPipeline(
                    targetMethodDef,
                    targetMethodDef,
                    MethodSemantics.None,
                    rootBlock,
                    TransformationPipeline.AppendTransformation(transformations, new InvokeMethodInterception(this, virtualCall, template, hookInDerivedType ? baseTypeToHookDeclaringTypeGenericMap : GenericMap.Empty, hookDeclaringType)),
                    mapping,
                    retVariable,
                    methodBodySequence,
                    hookDeclaringType,
                    new PipelineTransversalState());
            }
        }

        /// <summary>
        /// Picks the hook's host type, reuses or creates the hook, and returns it instantiated with
        /// the generic arguments of this particular call site.
        /// </summary>
        private IMethod GetCallSiteWrapperMethodSpec(MethodDefDeclaration targetMethodDef, IMethod targetMethodSpec, TypeDefDeclaration originatingType,
            bool virtualCall, IDependencyTransformationInstance[] transformations)
        {
            ModuleDeclaration module = this.Task.Project.Module;
            GenericMap hookToCallerTypeGenericMap = originatingType.GetGenericContext(GenericContextOptions.None);

            GenericMap callerToHookTypeGenericMap;
            TypeDefDeclaration hookContainerType;

            bool targetMethodIsVirtual = (targetMethodDef.Attributes & MethodAttributes.Virtual) != 0;
            // A virtual method counts as a leaf when it is final, its type is sealed, or the call
            // targets a value type. A non-virtual call to such a method can then be made from
            // anywhere.
            bool targetMethodIsLeaf = (targetMethodDef.Attributes & MethodAttributes.Final) != 0
                             || targetMethodDef.DeclaringType.IsSealed || targetMethodSpec.DeclaringType.IsValueType();

            bool hookInDerivedType;

            MethodAttributes accessibility = targetMethodDef.Attributes & MethodAttributes.MemberAccessMask;

            // Private members, and non-public members of nested types, are reachable only from
            // within their type hierarchy. The hook is therefore placed in the calling type
            // itself, and the generic maps are the caller's identity context.
            if (accessibility == MethodAttributes.Private || accessibility == MethodAttributes.PrivateScope ||
                (targetMethodDef.DeclaringType.DeclaringType != null && !VisibilityHelper.IsPublicOrInternal(targetMethodDef)))
            {
                hookInDerivedType = true;
                hookToCallerTypeGenericMap = originatingType.GetGenericContext(GenericContextOptions.None); // neutral
                callerToHookTypeGenericMap = originatingType.GetGenericContext(GenericContextOptions.None); // neutral
                hookContainerType = originatingType;
            }
            else if (accessibility == MethodAttributes.Family ||
                     (accessibility == MethodAttributes.FamORAssem && !ReferenceEquals(targetMethodDef.DeclaringType.Module, module)) ||
                     (!virtualCall && targetMethodIsVirtual && !targetMethodIsLeaf))
            {
                // In the last case, we need to pretend that the target type actually derives from the originating type, which
                // is the worst case scenario.
                hookInDerivedType = true;

                // Find the topmost base type of the originating type that is defined in the current module.
                TypeDefDeclaration cursorType = originatingType;
                // Walks up the base chain while base types are definitions in this module,
                // following generic base instances. It ends at the topmost local base, so callers
                // in different derived types of this module share one cached hook. hookToCaller
                // accumulates each generic base instantiation along the way.
                hookContainerType = null;
                hookToCallerTypeGenericMap = originatingType.GetGenericContext(GenericContextOptions.None);

                while (cursorType != null)
                {
                    hookContainerType = cursorType;
                    TypeSpecDeclaration baseTypeSpec = cursorType.BaseType as TypeSpecDeclaration;
                    if (baseTypeSpec != null)
                    {
                        GenericTypeInstanceTypeSignature baseTypeSignature = (GenericTypeInstanceTypeSignature)baseTypeSpec.Signature;
                        cursorType = baseTypeSignature.GenericDefinition as TypeDefDeclaration;
                        if (cursorType != null)
                        {
                            GenericMap baseTypeGenericMap = baseTypeSignature.GetGenericContext(GenericContextOptions.None);
                            hookToCallerTypeGenericMap = baseTypeGenericMap.Apply(hookToCallerTypeGenericMap);
                        }
                    }
                    else
                    {
                        cursorType = cursorType.BaseType as TypeDefDeclaration;
                    }
                }

                // Map the generic arguments from the hook container type down to the target declaring type.
                cursorType = hookContainerType;
                // Walks from the host type up to the target's declaring type, composing each
                // generic base instantiation into a map from the target's type parameters to the
                // host's. This relies on the declaring type being an ancestor of the host type.
                callerToHookTypeGenericMap = hookContainerType.GetGenericContext(GenericContextOptions.None);

                while (!ReferenceEquals(cursorType, targetMethodDef.DeclaringType))
                {
                    TypeSpecDeclaration baseTypeSpec = cursorType.BaseType as TypeSpecDeclaration;
                    if (baseTypeSpec != null)
                    {
                        GenericTypeInstanceTypeSignature baseTypeSignature = (GenericTypeInstanceTypeSignature)baseTypeSpec.Signature;
                        cursorType = ((ITypeSignature)baseTypeSignature.GenericDefinition).GetTypeDefinition(BindingOptions.Default);
                        if (cursorType != null)
                        {
                            GenericMap baseTypeGenericMap = baseTypeSignature.GetGenericContext(GenericContextOptions.None);
                            baseTypeGenericMap = baseTypeGenericMap.Translate(module);
                            callerToHookTypeGenericMap = baseTypeGenericMap.Apply(callerToHookTypeGenericMap);
                        }
                    }
                    else
                    {
                        cursorType = ((ITypeSignature)cursorType.BaseType).GetTypeDefinition(BindingOptions.Default);
                    }
                }
            }
            else
            {
                hookInDerivedType = false;
                callerToHookTypeGenericMap = GenericMap.Empty;
                // Publicly reachable targets get a free-function hook in the task's shared
                // implementation-details type, with no type-level mapping.
                hookContainerType = this.Task.GetImplementationDetailsType();
            }

            MethodDefDeclaration hookMethod;
            GenericMap hookToTargetGenericMap;

            // Keyed by host type, so the same target can have separate hooks in several types.
            if (!this.TryGetCachedHook(targetMethodDef, hookContainerType, virtualCall, out hookMethod, out hookToTargetGenericMap))
            {
                this.CreateHook(targetMethodDef, hookContainerType, callerToHookTypeGenericMap, virtualCall, hookInDerivedType, transformations, out hookMethod,
                    out hookToTargetGenericMap);
                this.SetCachedHook(targetMethodDef, hookContainerType, virtualCall, hookMethod, hookToTargetGenericMap);
            }

            GenericMap callerToHookGenericMap;

            // For a derived-type hook, the type arguments come from the cached hook-to-target map
            // rewritten into the caller's context. The method arguments are taken directly from
            // the call site.
            if (hookInDerivedType)
            {
                // The caller and the hook are both caller's generic parameters.
                callerToHookGenericMap =
                    new GenericMap(
                        module,
                        hookToTargetGenericMap.MapGenericTypeParameters(hookToCallerTypeGenericMap),
                        ((IGeneric)targetMethodSpec).GetGenericContext(GenericContextOptions.None).GetGenericMethodParameters()
                        );
            }
            else
            {
                // The hook-to-target map is composed with the call site's arguments. For a call to
                // Foo<int>.Bar<string>, !!0 maps to !0 and then to int, and !!1 maps to !!0 and
                // then to string, giving hook<int, string>.
                callerToHookGenericMap =
                    hookToTargetGenericMap.Apply(
                        ((IGeneric)targetMethodSpec).GetGenericContext(GenericContextOptions.None)
                        );
            }

            // The instance returned is what Advice.Weave emits as the call operand.
            return hookMethod.GetGenericInstance(callerToHookGenericMap);
        }
    }
}
