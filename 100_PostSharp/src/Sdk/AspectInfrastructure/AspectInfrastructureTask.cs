/*
 * Runs the aspect infrastructure weaving step for one project. Initialize creates the
 * transformation collection, looks up services, and creates the code weaver and weaving helper.
 * Execute then visits the target elements of the transformation collection. For each one it orders
 * that element's transformations and runs them through a pipeline chosen by metadata token type,
 * then weaves the code and disposes the weaver. Ordering filters by method semantic, drops
 * dependency-free null placeholders, sorts by aspect dependencies and can reverse the result. The
 * task also records declaration redirections in a tag and caches, per field or property, an
 * EnhancedLocationInfo whose optional OnInstanceInitialized method is called from instance
 * constructors.
 */
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure.AcessorCodeGeneration;
using PostSharp.Sdk.AspectInfrastructure.AspectCollection;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines;
using PostSharp.Sdk.AspectWeaver.CilAccessorInterpreter;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Comments;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Extensions;
using PostSharp.Sdk.WeavingSymbols;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.Graphs;
using PostSharp.Sdk.AspectInfrastructure.TransformationTemplates;
using IAsyncStateMachineTypeSyntax = PostSharp.Sdk.CodeModel.Helpers.IAsyncStateMachineTypeSyntax;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Main class of the aspect infrastructure weaver.
    /// </summary>
    public sealed partial class AspectInfrastructureTask : Task
    {
        private readonly TagCollection tags = new TagCollection();

        /// <summary>
        /// One EnhancedLocationInfo per field or property, so repeated
        /// PrepareLocationForEnhancement calls reuse the same encapsulation and hook method instead
        /// of creating them again.
        /// </summary>
        private readonly Dictionary<IMember, EnhancedLocationInfo> fixedUpLocations = new Dictionary<IMember, EnhancedLocationInfo>();

        private Weaver codeWeaver;

        /// <summary>
        /// Tag key under which SetRedirection stores a replacement declaration and
        /// GetRedirectedDeclaration reads it back.
        /// </summary>
        private static readonly TagId redirectionTagId = TagId.Register("FD22F69E-FB5E-4580-8C09-3731B21FD1C8" );
        /// <summary>
        /// Null until the first GetImplementationDetailsType call, which creates it and adds it to
        /// the module; every later call returns this same instance.
        /// </summary>
        private TypeDefDeclaration implementationDetailType;
        private ITypeInitializationService typeInitializationService;
        private ICompilerAdapterService compilerAdapterService;

        public TransformationInstanceCollection TransformationInstances { get; private set; }

        /// <summary>
        /// Must run before Execute, which needs TransformationInstances and the code weaver created
        /// here.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            this.TransformationInstances = new TransformationInstanceCollection(this.Project.Module);
            this.typeInitializationService = this.Project.GetService<ITypeInitializationService>(true);
            this.compilerAdapterService = this.Project.GetService<ICompilerAdapterService>(true);
            this.codeWeaver = new Weaver(this.Project);
            this.WeavingHelperInternal = new WeavingHelper( this.Project.Module );
        }

        /// <summary>
        /// Creates the module-level implementation details type lazily, so a module gets it only
        /// when some caller asks for it and gets it at most once per task.
        /// </summary>
        public TypeDefDeclaration GetImplementationDetailsType()
        {
            if (this.implementationDetailType == null)
            {
                this.implementationDetailType = new TypeDefDeclaration()
                                                    {
                                                        Name = ImplementationNameGenerator.GetImplementationTypeName( this.Project.Module, "Aspects" ),
                                                        Attributes = TypeAttributes.BeforeFieldInit,
                                                    };
                this.Project.Module.Types.Add( this.implementationDetailType );
            }

            return this.implementationDetailType;
        }

        internal Weaver CodeWeaverInternal
        {
            get { return this.codeWeaver; }
        }

        internal TagCollection Tags
        {
            get { return this.tags; }
        }

        internal WeavingHelper WeavingHelperInternal { get; private set; }

        public TypeInitializationManager TypeInitializationManager => this.typeInitializationService.TypeInitializationManager;

        public SymAspectModule SymAspectModule { get; private set; }

        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;
            // Set at the start of Execute, so the property is null before Execute runs.
            this.SymAspectModule = SymAspectModule.GetInstance( module, true );

            #region Execute transformations

            // Measure is reached through a null-conditional call, so when benchmarking is off the
            // using statement receives null and simply measures nothing.
            using (CoreBenchmark.AspectInfrastructure?.Measure("ExecuteTransformations"))
            {
                // Each target element starts with a fresh PipelineTransversalState and no method
                // semantic; if the visit reports failure, Execute returns false without weaving.
                if ( !this.TransformationInstances.Visit( targetElement => 
                    this.ExecuteTransformations(targetElement, new PipelineTransversalState(), MethodSemantics.None) ) )
                    return false;
            }

            #endregion

            // Errors can be reported through the messenger even when the visit succeeded, so the
            // count is checked separately before weaving.
            if (Messenger.Current.ErrorCount > 0)
                return false;

            using (CoreBenchmark.AspectInfrastructure?.Measure("Weave"))
            {
                this.codeWeaver.Weave();
            }

            // The weaver is disposed right after weaving; Dispose(bool) calls it again only
            // through the null-conditional check.
            this.codeWeaver.Dispose();

            // Catches errors reported during Weave itself.
            if (Messenger.Current.ErrorCount > 0)
                return false;

            return true;
        }

     
        /// <summary>
        /// Delegates to the event pipeline, which records method as the fire accessor of the event.
        /// </summary>
        internal static void SetEventFireSemantic(EventDeclaration @event, MethodDefDeclaration method)
        {
            EventTransformationPipeline.SetFireSemantic(@event, method);
        }

        /// <summary>
        /// Executes all pipelines related to targetElement
        /// </summary>
        /// <param name="targetElement">The metadata used for selecting all transformations that will be applied by this method.</param>
        /// <param name="state">Transversal state.</param>
        /// <returns><b>true</b> if all transformations executed without errors, otherwise <b>false</b>.</returns>
        internal bool ExecuteTransformations(IMetadataDeclaration targetElement, PipelineTransversalState state, MethodSemantics semantic)
        {
            // Entry point with the normal, non-reversed order; the cast throws
            // InvalidCastException if the declaration is not a MetadataDeclaration.
            return this.ExecuteTransformations( (MetadataDeclaration) targetElement, state, semantic, false );
        }

        internal bool ExecuteTransformations(MetadataDeclaration targetElement, PipelineTransversalState state, MethodSemantics semantic, bool reversePipeline)
        {
            // Checked on every call, so a cancelled build stops before the next target element is
            // processed.
            BuildCancellationManager.CancellationToken.ThrowIfCancellationRequested();

            // Null-conditional tracing: nothing is formatted when tracing is off.
            CoreTrace.AspectInfrastructure?.WriteLine( "Executing transformations on {0} {1}, semantic={2}", targetElement.GetTokenType(), targetElement, semantic );

            TokenType tokenType = targetElement.GetTokenType();

            IDependencyTransformationInstance[] transformations;

            // A sorting failure returns false before any pipeline exists. An element with no
            // transformations still reaches a pipeline, with an empty or null array.
            if (!this.TryGetOrderedTransformations(targetElement, semantic, reversePipeline, out transformations))
                return false;

            TransformationPipeline pipeline;
            // Methods get a pipeline from MethodTransformationPipeline.GetPipeline, which also
            // sees the transformations and semantic. Fields and properties share the location
            // pipeline, events get the event pipeline, and any other token type goes to the
            // generic pipeline.
            switch (tokenType)
            {
                case TokenType.MethodDef:
                    pipeline = MethodTransformationPipeline.GetPipeline(this, targetElement, transformations, semantic);
                    break;

                case TokenType.FieldDef:
                case TokenType.Property:
                    pipeline = new LocationTransformationPipeline(this);
                    break;

                case TokenType.Event:
                    pipeline = new EventTransformationPipeline(this);
                    break;

                default:
                    pipeline = new GenericTransformationPipeline(this);
                    break;
            }

            CoreTrace.AspectInfrastructure?.WriteLine( "Pipeline: {0}", pipeline );


            return pipeline.ExecutePipeline(targetElement, transformations, state, semantic);
        }

        /// <summary>
        /// For an ordinary semantic the input array is returned as is. For an extended semantic a
        /// same-length array is built. A transformation stays in its slot only when it implements
        /// IExtendedSemanticsTransformationInstance and its SupportedSemantics shares a bit with
        /// the semantic; every other slot becomes the shared NullTransformationInstance. Example:
        /// [A supporting OnInstanceInitialized, B without extended support] becomes [A, Null].
        /// </summary>
        private static T[] FilterTransformations<T>(T[] transformations, MethodSemantics semantic)
        {
            if (!ExtendedMethodSemantics.IsExtended(semantic))
            {
                return transformations;
            }

            T[] filteredTransformations = new T[transformations.Length];
            for (int i = 0; i < transformations.Length; i++)
            {
                IExtendedSemanticsTransformationInstance extendedTransformationInstance = transformations[i] as IExtendedSemanticsTransformationInstance;
                // Bitwise overlap: a transformation supporting Setter | OnInstanceInitialized
                // qualifies for OnInstanceInitialized.
                if (extendedTransformationInstance != null && (extendedTransformationInstance.SupportedSemantics & semantic) != 0)
                {
                    filteredTransformations[i] = transformations[i];
                }
                else
                {
                    // The double cast needs T to accept NullTransformationInstance; here T is
                    // IDependencyTransformationInstance.
                    filteredTransformations[i] = (T)(object)NullTransformationInstance.Instance;
                }
            }

            return filteredTransformations;
        }

        /// <summary>
        /// Returns true with a null or empty output when the element has no transformations.
        /// Returns false only when the dependency sort fails. Otherwise it outputs the surviving
        /// transformations in execution order, reversed when reversePipeline is set.
        /// </summary>
        internal bool TryGetOrderedTransformations(MetadataDeclaration targetElement, MethodSemantics semantic, bool reversePipeline, out IDependencyTransformationInstance[] orderedTransformationsOnThisTarget)
        {
            orderedTransformationsOnThisTarget = FilterTransformations( this.TransformationInstances.GetItems( targetElement), semantic);
            if (orderedTransformationsOnThisTarget == null || orderedTransformationsOnThisTarget.Length == 0)
            {
                CoreTrace.AspectInfrastructure?.WriteLine("No transformation available.");
                return true;
            }

            // Aspect ordering could be expansive. Remove NullTransformationInstance instances that do not have dependencies before performing the aspect ordering. 
            int nullTransformationInstanceCount = 0;
            
            // Only placeholders without dependencies are counted; placeholders that carry
            // dependencies stay, so the sort still sees their ordering constraints.
            foreach (var instance in orderedTransformationsOnThisTarget)
            {
                if (instance is NullTransformationInstance && instance.Dependencies == null)
                {
                    nullTransformationInstanceCount++;
                }
            }

            if (nullTransformationInstanceCount > 0)
            {
                // Example: 5 entries with 2 dependency-free placeholders give a 3-slot array. If
                // every entry is such a placeholder, the array is empty and the copy loop is
                // skipped.
                var orderedTransformationsOnThisTargetWithNewSize = new IDependencyTransformationInstance[orderedTransformationsOnThisTarget.Length - nullTransformationInstanceCount];

                if (orderedTransformationsOnThisTargetWithNewSize.Length > 0)
                {
                    int newArrayIndex = 0;
                    foreach (var instance in orderedTransformationsOnThisTarget)
                    {
                        if ((instance is NullTransformationInstance) && instance.Dependencies == null)
                        {
                            continue;
                        }

                        orderedTransformationsOnThisTargetWithNewSize[newArrayIndex] = instance;
                        newArrayIndex++;
                    }
                }

                orderedTransformationsOnThisTarget = orderedTransformationsOnThisTargetWithNewSize;
            }

            // An empty array skips sorting and succeeds. Sort receives the array by reference and
            // may replace it with the ordered one.
            if (orderedTransformationsOnThisTarget.Length != 0 && !AspectDependencyResolver.Sort(targetElement, true, ref orderedTransformationsOnThisTarget ))
            {
                CoreTrace.AspectInfrastructure?.WriteLine("Error during sorting.");
                return false;
            }

            // The reversal comes after sorting, so a reversed pipeline runs the exact inverse of
            // the dependency order.
            if (reversePipeline)
                Array.Reverse(orderedTransformationsOnThisTarget);

            return true;
        }


        /// <summary>
        /// Sets a redirection from a member metadata to another member metadata.
        /// Specificially, it sets the <see cref="AspectInfrastructureTask.GetRedirectedDeclaration"/> property of <paramref name="originalDeclaration"/> to <paramref name="redirectedDeclaration"/>.
        /// </summary>
        /// <param name="originalDeclaration"></param>
        /// <param name="redirectedDeclaration"></param>
        internal static void SetRedirection(MetadataDeclaration originalDeclaration, MetadataDeclaration redirectedDeclaration)
        {
            // The redirection is kept as a tag on the original declaration; FixUpField uses it to
            // point an encapsulated field at its new property.
            originalDeclaration.SetTag<IMetadataDeclaration>(redirectionTagId, redirectedDeclaration);
        }

        /// <summary>
        /// Gets the metadata declaration that has been replaced by another metadata declaration. This would typically
        /// be the case for an aspect weaver that replaces a method body, an attribute, or anything else.
        /// </summary>
        /// <param name="originalDeclaration">The declaration that is the subject to this request.</param>
        /// <returns>The metadata declaration that replaced <paramref name="originalDeclaration"/>, or
        /// <paramref name="originalDeclaration"/> if no metadata declaration have been set.</returns>
        public static IMetadataDeclaration GetRedirectedDeclaration(IMetadataDeclaration originalDeclaration, bool recursive)
        {
            // Example: with A redirected to B and B to C, a recursive lookup on A returns C and a
            // non-recursive one returns B; a declaration without the tag returns itself.
            IMetadataDeclaration redirection = originalDeclaration.GetTag<IMetadataDeclaration>(redirectionTagId);
            if (redirection == null)
            {
                return originalDeclaration;
            }
            else if (recursive)
            {
                return GetRedirectedDeclaration(redirection, true);
            }
            else
            {
                return redirection;
            }
        }


        /// <summary>
        /// Dispatches on the member kind; any member that is neither a property nor a field is an
        /// assertion failure. Each kind is fixed up once and cached. The requirement flags are
        /// checked on every call, though, so a later call asking for OnInstanceInitialized adds the
        /// method to info created earlier without it.
        /// </summary>
        internal EnhancedLocationInfo PrepareLocationForEnhancement(IMember member, bool requireSetterAndWriteRewriting, bool requireOnInitialized )
        {
            switch (member)
            {
                case PropertyDeclaration property:
                    return this.FixUpProperty(property, requireSetterAndWriteRewriting, requireOnInitialized );
                case FieldDefDeclaration fieldDef:
                    return this.FixUpField(fieldDef, requireOnInitialized);
                default:
                    throw new AssertionFailedException();
            }
        }

        private EnhancedLocationInfo FixUpProperty(PropertyDeclaration property, bool requireSetterAndWriteRewriting, bool requireOnInitialized)
        {
            // On first sight the backing field comes from the compiler adapter service. If it
            // returns null, Field stays null and no OnInstanceInitialized method is ever created
            // for this property.
            if (!this.fixedUpLocations.TryGetValue(property, out EnhancedLocationInfo info))
            {
                // compilerAdapterService.GetBackingField will fix up the property in case of EnC. 
                FieldDefDeclaration fieldDef = this.compilerAdapterService.GetBackingField(property);
                info = new EnhancedLocationInfo(fieldDef, property);
                this.fixedUpLocations.Add(property, info);
            }

            // Setter and write rewriting is requested on each call that asks for it; the cache
            // does not record whether it was already done.
            if (requireSetterAndWriteRewriting)
            {
                this.CodeWeaverInternal.FixUpProperty(property);
            }

            // Static properties never get an instance hook, and the null check on the method means
            // it is created at most once per property.
            if (requireOnInitialized && (!property.IsStatic) && (info.OnInstanceInitializedMethod == null && info.Field != null))
            {
                info.OnInstanceInitializedMethod = this.CreateOnInstanceInitializedMethod(info.Field, isProperty: true, property.DeclaringType, property.Name);
            }

            return info;
        }

        private EnhancedLocationInfo FixUpField(FieldDefDeclaration field, bool requireOnInitialized)
        {
            if (!this.fixedUpLocations.TryGetValue(field, out EnhancedLocationInfo info))
            {
                // The field is encapsulated into a property once; the redirection lets
                // GetRedirectedDeclaration map the field to that property.
                FieldEncapsulation encapsulation = this.CodeWeaverInternal.EncapsulateField(field, true);
                SetRedirection(field, encapsulation.Property);

                info = new EnhancedLocationInfo(field, encapsulation.Property);
                this.fixedUpLocations.Add(field, info);
            }

            if (requireOnInitialized)
            {
                // As with properties, static fields never get an instance hook, and the method is
                // created at most once.
                if (!field.IsStatic)
                {
                    if (info.OnInstanceInitializedMethod == null)
                    {
                        // The method name is based on the automatic property name when the
                        // compiler adapter knows one, otherwise the cleaned debugger special name,
                        // otherwise the raw field name.
                        string propertyName = this.compilerAdapterService.GetAutomaticPropertyName(field.Name)
                                           ?? DebuggerSpecialNames.GetCleanName(field.Name)
                                           ?? field.Name;

                        info.OnInstanceInitializedMethod = this.CreateOnInstanceInitializedMethod(field, isProperty: false, field.DeclaringType, propertyName );
                    }

                }
            }

            return info;
        }

        private MethodDefDeclaration CreateOnInstanceInitializedMethod(FieldDefDeclaration field, bool isProperty, TypeDefDeclaration declaringType, string name )
        {
            // GetUniqueName keeps the generated name distinct among the declaring type's existing
            // methods.
            string methodName = declaringType.Methods.GetUniqueName(
                DebuggerSpecialNames.GetDeclarationSpecialName(name + "_OnInstanceInitialized{0}"));

            // A private instance method with no parameters; it returns void once the return
            // parameter below is set, and its body is not built here.
            MethodDefDeclaration methodDef = new MethodDefDeclaration()
                                      {
                                          Name = methodName,
                                          Attributes = MethodAttributes.Private,
                                          CallingConvention = CallingConvention.HasThis
                                      };

            declaringType.Methods.Add( methodDef );
            methodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter( declaringType.Module.Cache.GetIntrinsic( IntrinsicType.Void ) );
            methodDef.AddCompilerGeneratedAttribute();

            // Registered with instance scope, so the type initialization manager calls the
            // client's Emit when building instance initialization, which inserts the call to this
            // method.
            this.TypeInitializationManager.RegisterClient(declaringType, new LocationInitializationClient(field, isProperty, methodDef), TypeInitializationClientScopes.Instance);

            return methodDef;
        }

        /// <summary>
        /// Gets the <see cref="AspectInfrastructureTask"/> instance.
        /// </summary>
        /// <param name="project">Current build project.</param>
        /// <returns>The unique instance of the task.</returns>
        public static AspectInfrastructureTask GetTask(Project project)
        {
            // The task is looked up under the name "AspectInfrastructure"; the cast throws if a
            // task of another type is registered under that name.
            return (AspectInfrastructureTask)project.Tasks["AspectInfrastructure"];
        }

        protected override void Dispose(bool disposing)
        {
            // Null-conditional because codeWeaver is only assigned in Initialize.
            this.codeWeaver?.Dispose();

            base.Dispose(disposing);
        }

        partial class LocationInitializationClient : ITypeInitializationClient, IAspectDependencyObject, IPriorityAwareDependencyObject
        {
            /// <summary>
            /// The generated hook method that the emitted constructor code calls.
            /// </summary>
            private readonly MethodDefDeclaration onInitializedMethod;
            private readonly int priority;
            private readonly IList<AspectDependency> dependencies;

            /// <summary>
            /// Reports no effects, so no dependency condition on effects matches this client.
            /// </summary>
            bool IAspectDependencyObject.HasEffect(string effect) => false;

            IList<AspectDependency> IAspectDependencyObject.Dependencies => this.dependencies;

            string IAspectDependencyObject.GetDisplayName() => "Calls " + this.onInitializedMethod.Name + " from the instance constructor";

            bool IAspectDependencyObject.IsCommutative { get; }

            /// <summary>
            /// Adds a new instruction sequence after the block's contents and attaches the writer
            /// to it. It then loads this (ldarg.0) and calls the hook, and finally detaches the
            /// writer. The hook is a HasThis method registered only for instance scope, so this is
            /// always available as its argument.
            /// </summary>
            void ITypeInitializationClient.Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
            {
                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After);

                writer.AttachInstructionSequence(sequence);


                writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                // The canonical generic instance is called so the call is also valid when the
                // declaring type is generic.
                writer.EmitInstructionMethod(OpCodeNumber.Call, this.onInitializedMethod.GetCanonicalGenericInstance());


                writer.DetachInstructionSequence();
            }

            bool ITypeInitializationClient.IsBeforeFieldInitSupported { get; }

            int IPriorityAwareDependencyObject.Priority { get => this.priority; }

            /// <summary>
            /// Orders this client before any dependency object whose role is AspectInstantiation or
            /// AspectUserInitialization; either role is enough because of the Or condition.
            /// </summary>
            private static readonly AspectDependency staticDependency =
                new AspectDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before,
                                     new OrDependencyCondition(new AspectRoleDependencyCondition("AspectInstantiation"),
                                                               new AspectRoleDependencyCondition("AspectUserInitialization")));

        }
    }


    /// <summary>
    /// Pairs a location's field and property with an optional instance-initialization hook. For an
    /// enhanced field, Field is the original field and Property its encapsulating property. For a
    /// property, Field is its backing field, which may be null.
    /// </summary>
    public class EnhancedLocationInfo
    {
        public FieldDefDeclaration Field { get; }

        public PropertyDeclaration Property { get; }

        /// <summary>
        /// Assigned by the fixup methods at most once, and only for non-static locations.
        /// </summary>
        public MethodDefDeclaration OnInstanceInitializedMethod { get; internal set; }

        internal EnhancedLocationInfo( FieldDefDeclaration field, PropertyDeclaration property )
        {
            this.Field = field;
            this.Property = property;
        }

        /// <summary>
        /// Yields the getter, the setter and the hook, in that order, skipping any that are absent
        /// or not method definitions. Example: a read-only property with a hook yields (Getter,
        /// get) then (OnInstanceInitialized, hook).
        /// </summary>
        internal IEnumerable<(MethodSemantics semantics, MethodDefDeclaration method)> GetAccessors()
        {
            if ( this.Property.Getter is MethodDefDeclaration getter )
            {
                yield return (MethodSemantics.Getter, getter);
            }

            if ( this.Property.Setter is MethodDefDeclaration setter )
            {
                yield return (MethodSemantics.Setter, setter);
            }

            if ( this.OnInstanceInitializedMethod != null )
            {
                yield return (ExtendedMethodSemantics.OnInstanceInitialized, this.OnInstanceInitializedMethod);
            }
        }
    }
}
