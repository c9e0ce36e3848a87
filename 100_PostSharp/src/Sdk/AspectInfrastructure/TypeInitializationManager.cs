/*
 * Weaves aspect initialization into a module: callers register initialization clients per type and
 * scope, and Implement then generates supporting methods and advices and runs the weaver once.
 * Instance clients end up in a generated private initializer, which is called after construction,
 * after the protected InitializeAspects method, from an OnDeserializing method on serializable or
 * data-contract types, and from a generated MemberwiseClone override. OnInstanceConstructed
 * clients need each constructor split into a trampoline and a depth constructor with a trailing
 * ConstructorDepth argument, so the hook runs only when the outermost constructor finishes.
 * Static, module and before-instance-constructor clients become advices on static constructors, on
 * the <Module> type and on instance constructors. Registration must happen before Implement, which
 * reads the collected dictionaries and disposes the weaver at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Aspects;
using System.Diagnostics;
using System.Runtime.Serialization;
using PostSharp.Sdk.Collections;
using PostSharp.Aspects.Advices;
using System.Reflection;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// <para>Weaves the infrastructure required for initializing aspects associated with a module or a type.</para>
    /// <para>
    /// Requires two services: <see cref="IMulticastAttributeService"/> and <see cref="ITypeHierarchyService"/>.
    /// </para>
    /// </summary>
    public sealed partial class TypeInitializationManager : IDisposable
    {
        /// <summary>
        /// Identifies roles involved in aspect infrastructure.
        /// </summary>
    
        public static class StandardRoles
        {
            /// <summary>
            /// Identifies acts that initialize the reflection model.
            /// </summary>
            public const string ReflectionInitialization = "ReflectionInitialization";

            /// <summary>
            /// Identifies acts that initialize the infrastructure for the assembly.
            /// </summary>
            public const string AspectInfrastructure = "AspectInfrastructure";

            /// <summary>
            /// Identifies acts that instantiate aspects defined in the assembly.
            /// </summary>
            public const string AspectInstantiation = "AspectInstantiation";

            /// <summary>
            /// Identifies acts of user initialization of aspects.
            /// </summary>
            public const string AspectUserInitialization = "AspectUserInitialization";

            /// <summary>
            /// Identifies the advice that initializes an aspect instance.
            /// </summary>
            public const string InitializeAspectInstanceAdvice = "InitializeAspectInstanceAdvice";

            /// <summary>
            /// Identifies the advice invoked once aspects are initialized.
            /// </summary>
            public const string OnAspectsInitializedAdvice = "OnAspectsInitializedAdvice";

            /// <summary>
            /// Identifies acts of system initialization of aspects.
            /// </summary>
            public const string AspectSystemInitialization = "AspectSystemInitialization";


        }
     

        /// <summary>
        /// Tag set on an original constructor, pointing to the depth constructor that holds its
        /// body; RedirectConstructorAdvice reads it, and also sets it on constructors from other
        /// modules once their depth variant is found.
        /// </summary>
        static readonly TagId depthConstructorTagId = TagId.Register("00E1D347-4503-4179-9CAC-C22D1003EF85");
        /// <summary>
        /// Tag set on a type, pointing to the MemberwiseClone override generated for it;
        /// MemberwiseCloneAdvice walks base types looking for it.
        /// </summary>
        private static readonly TagId memberwiseTagId = TagId.Register("56486DF0-C34E-4982-88B6-B6A0EA5CBDFF");


        /// <summary>
        /// Set in the constructor to an instance signature returning void with no parameters; used
        /// to look up and create the InitializeAspects and OnInstanceConstructed methods, and as
        /// the return type source of generated methods.
        /// </summary>
        readonly MethodSignature protectedMethodSignature;

        /// <summary>
        /// Types whose clients include Instance, InstanceStage2 or OnInstanceConstructed scope;
        /// Implement generates the protected methods from these entries.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, ClientSet> instanceClients = new Dictionary<TypeDefDeclaration, ClientSet>();
        /// <summary>
        /// Types with Static-scope clients; each entry becomes a before-static-constructor advice.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, ClientSet> staticClients = new Dictionary<TypeDefDeclaration, ClientSet>();
        /// <summary>
        /// Types with BeforeInstanceConstructor-scope clients; each entry becomes a
        /// before-instance-constructor advice.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, ClientSet> beforeInstanceConstructorClients = new Dictionary<TypeDefDeclaration, ClientSet>();

        /// <summary>
        /// AfterInstanceInitialization advices queued while InitializeAspects methods are
        /// generated; Implement hands them to the weaver only after every protected method exists.
        /// </summary>
        private readonly List<KeyValuePair<TypeDefDeclaration, IAdvice>> typeLevelAdvices = new List<KeyValuePair<TypeDefDeclaration, IAdvice>>();
        private readonly Project project;
        private readonly Weaver codeWeaver;

        private readonly IType onDeserializingAttributeType;
        private readonly IMethod onDeserializingAttributeConstructor;
        private readonly IType streamingContextType;
        private readonly IMethod objectMemberwiseCloneMethod;
        private readonly IMethod constructorDepthGetZeroMethod;
        private readonly IMethod constructorDepthIncrementMethod;
        private readonly IMethod constructorDepthIsZeroMethod;
        /// <summary>
        /// Clients for the module-wide static initializer, filled by both RegisterClient overloads.
        /// </summary>
        private readonly ClientSet moduleClients = new ClientSet();
        private readonly IMethod hasOnInstanceConstructedAttributeConstructor;
        /// <summary>
        /// Types whose constructors must be split into trampoline and depth constructor: types with
        /// OnInstanceConstructed clients, their derived types in the module, and types annotated
        /// with HasOnInstanceConstructedAttribute.
        /// </summary>
        private readonly Set<TypeDefDeclaration> typesRequiringConstructorDepth = new Set<TypeDefDeclaration>();
        /// <summary>
        /// Guards the per-type split, so a type reached both directly and as a base is split only
        /// once.
        /// </summary>
        private readonly Set<TypeDefDeclaration> typesTransformedForConstructorDepth = new Set<TypeDefDeclaration>();
        /// <summary>
        /// Constructors whose calls from other constructors must go to a depth variant: every split
        /// constructor plus qualifying constructors of base types from other modules. It is handed
        /// to RedirectConstructorAdvice as the list of call targets.
        /// </summary>
        private readonly List<MetadataDeclaration> constructorsRequiringRedirectionToDepthConstructors = new List<MetadataDeclaration>();
        private readonly ITypeHierarchyService typeHierarchyService;
        /// <summary>
        /// Every registered move-notification service is told when a constructor body moves to its
        /// depth constructor.
        /// </summary>
        private readonly IEnumerable<INotifyMoveMethodBodyService> notifyMoveMethodBodyServices;
        private readonly IMulticastAttributeService multicastAttributeService;
        private readonly ImplementOnInstanceConstructedStrategy implementOnInstanceConstructedStrategy;
        private readonly ImplementInitializeAspectsStrategy implementInitializeAspectsStrategy;
        /// <summary>
        /// Clone clients per type; they run in dependency order inside the generated
        /// MemberwiseClone, after the initializer call.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, Set<ITypeInitializationCloneClient>> cloneClients = new Dictionary<TypeDefDeclaration, Set<ITypeInitializationCloneClient>>();


        /// <summary>
        /// Resolves the services and the runtime members that generated code calls. The strategies
        /// are built first since they only keep a back reference; the serialization types are
        /// looked up without throwing and may be null.
        /// </summary>
        internal TypeInitializationManager(Project project)
        {
            this.project = project;
            this.assets = new Assets(project.Module);
            this.implementInitializeAspectsStrategy = new ImplementInitializeAspectsStrategy(this);
            this.implementOnInstanceConstructedStrategy = new ImplementOnInstanceConstructedStrategy(this);
            this.typeHierarchyService = project.GetService<ITypeHierarchyService>(true);
            this.notifyMoveMethodBodyServices = project.GetServices<INotifyMoveMethodBodyService>();
            this.multicastAttributeService = project.GetService<IMulticastAttributeService>(true);

            ModuleDeclaration module = this.project.Module;
            this.protectedMethodSignature =
                new MethodSignature(
                     module,
                     CallingConvention.HasThis,
                     module.Cache.GetIntrinsic(IntrinsicType.Void),
                     new[] { (ITypeSignature)module.Cache.GetIntrinsic(IntrinsicType.Boolean) },
                     0
                    );

            protectedMethodSignature =
                new MethodSignature(
                     module,
                     CallingConvention.HasThis,
                     module.Cache.GetIntrinsic(IntrinsicType.Void),
                     Array.Empty<ITypeSignature>(),
                     0
                    );

            // object.MemberwiseClone as seen from this module; MemberwiseCloneAdvice targets calls
            // to exactly this method, and generated overrides start their lookup from it.
            objectMemberwiseCloneMethod = module.Cache.GetItem(() => module.FindMethod(module.Cache.GetType(typeof(object), BindingOptions.DisallowIntrinsicSubstitution), "MemberwiseClone"));
            // ConstructorDepth.Zero, IsZero and Increment drive depth tracking: trampolines pass
            // Zero, redirected calls pass the incremented caller depth, and the after-constructor
            // advice tests IsZero. The declaring type of Zero also serves as the depth parameter
            // type.
            constructorDepthGetZeroMethod = module.FindMethod(typeof(ConstructorDepth).GetProperty("Zero").GetGetMethod(), BindingOptions.Default);
            constructorDepthIsZeroMethod = module.FindMethod(typeof(ConstructorDepth).GetProperty("IsZero").GetGetMethod(), BindingOptions.Default);
            constructorDepthIncrementMethod = module.FindMethod(typeof(ConstructorDepth).GetMethod("Increment"), BindingOptions.Default);
            // Marks each unsealed split type; ImplementDepthConstructors later enumerates
            // annotations of this attribute to find more types to split.
            hasOnInstanceConstructedAttributeConstructor = module.FindMethod(typeof(HasOnInstanceConstructedAttribute).GetConstructor(Type.EmptyTypes), BindingOptions.Default);

            // Type of the reason parameter of the generated private initializer.
            this.aspectInitializeReasonType = module.FindType(typeof(AspectInitializationReason));

            this.codeWeaver = new Weaver(project);

            this.onDeserializingAttributeType = (IType)module.FindType(typeof(OnDeserializingAttribute), BindingOptions.DontThrowException);
            // When the module cannot resolve OnDeserializingAttribute the constructor stops here,
            // leaving the attribute constructor and streaming context type null; the weaver and
            // every other member are already set.
            if (this.onDeserializingAttributeType == null)
            {
                return;
            }

            // Parameterless OnDeserializingAttribute constructor, used to mark a generated
            // OnDeserializing method.
            this.onDeserializingAttributeConstructor = this.onDeserializingAttributeType.Methods.GetMethod(
                ".ctor",
                new MethodSignature(module, CallingConvention.HasThis, module.Cache.GetIntrinsic(IntrinsicType.Void), null, 0),
                BindingOptions.Default);

            this.streamingContextType = (IType)module.FindType(typeof(StreamingContext), BindingOptions.DontThrowException);
        }


        internal IProjectServiceProvider ServiceProvider
        {
            get { return this.project; }
        }

        internal ModuleDeclaration Module
        {
            get { return this.project.Module; }
        }

        /// <summary>
        /// Routes the client into each scope collection its flags match; one call with several
        /// flags registers it in several places, and each entry keeps the full flag set, so later
        /// reads still filter by scope. Repeated calls for the same client and type merge their
        /// flags.
        /// </summary>
        public void RegisterClient(TypeDefDeclaration typeDef, ITypeInitializationClient client, TypeInitializationClientScopes scopes)
        {
            if ((scopes & (TypeInitializationClientScopes.Instance | TypeInitializationClientScopes.OnInstanceConstructed | TypeInitializationClientScopes.InstanceStage2)) != 0)
            {
                this.RegisterClient(this.instanceClients, typeDef, client, scopes);
            }

            if ((scopes & TypeInitializationClientScopes.Static) != 0)
            {
                this.RegisterClient(this.staticClients, typeDef, client, scopes);
            }

            if ((scopes & TypeInitializationClientScopes.BeforeInstanceConstructor) != 0)
            {
                this.RegisterClient(this.beforeInstanceConstructorClients, typeDef, client, scopes);
            }

            if ((scopes & TypeInitializationClientScopes.Module) != 0)
            {
                this.moduleClients.RegisterClient(client, scopes);
            }
        }

        /// <summary>
        /// Module-level registration: flags other than Module are ignored, and a call without
        /// Module does nothing.
        /// </summary>
        public void RegisterClient(ITypeInitializationClient client, TypeInitializationClientScopes scopes)
        {
            if ((scopes & TypeInitializationClientScopes.Module) != 0)
            {
                this.moduleClients.RegisterClient(client, scopes);
            }
        }

        /// <summary>
        /// Clone clients are kept per type in a set, so registering the same client twice for a
        /// type has no effect.
        /// </summary>
        public void RegisterCloneClient(TypeDefDeclaration typeDef, ITypeInitializationCloneClient client)
        {
            Set<ITypeInitializationCloneClient> clients;
            if (!this.cloneClients.TryGetValue(typeDef, out clients))
            {
                clients = new Set<ITypeInitializationCloneClient>();
                this.cloneClients.Add(typeDef, clients);
            }

            clients.AddIfAbsent(client);
        }

        /// <summary>
        /// Creates the type's ClientSet on first use, then merges the scopes into it.
        /// </summary>
        private void RegisterClient(Dictionary<TypeDefDeclaration, ClientSet> dictionary, TypeDefDeclaration typeDef, ITypeInitializationClient client, TypeInitializationClientScopes scopes)
        {
            ClientSet entry;

            if (!dictionary.TryGetValue(typeDef, out entry))
            {
                entry = new ClientSet();
                dictionary.Add(typeDef, entry);
            }

            entry.RegisterClient(client, scopes);
        }


        /// <summary>
        /// Clients of one type, or of the module, each with the union of scopes it was registered
        /// with, plus the union over all clients, which lets callers test quickly whether a type
        /// needs a given method.
        /// </summary>
        class ClientSet
        {
            private readonly Dictionary<ITypeInitializationClient, TypeInitializationClientScopes> dictionary = new Dictionary<ITypeInitializationClient, TypeInitializationClientScopes>();
            private TypeInitializationClientScopes combinedScopes;

            public int Count
            {
                get { return this.dictionary.Count; }
            }

            public TypeInitializationClientScopes CombinedScopes
            {
                get { return this.combinedScopes; }
            }

            public void RegisterClient(ITypeInitializationClient client, TypeInitializationClientScopes scopes)
            {
                TypeInitializationClientScopes existingScopes;
                // For a new client TryGetValue leaves existingScopes at zero, so the OR stores
                // just the new flags; registering Instance and then InstanceStage2 leaves both
                // bits set.
                this.dictionary.TryGetValue(client, out existingScopes);
                scopes |= existingScopes;
                this.dictionary[client] = scopes;
                // CombinedScopes only grows; it is never recomputed from the dictionary.
                this.combinedScopes = this.CombinedScopes | scopes;
            }


            /// <summary>
            /// Throws KeyNotFoundException for a client that is not in the set.
            /// </summary>
            public TypeInitializationClientScopes this[ITypeInitializationClient client]
            {
                get { return this.dictionary[client]; }
            }


            /// <summary>
            /// Returns the clients having any of the given scope bits, ordered for the type by
            /// AspectDependencyResolver.
            /// </summary>
            public ITypeInitializationClient[] GetSortedClients(TypeDefDeclaration typeDef, TypeInitializationClientScopes scopes)
            {
                // The array is sized for every client, but only the first i slots are filled; with
                // 3 clients of which 2 match, i ends at 2 and the array is trimmed from 3 to 2.
                ITypeInitializationClient[] sortedClients = new ITypeInitializationClient[this.dictionary.Count];

                int i = 0;

                foreach (var pair in this.dictionary)
                {
                    if ((pair.Value & scopes) != 0)
                    {
                        sortedClients[i] = pair.Key;
                        ++i;
                    }
                }

                // The count i limits the sort to the filled entries.
                AspectDependencyResolver.Sort(typeDef, false, ref sortedClients, i);

                if (sortedClients.Length != i)
                {
                    Array.Resize(ref sortedClients, i);
                }

                return sortedClients;
            }

            /// <summary>
            /// Returns every client regardless of scope, in dictionary order.
            /// </summary>
            public IEnumerable<ITypeInitializationClient> GetClients()
            {
                return this.dictionary.Keys;
            }
        }

        /// <summary>
        /// Ensures a type has a protected, overridable, parameterless instance method of a given
        /// name that chains to the base version, and lets a subclass add the scope-specific
        /// behavior. Results are cached per type, including null when no such method exists in the
        /// chain.
        /// </summary>
        abstract class ProtectedMethodImplementationStrategy
        {
            readonly string methodName;

            /// <summary>
            /// Only clients in these scopes force the method to be created on a type.
            /// </summary>
            private readonly TypeInitializationClientScopes scopes;

            protected ProtectedMethodImplementationStrategy(string methodName, TypeInitializationClientScopes scopes, TypeInitializationManager parent)
            {
                this.methodName = methodName;
                this.Parent = parent;
                this.scopes = scopes;
            }

            protected readonly TypeInitializationManager Parent;


            /// <summary>
            /// Per type, the method found or made and the generic map from the type to that
            /// method's declaring type; shared by GetProtectedMethod and Implement.
            /// </summary>
            readonly Dictionary<TypeDefDeclaration, MethodMappingPair> cache = new Dictionary<TypeDefDeclaration, MethodMappingPair>();


            /// <summary>
            /// Turns a mapping pair into a method reference usable from this module.
            /// </summary>
            IMethod GetProtectedMethodSpec(MethodMappingPair parentMethodMappingPair, GenericMap thisGenericMap, string methodName)
            {
                ModuleDeclaration module = this.Parent.project.Module;

                IMethod protectedMethodSpec;

                TypeDefDeclaration parentTypeDef = parentMethodMappingPair.ProtectedMethod.DeclaringType;

                // For a generic declaring type, the pair's map is translated into this module and
                // resolved through thisGenericMap, giving the closed base instance whose method is
                // then looked up by name and signature; otherwise the definition is simply
                // translated.
                if (parentTypeDef.IsGenericDefinition)
                {
                    INamedType parentTypeSpec = (INamedType)parentTypeDef.Translate(module);
                    GenericTypeInstanceTypeSignature parentTypeInstance = new GenericTypeInstanceTypeSignature(parentTypeSpec, parentMethodMappingPair.GenericMap.Translate(module).Apply(thisGenericMap).GetGenericTypeParameters());

                    IType type = module.TypeSpecs.GetBySignature(parentTypeInstance, true);
                    protectedMethodSpec = type.Methods.GetMethod(
                        methodName,
                        this.Parent.protectedMethodSignature,
                        BindingOptions.Default
                        );

                }
                else
                {
                    protectedMethodSpec = parentMethodMappingPair.ProtectedMethod.Translate(module);
                }

                return protectedMethodSpec;
            }

            /// <summary>
            /// Looks up through the cache and searches the base chain on first use. Since Implement
            /// treats any cached entry as already done, calling this for a type before Implement
            /// has processed it stops later generation for that type.
            /// </summary>
            public IMethod GetProtectedMethod(TypeDefDeclaration typeDef)
            {
                MethodMappingPair mappingPair;

                if (!this.cache.TryGetValue(typeDef, out mappingPair))
                {
                    mappingPair = this.FindProtectedMethod(typeDef, this.methodName);
                    this.cache.Add(typeDef, mappingPair);
                }

                if (mappingPair != null)
                {
                    return this.GetProtectedMethodSpec(mappingPair, typeDef.GetGenericContext(GenericContextOptions.None), this.methodName);
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Walks from the type up its base types, stopping at the first that declares the
            /// method with the protected signature, and composes generic arguments along the way.
            /// Returns null when nothing in the chain declares it.
            /// </summary>
            MethodMappingPair FindProtectedMethod(TypeDefDeclaration typeDef, string methodName)
            {
                GenericMap genericMap = typeDef.GetGenericContext(GenericContextOptions.None);
                MethodDefDeclaration protectedMethod = null;

                IType currentType = typeDef;
                while (true)
                {
                    TypeDefDeclaration currentTypeDef = currentType.GetTypeDefinition();

                    // The signature is translated into each type's module because the chain can
                    // cross module boundaries.
                    protectedMethod = (MethodDefDeclaration)currentTypeDef.Methods.GetMethod(
                        methodName,
                        this.Parent.protectedMethodSignature.Translate(currentTypeDef.Module),
                        BindingOptions.DontThrowException);

                    if (protectedMethod != null)
                    {
                        break;
                    }

                    currentType = currentTypeDef.BaseType;
                    if (currentType == null)
                    {
                        break;
                    }

                    GenericTypeInstanceTypeSignature currentTypeSignature = currentType.GetNakedType(TypeNakingOptions.None) as GenericTypeInstanceTypeSignature;
                    if (currentTypeSignature != null)
                    {
                        // When the base is a generic instance, its arguments are rewritten through
                        // the current map; for C<U> deriving from B<List<U>>, B's parameter ends
                        // up bound to List<U> as seen from C.
                        genericMap = currentTypeSignature.GetGenericContext(GenericContextOptions.None).Apply(genericMap.Translate(currentTypeSignature.Module));
                    }
                }




                if (protectedMethod != null)
                {
                    return new MethodMappingPair
                    {
                        ProtectedMethod = protectedMethod,
                        GenericMap = genericMap
                    };
                }
                else
                {
                    return null;
                }
            }



            /// <summary>
            /// Entry point that discards the mapping pair.
            /// </summary>
            public void Implement(TypeDefDeclaration typeDef)
            {
                MethodMappingPair mappingPair;
                this.Implement(typeDef, out mappingPair);
            }

            /// <summary>
            /// Returns false when an error was reported for this type or a base; nothing is cached
            /// then, so a later call tries again. Base types in the same module are processed
            /// first, recursively, so a generated method can call its base version.
            /// </summary>
            bool Implement(TypeDefDeclaration typeDef, out MethodMappingPair methodMappingPair)
            {
                if (this.cache.TryGetValue(typeDef, out methodMappingPair))
                {
                    return true; // Already done.
                }

                MethodMappingPair baseClassMethodMappingPair = null;
                GenericMap baseClassGenericMap = GenericMap.Empty;

                // Try to get our own method and exit if it does not meet requirements.
                MethodDefDeclaration protectedMethodDef = (MethodDefDeclaration)typeDef.Methods.GetMethod(methodName, this.Parent.protectedMethodSignature, BindingOptions.DontThrowException);
                // A method the type already declares must pass CheckMethodAttributes; the base
                // chain is then not examined at all.
                if (protectedMethodDef != null)
                {
                    if (!CheckMethodAttributes(protectedMethodDef))
                    {
                        return false;
                    }
                }
                else if (typeDef.BaseType != null)
                {
                    // Process the base type.
                    IType baseClassTypeSignature;

                    // For a generic base instance, recursion goes to its definition and the base's
                    // arguments are kept to map back; otherwise the identity map is used.
                    GenericTypeInstanceTypeSignature signature = typeDef.BaseType.GetNakedType(TypeNakingOptions.None) as GenericTypeInstanceTypeSignature;
                    if (signature != null)
                    {
                        baseClassGenericMap = signature.GetGenericContext(GenericContextOptions.None);
                        baseClassTypeSignature = signature.GenericDefinition.GetTypeDefinition();
                    }
                    else
                    {
                        baseClassGenericMap = this.Parent.project.Module.Cache.IdentityGenericMap;
                        baseClassTypeSignature = typeDef.BaseType;
                    }

                    TypeDefDeclaration baseTypeDef = baseClassTypeSignature as TypeDefDeclaration;

                    // Only a base defined in the same module can receive a generated method; for a
                    // base elsewhere an existing method is searched up that base's chain, and the
                    // result may be null.
                    if (baseTypeDef != null && baseTypeDef.Module == typeDef.Module)
                    {
                        if (!this.Implement(baseTypeDef, out baseClassMethodMappingPair))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        baseClassMethodMappingPair = this.FindProtectedMethod(typeDef.BaseType.GetTypeDefinition(), methodName);
                    }


                }

                ClientSet clients;
                // A type without clients in this strategy's scope gets no new code: it records its
                // own method, or the inherited one with the base map composed through
                // baseClassGenericMap. If neither exists, methodMappingPair stays null and null is
                // cached.
                if (!this.Parent.instanceClients.TryGetValue(typeDef, out clients) || (clients.CombinedScopes & this.scopes) == 0 /* No client or not in instance scope*/)
                {
                    if (protectedMethodDef != null)
                    {
                        methodMappingPair = new MethodMappingPair
                        {
                            ProtectedMethod = protectedMethodDef,
                            GenericMap = typeDef.GetGenericContext(GenericContextOptions.None)
                        };
                    }
                    else if (baseClassMethodMappingPair != null)
                    {
                        methodMappingPair = new MethodMappingPair
                        {
                            ProtectedMethod = baseClassMethodMappingPair.ProtectedMethod,
                            GenericMap = baseClassMethodMappingPair.GenericMap.Apply(baseClassGenericMap)
                        };
                    }

                }
                else
                {
                    // We have to do it anyway.

                    if (baseClassMethodMappingPair != null)
                    {
                        MethodDefDeclaration baseClassProtectedMethodDef = baseClassMethodMappingPair.ProtectedMethod;
                        // Overriding needs an overridable base method: a base method that is
                        // neither virtual nor abstract, or is sealed, is reported as PS0116 with
                        // the base method and this type.
                        if ((!baseClassProtectedMethodDef.IsVirtual && !baseClassProtectedMethodDef.IsAbstract) || baseClassProtectedMethodDef.IsSealed)
                        {
                            CoreMessageSource.Instance.Write(
                                baseClassProtectedMethodDef,
                                SeverityType.Error,
                                "PS0116",
                                baseClassProtectedMethodDef,
                                typeDef
                                );

                            return false;
                        }

                        // still have to check this field because we get it from the instance hierarchy, not the implementation hierarchy
                        if (!CheckMethodAttributes(baseClassProtectedMethodDef))
                        {
                            return false;
                        }
                    }


                    if (protectedMethodDef == null)
                    {
                        // Create the protected virtual method.
                        protectedMethodDef =
                            new MethodDefDeclaration
                            {
                                Name = methodName,
                                CallingConvention = CallingConvention.HasThis
                            };

                        if (baseClassMethodMappingPair != null)
                        {
                            // An override keeps the base method's member access and is virtual
                            // without NewSlot, so it takes over the base slot; with no base method
                            // the method opens a new protected virtual slot.
                            protectedMethodDef.Attributes = (baseClassMethodMappingPair.ProtectedMethod.Attributes & MethodAttributes.MemberAccessMask) | MethodAttributes.PrivateScope | MethodAttributes.Virtual;
                        }
                        else
                        {
                            protectedMethodDef.Attributes = MethodAttributes.Family | MethodAttributes.NewSlot | MethodAttributes.Virtual;
                        }

                        // In a sealed type the new method is made final.
                        if (typeDef.IsSealed)
                        {
                            protectedMethodDef.Attributes |= MethodAttributes.Final;
                        }

                        typeDef.Methods.Add(protectedMethodDef);

                        protectedMethodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.Parent.protectedMethodSignature.ReturnType);
                        protectedMethodDef.AddAttributes();
                        protectedMethodDef.AddDebuggerAspectGeneratedCodeAttribute();

                        // The body is a root block holding one child block with two sequences: the
                        // base call or a nop, then ret; behavior is added afterwards by
                        // ImplementSpecificLogic.
                        protectedMethodDef.MethodBody.RootInstructionBlock = protectedMethodDef.MethodBody.CreateInstructionBlock();
                        InstructionBlock callBaseInstructionBlock = protectedMethodDef.MethodBody.CreateInstructionBlock();
                        protectedMethodDef.MethodBody.RootInstructionBlock.AddChildBlock(callBaseInstructionBlock, NodePosition.After, null);

                        InstructionSequence callBaseSequence = protectedMethodDef.MethodBody.CreateInstructionSequence();
                        InstructionSequence returnSequence = protectedMethodDef.MethodBody.CreateInstructionSequence();

                        callBaseInstructionBlock.AddInstructionSequence(callBaseSequence, NodePosition.After, null);
                        callBaseInstructionBlock.AddInstructionSequence(returnSequence, NodePosition.After, null);

                        this.Parent.instructionWriter.AttachInstructionSequence(callBaseSequence);
                        this.Parent.instructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                        if (baseClassMethodMappingPair != null)
                        {
                            // The base version is called non-virtually on this, so the override
                            // chains upward; its reference is built from the base mapping and the
                            // base's generic arguments.
                            IMethod baseClassProtectedMethod = this.GetProtectedMethodSpec(baseClassMethodMappingPair, baseClassGenericMap, methodName);
                            this.Parent.instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                            this.Parent.instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, baseClassProtectedMethod);
                        }
                        else
                        {
                            this.Parent.instructionWriter.EmitNopIfNecessary();
                        }

                        this.Parent.instructionWriter.DetachInstructionSequence();

                        // Add:
                        // return;

                        this.Parent.instructionWriter.AttachInstructionSequence(returnSequence);
                        this.Parent.instructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                        this.Parent.instructionWriter.EmitInstruction(OpCodeNumber.Ret);
                        this.Parent.instructionWriter.DetachInstructionSequence();
                    }

                    // The type's own method is recorded, whether it existed before or was just
                    // created.
                    methodMappingPair = new MethodMappingPair
                    {
                        ProtectedMethod = protectedMethodDef,
                        GenericMap = typeDef.GetGenericContext(GenericContextOptions.None)
                    };

                    // Scope-specific logic runs once per type, on the type's own method, before
                    // the pair is cached.
                    this.ImplementSpecificLogic(typeDef, methodMappingPair, protectedMethodDef, clients);

                }

                this.cache.Add(typeDef, methodMappingPair);
                return true;
            }

            /// <summary>
            /// Implements the protected method (e.g. put stuff into it).
            /// </summary>
            protected abstract bool ImplementSpecificLogic(TypeDefDeclaration typeDef, MethodMappingPair methodMappingPair, MethodDefDeclaration protectedMethod, ClientSet clientSet);
        }

        /// <summary>
        /// Validates a user-written or inherited protected method: on a public unsealed type it
        /// must be virtual, unsealed and public per VisibilityHelper, else PS0117; a static method
        /// gives PS0118. Returns false after writing the error.
        /// </summary>
        private static bool CheckMethodAttributes(MethodDefDeclaration method)
        {
            if (VisibilityHelper.IsPublic(method.DeclaringType)
                && !method.DeclaringType.IsSealed)
            {
                if (!method.IsVirtual
                    || method.IsSealed
                    || !VisibilityHelper.IsPublic(method))
                {
                    CoreMessageSource.Instance.Write(method, SeverityType.Error, "PS0117", method);
                    return false;
                }
            }

            if (method.IsStatic)
            {
                CoreMessageSource.Instance.Write(method, SeverityType.Error, "PS0118", method);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Puts Instance and InstanceStage2 client code into a new private method and calls it on
        /// construction, from the protected InitializeAspects method, on deserialization and from
        /// MemberwiseClone, each time with its own AspectInitializationReason.
        /// </summary>
        class ImplementInitializeAspectsStrategy : ProtectedMethodImplementationStrategy
        {
            const string methodName = "InitializeAspects";

            public ImplementInitializeAspectsStrategy(TypeInitializationManager parent)
                : base(methodName, TypeInitializationClientScopes.Instance, parent)
            {
            }

            protected override bool ImplementSpecificLogic(TypeDefDeclaration typeDef, MethodMappingPair methodMappingPair, MethodDefDeclaration protectedMethod, ClientSet clientSet)
            {
                // The private method's name is made unique within the type from the
                // debugger-special pattern.
                MethodDefDeclaration initializeAspectsPrivateMethod =
                    new MethodDefDeclaration
                    {
                        Attributes = MethodAttributes.Private,
                        CallingConvention = CallingConvention.HasThis,
                        Name = typeDef.Methods.GetUniqueName(DebuggerSpecialNames.GetDeclarationSpecialName("InitializeAspects{0}", null, DebuggerSpecialDeclarationKind.Other))
                    };


                typeDef.Methods.Add(initializeAspectsPrivateMethod);

                // Its only parameter is the reason, which is IL argument 1 after this; it returns
                // void, taken from the protected signature.
                initializeAspectsPrivateMethod.Parameters.Add(new ParameterDeclaration(0, "reason", this.Parent.aspectInitializeReasonType));
                initializeAspectsPrivateMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.Parent.protectedMethodSignature.ReturnType);
                initializeAspectsPrivateMethod.MethodBody.RootInstructionBlock = initializeAspectsPrivateMethod.MethodBody.CreateInstructionBlock();
                initializeAspectsPrivateMethod.AddAttributes();


                // Every Instance client block is appended before any InstanceStage2 block; a
                // client registered with both scopes emits once in each pass.
                this.EmitInvokeClients(typeDef, clientSet, initializeAspectsPrivateMethod, TypeInitializationClientScopes.Instance);
                this.EmitInvokeClients(typeDef, clientSet, initializeAspectsPrivateMethod, TypeInitializationClientScopes.InstanceStage2);

                // The return block is added after the client blocks, so ret comes last in the
                // method.
                InstructionBlock returnBlock = initializeAspectsPrivateMethod.MethodBody.CreateInstructionBlock();
                initializeAspectsPrivateMethod.MethodBody.RootInstructionBlock.AddChildBlock(returnBlock, NodePosition.After, null);
                InstructionSequence returnSequence = initializeAspectsPrivateMethod.MethodBody.CreateInstructionSequence();
                returnBlock.AddInstructionSequence(returnSequence, NodePosition.After, null);
                this.Parent.instructionWriter.AttachInstructionSequence(returnSequence);
                this.Parent.instructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                this.Parent.instructionWriter.EmitInstruction(OpCodeNumber.Ret);
                this.Parent.instructionWriter.DetachInstructionSequence();


                // Calls use the canonical generic instance, so generic types reference the method
                // through their own parameters.
                IMethod initializeAspectsCanonicalInstance = initializeAspectsPrivateMethod.GetCanonicalGenericInstance();

                // Construction path: after instance initialization the private method runs with
                // reason Construction. The advice is only queued here and reaches the weaver near
                // the end of Implement.
                this.Parent.typeLevelAdvices.Add(new KeyValuePair<TypeDefDeclaration, IAdvice>(typeDef,
                    new AfterInstanceInitializationAdvice(this.Parent, initializeAspectsCanonicalInstance)));
                // Protected path: after the protected method body succeeds, the private method
                // runs with reason ProtectedMethod.
                this.Parent.codeWeaver.AddMethodLevelAdvice(new InitializeAspectsProtectedMethodAdvice(initializeAspectsCanonicalInstance), new Singleton<MethodDefDeclaration>(protectedMethod),
                    JoinPointKinds.AfterMethodBodySuccess, null);

                if (!this.ImplementOnDeserializing(initializeAspectsPrivateMethod))
                {
                    return false;
                }

                if (!this.ImplementMemberwiseClone(initializeAspectsPrivateMethod))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Each client emits into its own new child block appended to the root, in dependency
            /// order, using the shared instruction writer.
            /// </summary>
            private void EmitInvokeClients(TypeDefDeclaration typeDef, ClientSet clientSet, MethodDefDeclaration initializeAspectsPrivateMethod, TypeInitializationClientScopes scope)
            {
                ITypeInitializationClient[] sortedClients = clientSet.GetSortedClients(typeDef, scope);

                foreach (ITypeInitializationClient client in sortedClients)
                {
                    if ((clientSet[client] & scope) != 0)
                    {
                        InstructionBlock clientBlock = initializeAspectsPrivateMethod.MethodBody.CreateInstructionBlock();
                        initializeAspectsPrivateMethod.MethodBody.RootInstructionBlock.AddChildBlock(clientBlock, NodePosition.After, null);

                        client.Emit(this.Parent.instructionWriter, clientBlock, scope);
                    }
                }

            }

            /// <summary>
            /// Adds a MemberwiseClone to the type that clones the instance, runs the private
            /// initializer on the copy with reason MemberwiseClone, lets clone clients copy state,
            /// and returns the copy.
            /// </summary>
            private bool ImplementMemberwiseClone(MethodDefDeclaration initializeMethod)
            {
                TypeDefDeclaration typeDef = initializeMethod.DeclaringType;
                // The nearest MemberwiseClone visible from the type, object's or a generated
                // override in a base, bound to this type.
                IMethod cloneMethod = typeDef.FindMethod(this.Parent.objectMemberwiseCloneMethod).GetInstance(typeDef);

                MethodDefDeclaration cloneMethodDef = cloneMethod.GetMethodDefinition();

                MethodDefDeclaration memberwiseCloneMethodDef =
                    new MethodDefDeclaration
                    {
                        Name = "MemberwiseClone",
                        Attributes = MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual,
                        CallingConvention = CallingConvention.HasThis,
                    };

                // If that method cannot be overridden, being sealed or non-virtual as
                // object.MemberwiseClone is, the new one takes a new slot; otherwise it overrides
                // the base override.
                if (cloneMethodDef.IsSealed || !cloneMethod.IsVirtual)
                {
                    memberwiseCloneMethodDef.Attributes |= MethodAttributes.NewSlot;
                }

                typeDef.Methods.Add(memberwiseCloneMethodDef);
                memberwiseCloneMethodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter(cloneMethod.ReturnType);

                bool isValueType = typeDef.IsValueType();
                memberwiseCloneMethodDef.AddAttributes();
                memberwiseCloneMethodDef.MethodBody.RootInstructionBlock = memberwiseCloneMethodDef.MethodBody.CreateInstructionBlock();
                InstructionSequence memberwiseCloneSequence = memberwiseCloneMethodDef.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);


                // This writer is separate from the shared one and is disposed when the block ends.
                using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
                {

                    IType instance = typeDef.GetCanonicalGenericInstance();
                    LocalVariableSymbol variable = memberwiseCloneMethodDef.MethodBody.RootInstructionBlock.DefineLocalVariable(instance, "clone");


                    instructionWriter.AttachInstructionSequence(memberwiseCloneSequence);
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                    // A value type's this is a managed pointer, so the value is loaded and boxed
                    // before the object method is called.
                    if (isValueType)
                    {
                        instructionWriter.EmitInstructionType(OpCodeNumber.Ldobj, instance);
                        instructionWriter.EmitInstructionType(OpCodeNumber.Box, instance);
                    }
                    instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, cloneMethod);
                    // unbox.any casts a reference result, or copies a value type out of its box,
                    // into the local.
                    instructionWriter.EmitInstructionType(OpCodeNumber.Unbox_Any, instance);
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, variable);

                    // A value type passes the local's address as this and uses call; a reference
                    // type passes the reference and uses callvirt.
                    if (isValueType)
                    {
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, variable);
                    }
                    else
                    {
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, variable);
                    }
                    // For a class Foo the sequence so far reads ldarg.0, call MemberwiseClone,
                    // unbox.any Foo, stloc clone, ldloc clone, ldc.i4 MemberwiseClone, callvirt
                    // the initializer.
                    instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, (int)AspectInitializationReason.MemberwiseClone);
                    instructionWriter.EmitInstructionMethod(
                        isValueType ? OpCodeNumber.Call : OpCodeNumber.Callvirt,
                        initializeMethod.GetCanonicalGenericInstance());


                    Set<ITypeInitializationCloneClient> typeCloneClients;
                    if (this.Parent.cloneClients.TryGetValue(typeDef, out typeCloneClients))
                    {
                        // Clone clients run after the initializer, in dependency order; each gets
                        // one delegate that loads the source (this) and one that loads the clone,
                        // in address form for value types.
                        ITypeInitializationCloneClient[] sortedCloneClients = typeCloneClients.ToArray();
                        AspectDependencyResolver.Sort(typeDef, false, ref sortedCloneClients);

                        foreach (ITypeInitializationCloneClient cloneClient in sortedCloneClients)
                        {
                            cloneClient.Emit(instructionWriter, delegate (InstructionWriter w)
                            {
                                w.EmitInstruction(OpCodeNumber.Ldarg_0);
                            },
                            delegate (InstructionWriter w)
                            {
                                if (isValueType)
                                {
                                    w.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, variable);
                                }
                                else
                                {
                                    w.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, variable);
                                }
                            }
                              );

                        }
                    }



                    // The clone is returned, boxed again for a value type to match the base
                    // method's return type.
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, variable);
                    if (isValueType)
                    {
                        instructionWriter.EmitInstructionType(OpCodeNumber.Box, instance);
                    }
                    instructionWriter.EmitInstruction(OpCodeNumber.Ret);
                    instructionWriter.DetachInstructionSequence();
                }


                // The tag lets MemberwiseCloneAdvice send calls made for this type or its derived
                // types to this method.
                typeDef.SetTag<MethodDefDeclaration>(memberwiseTagId, memberwiseCloneMethodDef);

                // Its own call of the base MemberwiseClone is not redirected to itself.
                this.Parent.codeWeaver.IgnoreMethod(memberwiseCloneMethodDef);

                return true;
            }

            /// <summary>
            /// Only types with the Serializable flag or a DataContract attribute get
            /// deserialization initialization; others return true at once.
            /// </summary>
            private bool ImplementOnDeserializing(MethodDefDeclaration privateMethod)
            {
                TypeDefDeclaration typeDef = privateMethod.DeclaringType;
                if ((typeDef.Attributes & TypeAttributes.Serializable) == 0 && !this.Parent.ContainsDataContractAttribute(typeDef))
                {
                    return true;
                }

                // See whether there is an existing method with an OnDeserializingAttribute.
                MethodDefDeclaration onDeserializingMethodDef = null;
                // The first method carrying OnDeserializingAttribute is reused; the check compares
                // against the attribute type resolved in the constructor.
                foreach (MethodDefDeclaration member in typeDef.Methods)
                {
                    if (member.CustomAttributes.Contains(this.Parent.onDeserializingAttributeType))
                    {
                        onDeserializingMethodDef = member;
                        break;
                    }
                }

                if (onDeserializingMethodDef == null)
                {
                    // With no such method, a public OnDeserializing method with a unique name and
                    // a StreamingContext parameter is created, marked with the attribute, and
                    // given a body that calls the initializer with reason Deserialization and
                    // returns.
                    onDeserializingMethodDef =
                       new MethodDefDeclaration
                       {
                           Name = typeDef.Methods.GetUniqueName("OnDeserializing{0}"),
                           Attributes = MethodAttributes.Public,
                           CallingConvention = CallingConvention.HasThis
                       };

                    typeDef.Methods.Add(onDeserializingMethodDef);

                    onDeserializingMethodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.Parent.project.Module.Cache.GetIntrinsic(typeof(void)));
                    onDeserializingMethodDef.Parameters.Add(new ParameterDeclaration(0, "streamingContext", this.Parent.streamingContextType));
                    onDeserializingMethodDef.AddAttributes();
                    onDeserializingMethodDef.CustomAttributes.Add(new CustomAttributeDeclaration(this.Parent.onDeserializingAttributeConstructor));
                    onDeserializingMethodDef.MethodBody.RootInstructionBlock = onDeserializingMethodDef.MethodBody.CreateInstructionBlock();


                    InstructionSequence callSequence = onDeserializingMethodDef.MethodBody.CreateInstructionSequence();
                    InstructionSequence returnSequence = onDeserializingMethodDef.MethodBody.CreateInstructionSequence();

                    onDeserializingMethodDef.MethodBody.RootInstructionBlock.AddInstructionSequence(callSequence, NodePosition.After, null);
                    onDeserializingMethodDef.MethodBody.RootInstructionBlock.AddInstructionSequence(returnSequence, NodePosition.After, null);

                    EmitCallInitialize(privateMethod, callSequence, this.Parent.instructionWriter, AspectInitializationReason.Deserialization);
                    this.Parent.instructionWriter.AttachInstructionSequence(returnSequence);
                    this.Parent.instructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                    this.Parent.instructionWriter.EmitInstruction(OpCodeNumber.Ret);
                    this.Parent.instructionWriter.DetachInstructionSequence();
                }
                else
                {
                    // Add an advice to the existing OnDeserializing method.
                    this.Parent.codeWeaver.AddMethodLevelAdvice(new BeforeOnDeserializingMethodAdvice(privateMethod), new Singleton<MethodDefDeclaration>(onDeserializingMethodDef),
                        JoinPointKinds.BeforeMethodBody, null);

                }



                return true;
            }
        }

        /// <summary>
        /// Prepends to a user-written OnDeserializing method a call to the private initializer with
        /// reason Deserialization.
        /// </summary>
        class BeforeOnDeserializingMethodAdvice : IAdvice
        {
            private readonly MethodDefDeclaration initializeMethodDef;

            public BeforeOnDeserializingMethodAdvice(MethodDefDeclaration initializeMethodDef)
            {
                this.initializeMethodDef = initializeMethodDef;
            }

            public bool RequiresWeave(WeavingContext context)
            {
                return true;
            }

            public void Weave(WeavingContext context, InstructionBlock block)
            {
                InstructionSequence sequence = context.Method.MethodBody.CreateInstructionSequence();
                block.AddInstructionSequence(sequence, NodePosition.After, null);
                EmitCallInitialize(this.initializeMethodDef, sequence, context.InstructionWriter, AspectInitializationReason.Deserialization);
            }

            public int Priority
            {
                get
                {
                    return int.MinValue;
                }
            }
        }

        /// <summary>
        /// Emits this, the reason as an int32 and a call to the initializer with the opcode
        /// GetCallOpCode picks; the sequence is attached and detached here, so the writer must not
        /// be attached elsewhere.
        /// </summary>
        private static void EmitCallInitialize(MethodDefDeclaration initializeMethodDef, InstructionSequence sequence, InstructionWriter writer, AspectInitializationReason reason)
        {
            writer.AttachInstructionSequence(sequence);
            writer.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
            writer.EmitInstruction(OpCodeNumber.Ldarg_0);
            writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, (int)reason);
            writer.EmitInstructionMethod(initializeMethodDef.GetCallOpCode(), initializeMethodDef.GetCanonicalGenericInstance());
            writer.DetachInstructionSequence();
        }

        /// <summary>
        /// Adds to the OnInstanceConstructed protected method an after-body advice that emits the
        /// OnInstanceConstructed clients; depth constructors call this method when construction
        /// ends.
        /// </summary>
        class ImplementOnInstanceConstructedStrategy : ProtectedMethodImplementationStrategy
        {
            public ImplementOnInstanceConstructedStrategy(TypeInitializationManager parent)
                : base("OnInstanceConstructed", TypeInitializationClientScopes.OnInstanceConstructed, parent)
            {
            }


            protected override bool ImplementSpecificLogic(TypeDefDeclaration typeDef, MethodMappingPair methodMappingPair, MethodDefDeclaration protectedMethod, ClientSet clientSet)
            {
                this.Parent.codeWeaver.AddMethodLevelAdvice(new OnInstanceConstructedProtectedMethodAdvice(clientSet), new Singleton<MethodDefDeclaration>(protectedMethod),
                    JoinPointKinds.AfterMethodBodySuccess, null);

                return true;
            }
        }

        /// <summary>
        /// Emits clients of one scope at the start of a static constructor, in dependency order,
        /// each in its own child block.
        /// </summary>
        class StaticConstructorAdvice : IBeforeStaticConstructorAdvice
        {
            readonly ClientSet clients;

            readonly TypeInitializationClientScopes scope;

            public StaticConstructorAdvice(ClientSet clients, TypeInitializationClientScopes scope)
            {
                this.clients = clients;
                this.scope = scope;

                // Before-field-init counts as supported only if every client supports it; with no
                // clients it stays true.
                this.IsBeforeFieldInitSupported = true;
                foreach (ITypeInitializationClient client in clients.GetClients())
                {
                    if (!client.IsBeforeFieldInitSupported)
                    {
                        this.IsBeforeFieldInitSupported = false;
                        break;
                    }
                }
            }

            #region IAdvice Members

            int IAdvice.Priority
            {
                get { return int.MinValue; }
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                return true;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                // Sorting uses the type that declares the static constructor being woven.
                ITypeInitializationClient[] sortedClients = this.clients.GetSortedClients(context.Method.DeclaringType, this.scope);

                foreach (ITypeInitializationClient client in sortedClients)
                {
                    InstructionBlock clientBlock = block.AddChildBlock(null, NodePosition.After, null);
                    client.Emit(context.InstructionWriter, clientBlock, this.scope);
                }
            }

            #endregion

            public bool IsBeforeFieldInitSupported { get; private set; }
        }




        /// <summary>
        /// Gets the initialize aspects protected method of a given type definition.
        /// </summary>
        public IMethod GetInitializeAspectsProtectedMethod(TypeDefDeclaration typeDef)
        {
            // Returns null when neither the type nor a base declares the method; see
            // GetProtectedMethod about calling this before Implement.
            return this.implementInitializeAspectsStrategy.GetProtectedMethod(typeDef);
        }

        /// <summary>
        /// Runs every transformation in a fixed order, then weaves once. Protected methods come
        /// first, because the queued type-level advices and the depth constructors'
        /// OnInstanceConstructed lookup depend on them; the weaver is disposed at the end.
        /// </summary>
        internal void Implement()
        {
            // Add protected methods

            foreach (KeyValuePair<TypeDefDeclaration, ClientSet> pair in this.instanceClients)
            {
                TypeDefDeclaration typeDef = pair.Key;
                ClientSet clientSet = pair.Value;

                // Add instance client
                if ((clientSet.CombinedScopes & (TypeInitializationClientScopes.Instance | TypeInitializationClientScopes.InstanceStage2)) != 0)
                {
                    this.implementInitializeAspectsStrategy.Implement(typeDef);
                }

                if ((clientSet.CombinedScopes & TypeInitializationClientScopes.OnInstanceConstructed) != 0)
                {
                    // OnInstanceConstructed needs depth tracking on the type and on every derived
                    // type the hierarchy service reports in the module, since the hook must run
                    // only when the outermost constructor ends.
                    this.typesRequiringConstructorDepth.AddIfAbsent(typeDef);

                    IEnumerator<TypeDefDeclaration> derivedTypesEnumerator = this.typeHierarchyService.GetDerivedTypesEnumerator(typeDef, true, typeDef.Module);
                    while (derivedTypesEnumerator.MoveNext())
                    {
                        this.typesRequiringConstructorDepth.AddIfAbsent(derivedTypesEnumerator.Current);
                    }

                    this.implementOnInstanceConstructedStrategy.Implement(typeDef);
                }

            }


            // Add static constructor advices
            foreach (KeyValuePair<TypeDefDeclaration, ClientSet> pair in this.staticClients)
            {
                this.ImplementStaticClientsOnType(pair.Key, pair.Value);
            }

            // Module clients become a static constructor advice on <Module>.
            this.ImplementModuleInitializer();

            // Redirect calls to MemberwiseClone.

            if (this.instanceClients.Count > 0)
            {
                // Once any type has instance clients, calls to object.MemberwiseClone are offered
                // to MemberwiseCloneAdvice, which rewrites only those whose cloned type has a
                // generated override.
                this.codeWeaver.AddMethodLevelAdvice(
                    new MemberwiseCloneAdvice(),
                    null,
                    JoinPointKinds.InsteadOfCall,
                    new Singleton<MetadataDeclaration>((MetadataDeclaration)this.objectMemberwiseCloneMethod, true));
            }


            // Depth constructors are built after the OnInstanceConstructed methods exist, since
            // each split looks that method up by name.
            this.ImplementDepthConstructors();

            // InstanceConstructorAdvices
            foreach (KeyValuePair<TypeDefDeclaration, ClientSet> pair in this.beforeInstanceConstructorClients)
            {
                this.ImplementBeforeInstanceConstructorClientsOnType(pair.Key, pair.Value);
            }


            // Add type-level advices
            foreach (KeyValuePair<TypeDefDeclaration, IAdvice> pair in this.typeLevelAdvices)
            {
                // The AfterInstanceInitialization advices queued while generating
                // InitializeAspects methods are registered now.
                this.codeWeaver.AddTypeLevelAdvice(pair.Value, JoinPointKinds.AfterInstanceInitialization, new Singleton<TypeDefDeclaration>(pair.Key));
            }



            // All advices collected above are applied in one weaving pass.
            this.codeWeaver.Weave();
            this.codeWeaver.Dispose();
        }

        /// <summary>
        /// The type's BeforeInstanceConstructor clients are woven at the start of its instance
        /// constructors.
        /// </summary>
        private void ImplementBeforeInstanceConstructorClientsOnType(TypeDefDeclaration typeDef, ClientSet clients)
        {
            this.codeWeaver.AddTypeLevelAdvice(
                 new BeforeInstanceConstructorAdvice(clients),
                 JoinPointKinds.BeforeInstanceConstructor,
                 new Singleton<TypeDefDeclaration>(typeDef));
        }

        /// <summary>
        /// Emits the type's BeforeInstanceConstructor clients, each in its own child block, in
        /// dependency order.
        /// </summary>
        class BeforeInstanceConstructorAdvice : IAdvice
        {
            readonly ClientSet clients;

            public BeforeInstanceConstructorAdvice(ClientSet clients)
            {
                this.clients = clients;
            }

            #region IAdvice Members

            int IAdvice.Priority
            {
                get { return int.MinValue; }
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                return true;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                ITypeInitializationClient[] sortedClients = this.clients.GetSortedClients(
                    context.Method.DeclaringType, TypeInitializationClientScopes.BeforeInstanceConstructor);

                foreach (ITypeInitializationClient client in sortedClients)
                {
                    InstructionBlock clientBlock = block.AddChildBlock(null, NodePosition.After, null);
                    client.Emit(context.InstructionWriter, clientBlock, TypeInitializationClientScopes.BeforeInstanceConstructor);
                }
            }

            #endregion
        }

        /// <summary>
        /// Collects every type needing depth constructors, splits their constructors, then
        /// registers one InsteadOfCall advice for every constructor whose calls must go to a depth
        /// variant.
        /// </summary>
        private void ImplementDepthConstructors()
        {
            // First pass to collect the types that require depth constructors.
            IAnnotationRepositoryService annotationRepositoryService = this.project.GetService<IAnnotationRepositoryService>(true);
            IEnumerator<IAnnotationInstance> onInstanceConstructedAttributeEnumerator = annotationRepositoryService.GetAnnotationsOfType(typeof(HasOnInstanceConstructedAttribute), false, false);


            Set<TypeDefDeclaration> emptyCtorTypes = new Set<TypeDefDeclaration>();

            while (onInstanceConstructedAttributeEnumerator.MoveNext())
            {
                // Each type carrying HasOnInstanceConstructedAttribute, as reported by the
                // annotation repository, is added to the set.
                TypeDefDeclaration typeDef = ((IType)onInstanceConstructedAttributeEnumerator.Current.TargetElement).GetTypeDefinition();
                this.typesRequiringConstructorDepth.AddIfAbsent(typeDef);

                TypeDefDeclaration baseTypeDef = typeDef.BaseTypeDef;

                // Each distinct base type from another module is inspected once; its constructors
                // not already ending in a ConstructorDepth parameter are queued, and their depth
                // variant is located later by matching parameters.
                if (emptyCtorTypes.AddIfAbsent(baseTypeDef) && baseTypeDef != null && baseTypeDef.Module != this.project.Module)
                {
                    foreach (MethodDefDeclaration method in baseTypeDef.Methods.GetByName(".ctor"))
                    {
                        // A base with ctor() and ctor(int, ConstructorDepth) queues only ctor(),
                        // because the second already ends with the depth type.
                        if (method.Parameters.Count == 0 || !this.constructorDepthGetZeroMethod.DeclaringType.MatchesReference(method.Parameters[method.Parameters.Count - 1].ParameterType))
                        {
                            this.constructorsRequiringRedirectionToDepthConstructors.Add(method);
                        }
                    }

                }
            }

            // Actual transformation pass.
            foreach (TypeDefDeclaration typeDef in this.typesRequiringConstructorDepth)
            {
                // Set order does not matter, since each type splits its base first.
                this.ImplementDepthConstructors(typeDef);
            }

            // Registered once with the full list, including constructors appended during the
            // split.
            this.codeWeaver.AddMethodLevelAdvice(
              new RedirectConstructorAdvice(this),
              null,
              JoinPointKinds.InsteadOfCall,
              this.constructorsRequiringRedirectionToDepthConstructors);

        }

        /// <summary>
        /// Splits each constructor of the type into the original, which becomes a trampoline, and a
        /// protected depth constructor with the same parameters plus a trailing ConstructorDepth,
        /// which takes over the original body.
        /// </summary>
        private void ImplementDepthConstructors(TypeDefDeclaration typeDef)
        {
            if (!this.typesTransformedForConstructorDepth.AddIfAbsent(typeDef))
            {
                return;
            }

            // base class first
            TypeDefDeclaration baseTypeDef = typeDef.BaseTypeDef;
            // A base type in the same module that also needs depth is split first, by recursion;
            // the transformed set stops repeats.
            if (baseTypeDef != null && baseTypeDef.Module == typeDef.Module && this.typesRequiringConstructorDepth.Contains(baseTypeDef))
            {
                this.ImplementDepthConstructors(baseTypeDef);
            }

            // The constructor list is copied before depth constructors are added, so the new ones
            // are not split again.
            List<MethodDefDeclaration> constructors = new List<MethodDefDeclaration>(typeDef.Methods.GetByName(".ctor"));
            // Unsealed types are marked with HasOnInstanceConstructedAttribute and an
            // inherited-attribute marker through the multicast service.
            if (!typeDef.IsSealed)
            {
                typeDef.CustomAttributes.Add(new CustomAttributeDeclaration(this.hasOnInstanceConstructedAttributeConstructor));
                this.multicastAttributeService.AddHasInheritedAttributeAttribute(typeDef);
            }

            foreach (MethodDefDeclaration ctor in constructors)
            {
                // A deserialization constructor (SerializationInfo, StreamingContext) is left
                // unchanged.
                if (this.IsDeserializationConstructor(ctor))
                {
                    continue;
                }

                // Family access lets derived types' constructors reach the depth constructor;
                // OriginalDeclaration links it back to ctor.
                MethodDefDeclaration depthCtor = new MethodDefDeclaration
                {
                    Name = ".ctor",
                    Attributes = MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName,
                    CallingConvention = CallingConvention.HasThis,
                    OriginalDeclaration = ctor
                };
                typeDef.Methods.Add(depthCtor);

                depthCtor.ReturnParameter = ParameterDeclaration.CreateReturnParameter(ctor.ReturnParameter.ParameterType);
                // For ctor(int a, string b) the depth constructor becomes ctor(int a, string b,
                // ConstructorDepth __depth); the new parameter's ordinal equals the old count.
                depthCtor.Parameters.AddRangeCloned(ctor.Parameters);

                ParameterDeclaration depthParameter = new ParameterDeclaration(
                  depthCtor.Parameters.Count,
                  "__depth",
                  this.constructorDepthGetZeroMethod.DeclaringType);

                depthCtor.Parameters.Add(depthParameter);


                ctor.AddAttributes();

                // The whole body object moves, so its code now belongs to the depth constructor;
                // each notification service is told about the move.
                MethodBodyDeclaration originalBody = ctor.MethodBody;
                ctor.MethodBody = null;
                depthCtor.MethodBody = originalBody;

                foreach (INotifyMoveMethodBodyService service in this.notifyMoveMethodBodyServices)
                {
                    service.MoveMethodBody(ctor, depthCtor);
                }

                // apply the OnInstanceConstructed advice on the depth method
                MethodBodyDeclaration onInstanceConstructedBody = new MethodBodyDeclaration();
                // The original constructor gets a fresh body that will hold only the trampoline.
                ctor.MethodBody = onInstanceConstructedBody;
                // OnInstanceConstructed is found by name and the protected signature, on the type
                // or a base, and bound to the type's canonical instance.
                IMethod onInstanceConstructedMethod = typeDef.FindMethod("OnInstanceConstructed", this.protectedMethodSignature,
                    BindingOptions.Default).GetInstance(typeDef.GetCanonicalGenericInstance());
                // After the depth constructor body succeeds, AfterConstructorAdvice calls
                // OnInstanceConstructed only when the depth argument is zero.
                this.codeWeaver.AddMethodLevelAdvice(new AfterConstructorAdvice(onInstanceConstructedMethod, this), new Singleton<MethodDefDeclaration>(depthCtor, true), JoinPointKinds.AfterMethodBodySuccess, null);

                // implement the actual ctor
                InstructionBlock block = onInstanceConstructedBody.CreateInstructionBlock();
                onInstanceConstructedBody.RootInstructionBlock = block;

                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);

                this.instructionWriter.AttachInstructionSequence(sequence);
                // Trampoline body: a nop under a trampoline sequence point, ldarg for this and
                // every parameter, ConstructorDepth.Zero, a call to the depth constructor, then
                // ret.
                this.instructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Trampoline);
                this.instructionWriter.EmitInstruction(OpCodeNumber.Nop);

                // The bound is inclusive because argument 0 is this; for two parameters it emits
                // ldarg 0, 1 and 2.
                for (short i = 0; i <= ctor.Parameters.Count; i++)
                {
                    this.instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarg, i);
                }

                this.instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.constructorDepthGetZeroMethod);
                this.instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, depthCtor.GetCanonicalGenericInstance());
                this.instructionWriter.EmitInstruction(OpCodeNumber.Ret);
                this.instructionWriter.DetachInstructionSequence();

                // Calls to the original from other constructors must now go to the depth
                // constructor; the tag lets RedirectConstructorAdvice find it without searching.
                this.constructorsRequiringRedirectionToDepthConstructors.Add(ctor);
                ctor.SetTag<IGenericMethodDefinition>(depthConstructorTagId, depthCtor);
            }

        }

        /// <summary>
        /// True only for exactly (SerializationInfo, StreamingContext); false whenever the module
        /// has no SerializationInfo type resolved.
        /// </summary>
        private bool IsDeserializationConstructor(MethodDefDeclaration ctor)
        {
            return this.assets.SerializationInfoType != null &&
                    ctor.Parameters.Count == 2 &&
                    ctor.Parameters[0].ParameterType.Equals(this.assets.SerializationInfoType) &&
                    ctor.Parameters[1].ParameterType.Equals(this.assets.StreamingContextType);
        }

        /// <summary>
        /// Does nothing without module clients; otherwise weaves them before the static constructor
        /// of &lt;Module&gt;.
        /// </summary>
        private void ImplementModuleInitializer()
        {
            if (this.moduleClients.Count == 0)
            {
                return;
            }

            ModuleDeclaration module = this.project.Module;
            // Module initialization runs as the static constructor of the <Module> type.
            TypeDefDeclaration moduleTypeDef = module.Types.GetByName("<Module>");

            // If the type does not exists, it means that the input module was netmodule.
            if (moduleTypeDef == null)
            {
                moduleTypeDef = new TypeDefDeclaration
                {
                    Name = "<Module>",
                    Attributes = TypeAttributes.AnsiClass,
                };

                module.Types.Add(moduleTypeDef);
            }

            this.codeWeaver.AddTypeLevelAdvice(
                new StaticConstructorAdvice(this.moduleClients, TypeInitializationClientScopes.Module),
                JoinPointKinds.BeforeStaticConstructor,
                new Singleton<TypeDefDeclaration>(moduleTypeDef));
        }

        /// <summary>
        /// Static clients are woven before the type's static constructor body.
        /// </summary>
        private void ImplementStaticClientsOnType(TypeDefDeclaration typeDef, ClientSet clients)
        {
            this.codeWeaver.AddTypeLevelAdvice(
                new StaticConstructorAdvice(clients, TypeInitializationClientScopes.Static),
                JoinPointKinds.BeforeStaticConstructor,
                new Singleton<TypeDefDeclaration>(typeDef));
        }


        /// <summary>
        /// Releases the weaver and the shared instruction writer.
        /// </summary>
        public void Dispose()
        {
            this.codeWeaver.Dispose();
            this.instructionWriter.Dispose();
        }

        /// <summary>
        /// Shared writer used by the strategies, OnDeserializing generation and trampolines; each
        /// use attaches and detaches one sequence, so uses must not overlap.
        /// </summary>
        readonly InstructionWriter instructionWriter = InstructionWriter.GetInstance();

        /// <summary>
        /// Calls the private initializer with reason Construction after instance initialization.
        /// </summary>
        class AfterInstanceInitializationAdvice : IAdvice
        {
            readonly TypeInitializationManager parent;
            readonly IMethod initializeAspectsMethod;

            public AfterInstanceInitializationAdvice(TypeInitializationManager parent, IMethod initializeAspectsMethod)
            {
                this.initializeAspectsMethod = initializeAspectsMethod;
                this.parent = parent;
            }

            #region IAdvice Members
            int IAdvice.Priority
            {
                get { return int.MinValue; }
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                // Deserialization constructors are skipped; serializable and data-contract types
                // get their Deserialization call through OnDeserializing.
                return !this.parent.IsDeserializationConstructor(context.Method);
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                InstructionSequence sequence = context.Method.MethodBody.CreateInstructionSequence();
                // The join point kind is stored as the sequence comment.
                sequence.Comment = context.JoinPoint.JoinPointKind.ToString();

                block.AddInstructionSequence(sequence, NodePosition.After, null);

                context.InstructionWriter.AttachInstructionSequence(sequence);
                context.InstructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                context.InstructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                context.InstructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, (int)AspectInitializationReason.Construction);
                context.InstructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.initializeAspectsMethod);
                context.InstructionWriter.DetachInstructionSequence();
            }
            #endregion
        }

        /// <summary>
        /// Woven after the depth constructor body: if ConstructorDepth.IsZero holds for the depth
        /// argument it calls OnInstanceConstructed, otherwise it branches past the call.
        /// </summary>
        class AfterConstructorAdvice : IAdvice
        {
            readonly IMethod onInstanceConstructedMethod;
            readonly TypeInitializationManager typeInitializationManager;

            public AfterConstructorAdvice(IMethod onInstanceConstructedMethod, TypeInitializationManager typeInitializationManager)
            {
                this.onInstanceConstructedMethod = onInstanceConstructedMethod;
                this.typeInitializationManager = typeInitializationManager;
            }

            #region IAdvice Members

            int IAdvice.Priority
            {
                get { return int.MinValue; }
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                return true;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                InstructionSequence callOnConstructedSequence = block.AddInstructionSequence(null, NodePosition.After, null);
                // The empty second sequence serves only as the branch target marking the end of
                // the advice.
                InstructionSequence notConstructedSequence = block.AddInstructionSequence(null, NodePosition.After, null);

                context.InstructionWriter.AttachInstructionSequence(callOnConstructedSequence);
                // The depth parameter is last, so its argument index equals the parameter count;
                // for ctor(int, string, ConstructorDepth) the address of argument 3 is loaded.
                context.InstructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarga, (short)context.Method.Parameters.Count);
                context.InstructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.typeInitializationManager.constructorDepthIsZeroMethod);
                context.InstructionWriter.EmitBranchingInstruction(OpCodeNumber.Brfalse, notConstructedSequence);
                context.InstructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                // Called on this with no other arguments, matching the protected signature.
                context.InstructionWriter.EmitInstructionMethod(this.onInstanceConstructedMethod.GetCallOpCode(), this.onInstanceConstructedMethod);
                context.InstructionWriter.DetachInstructionSequence();
            }

            #endregion
        }

        /// <summary>
        /// Appended after the protected InitializeAspects body succeeds: calls the private
        /// initializer with reason ProtectedMethod.
        /// </summary>
        class InitializeAspectsProtectedMethodAdvice : IAdvice
        {
            readonly IMethod privateMethod;

            public InitializeAspectsProtectedMethodAdvice(IMethod privateMethod)
            {
                this.privateMethod = privateMethod;
            }

            #region IAdvice Members

            int IAdvice.Priority
            {
                get { return int.MaxValue; }
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                return true;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                InstructionSequence sequence = context.Method.MethodBody.CreateInstructionSequence();
                block.AddInstructionSequence(sequence, NodePosition.After, null);

                context.InstructionWriter.AttachInstructionSequence(sequence);
                context.InstructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                context.InstructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                context.InstructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, (int)AspectInitializationReason.ProtectedMethod);
                context.InstructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.privateMethod);
                context.InstructionWriter.DetachInstructionSequence();
            }

            #endregion
        }

        /// <summary>
        /// Emits the OnInstanceConstructed clients after the protected method body, each in its own
        /// block, after a hidden nop.
        /// </summary>
        class OnInstanceConstructedProtectedMethodAdvice : IAdvice
        {
            readonly ClientSet clients;

            public OnInstanceConstructedProtectedMethodAdvice(ClientSet clients)
            {
                this.clients = clients;
            }

            #region IAdvice Members

            int IAdvice.Priority
            {
                get { return int.MaxValue; }
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                return true;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                InstructionBlock rootBlock = block.AddChildBlock(null, NodePosition.After, null);
                InstructionSequence nopSequence = rootBlock.AddInstructionSequence(null, NodePosition.After, null);

                context.InstructionWriter.AttachInstructionSequence(nopSequence);
                context.InstructionWriter.EmitSymbolSequencePoint(Reflection.SymbolSequencePoint.Hidden);
                context.InstructionWriter.EmitInstruction(OpCodeNumber.Nop);
                context.InstructionWriter.DetachInstructionSequence();

                // Sorting uses the type that declares the protected method being woven.
                ITypeInitializationClient[] sortedClients = this.clients.GetSortedClients(context.Method.DeclaringType, TypeInitializationClientScopes.OnInstanceConstructed);

                foreach (ITypeInitializationClient client in sortedClients)
                {
                    InstructionBlock clientBlock = block.AddChildBlock(null, NodePosition.After, null);
                    client.Emit(context.InstructionWriter, clientBlock, TypeInitializationClientScopes.OnInstanceConstructed);
                }
            }

            #endregion
        }

        /// <summary>
        /// Replaces a call to object.MemberwiseClone with a call to the generated override of the
        /// cloned type or its nearest base in the same assembly; the instance already on the stack
        /// becomes its this.
        /// </summary>
        class MemberwiseCloneAdvice : IAdviceRequiringStackStatus
        {
            #region IAdvice Members

            int IAdvice.Priority
            {
                get { return 0; }
            }

            bool IAdvice.RequiresWeave(WeavingContext context)
            {
                // A call is rewritten only when an override is found; others stay as they are.
                ITypeSignature clonedType = GetClonedType(context);
                MethodDefDeclaration overriddenMethod = GetOverriddenMethod(clonedType.GetTypeDefinition());
                return overriddenMethod != null;
            }

            void IAdvice.Weave(WeavingContext context, InstructionBlock block)
            {
                ITypeSignature clonedType = GetClonedType(context);
                MethodDefDeclaration overriddenMethod = GetOverriddenMethod(clonedType.GetTypeDefinition());

                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);

                context.InstructionWriter.AttachInstructionSequence(sequence);
                context.InstructionWriter.EmitInstructionMethod(overriddenMethod.GetCallOpCode(), overriddenMethod);
                context.InstructionWriter.DetachInstructionSequence();
            }

            private static ITypeSignature GetClonedType(WeavingContext context)
            {
                ITypeSignature clonedType;

                if (context.StackTypeStatus == null)
                {
                    // Without stack status, the MemberwiseClone is called on the this 
                    // pointer of the same type than context.Method.DeclaringType.
                    clonedType = context.Method.DeclaringType;
                }
                else
                {
                    // With stack status, the instance about to be passed to MemberwiseClone is the
                    // top of the stack, element 0.
                    clonedType = context.StackTypeStatus.GetAt(0);
                }
                return clonedType;
            }

            bool IAdviceRequiringStackStatus.RequiresStackStatus(MethodDefDeclaration method)
            {
                // In a nested type, MemberwiseClone may be called on an instance of a containing type,
                // so the stack status is needed when a containing type overrides MemberwiseClone.
                if (method.DeclaringType.DeclaringType == null)
                {
                    return false;
                }
                return IsMemberwiseOverridden(method.DeclaringType);
            }

            /// <summary>
            /// Walks from the type up its base chain while the types belong to the same assembly
            /// and returns the first tagged override, or null once the chain leaves the assembly.
            /// </summary>
            private static MethodDefDeclaration GetOverriddenMethod(TypeDefDeclaration type)
            {
                for (TypeDefDeclaration currentType = type; currentType.DeclaringAssembly == type.DeclaringAssembly; currentType = currentType.BaseType.GetTypeDefinition())
                {
                    MethodDefDeclaration methodDef = currentType.GetTag<MethodDefDeclaration>(memberwiseTagId);
                    if (methodDef != null)
                    {
                        return methodDef;
                    }
                }

                return null;
            }

            /// <summary>
            /// Checks each enclosing type, innermost first, for a generated override in its own
            /// base chain.
            /// </summary>
            private static bool IsMemberwiseOverridden(TypeDefDeclaration type)
            {
                TypeDefDeclaration currentType = type.DeclaringType;
                while (currentType != null)
                {
                    if (GetOverriddenMethod(currentType) != null)
                    {
                        return true;
                    }

                    currentType = currentType.DeclaringType;
                }

                return false;
            }
            #endregion
        }

        /// <summary>
        /// A protected method definition and the generic map binding its declaring type's
        /// parameters as seen from the type it was resolved for.
        /// </summary>
        [DebuggerDisplay("{ProtectedMethod} on {GenericMap}")]
        class MethodMappingPair
        {
            public MethodDefDeclaration ProtectedMethod;
            public GenericMap GenericMap;
        }

        /// <summary>
        /// Replaces a constructor's call to a split or queued constructor with a call to its depth
        /// variant, passing an incremented depth.
        /// </summary>
        class RedirectConstructorAdvice : IAdvice
        {
            private readonly TypeInitializationManager typeInitializationManager;

            public RedirectConstructorAdvice(TypeInitializationManager typeInitializationManager)
            {
                this.typeInitializationManager = typeInitializationManager;
            }

            public int Priority
            {
                get { return int.MaxValue; }
            }

            public bool RequiresWeave(WeavingContext context)
            {
                // Only a constructor's call of a base or sibling constructor goes to the depth constructor; a newobj
                // keeps the public constructor, which calls the depth constructor and then OnInstanceConstructed.
                if (context.InstructionReader.CurrentInstruction.OpCodeNumber == OpCodeNumber.Newobj)
                {
                    return false;
                }

                // For reference types any call that is not newobj is redirected.
                if (!context.InstructionReader.CurrentInstruction.MethodOperand.DeclaringType.IsValueType())
                {
                    return true;
                }

                // For value types, only redirect constructor calls from a constructor of the same type.
                bool ctor2ctor = context.Method.Name == ".ctor";
                // The callee's type definition must be the caller's own type, so a struct
                // constructor calling another of its own constructors is redirected while other
                // code calling a struct constructor is not.
                bool originalCtor = object.ReferenceEquals(context.Method.DeclaringType, context.InstructionReader.CurrentInstruction.MethodOperand.DeclaringType.GetTypeDefinition());

                return ctor2ctor && originalCtor;
            }

            /// <summary>
            /// Keeps the arguments already on the stack and adds the depth: it loads the address of
            /// the caller's last argument, the depth inside a depth constructor, calls
            /// ConstructorDepth.Increment, then calls the depth constructor bound to the operand's
            /// generic arguments. With two parameters before __depth, ldarga 3 is emitted.
            /// </summary>
            public void Weave(WeavingContext context, InstructionBlock block)
            {
                IMethod methodOperand = context.InstructionReader.CurrentInstruction.MethodOperand;
                MethodDefDeclaration methodDefOperand = methodOperand.GetMethodDefinition();
                IGenericMethodDefinition depthCtor = this.GetDepthConstructor(methodDefOperand);

                // Without a depth constructor an error has been reported and the block stays
                // empty.
                if (depthCtor == null)
                {
                    return;
                }

                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);

                context.InstructionWriter.AttachInstructionSequence(sequence);
                context.InstructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarga, (short)context.Method.Parameters.Count);
                context.InstructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.typeInitializationManager.constructorDepthIncrementMethod);
                context.InstructionWriter.EmitInstructionMethod(OpCodeNumber.Call, depthCtor.GetGenericInstance(methodOperand.GetGenericContext(GenericContextOptions.None)));
                context.InstructionWriter.DetachInstructionSequence();
            }

            /// <summary>
            /// Uses the tag when set, as for constructors split in this module; otherwise searches
            /// the declaring type for a constructor with the same parameter types plus a trailing
            /// ConstructorDepth and caches the match as a tag.
            /// </summary>
            private IGenericMethodDefinition GetDepthConstructor(MethodDefDeclaration methodDefOperand)
            {
                IGenericMethodDefinition depthMethod = methodDefOperand.GetTag<IGenericMethodDefinition>(depthConstructorTagId);
                if (depthMethod != null)
                {
                    return depthMethod;
                }

                // The depth type is translated into the operand's module so the comparison works
                // for constructors defined elsewhere.
                ITypeSignature depthParameterType = this.typeInitializationManager.constructorDepthGetZeroMethod.DeclaringType.TranslateType(methodDefOperand.Module);

                foreach (MethodDefDeclaration candidate in methodDefOperand.DeclaringType.Methods.GetByName(".ctor"))
                {
                    // For ctor(int), only constructors with two parameters, int then
                    // ConstructorDepth, qualify.
                    if (candidate.Parameters.Count != methodDefOperand.Parameters.Count + 1)
                    {
                        continue;
                    }

                    bool parametersMatch = true;
                    for (int i = 0; i < methodDefOperand.Parameters.Count; i++)
                    {
                        if (!methodDefOperand.Parameters[i].ParameterType.Equals(candidate.Parameters[i].ParameterType))
                        {
                            parametersMatch = false;
                            break;
                        }
                    }

                    if (!parametersMatch)
                    {
                        continue;
                    }

                    if (!candidate.Parameters[candidate.Parameters.Count - 1].ParameterType.Equals(depthParameterType))
                    {
                        continue;
                    }

                    // The match is translated into the current module before caching, so later
                    // redirections reuse that reference.
                    IGenericMethodDefinition depthCtor = (IGenericMethodDefinition)candidate.Translate(this.typeInitializationManager.project.Module);
                    methodDefOperand.SetTag<IGenericMethodDefinition>(depthConstructorTagId, depthCtor);
                    return depthCtor;
                }

                // PS0209 when no constructor matches.
                CoreMessageSource.Instance.Write(methodDefOperand, SeverityType.Error, "PS0209", methodDefOperand);
                return null;
            }
        }

        /// <summary>
        /// Serialization-related types resolved once for the module; each may be null.
        /// </summary>
        class Assets
        {
            public readonly IType DataContractType;
            public readonly IType SerializationInfoType;
            public readonly IType StreamingContextType;

            public Assets(ModuleDeclaration module)
            {
                this.DataContractType = (IType)module.FindType(typeof(DataContractAttribute), BindingOptions.DontThrowException);
                // SerializationInfo and StreamingContext are looked up with OnlyExisting and
                // DontThrowException; IsDeserializationConstructor checks for null before using
                // them.
                this.SerializationInfoType = (IType)module.FindType(typeof(SerializationInfo), BindingOptions.OnlyExisting | BindingOptions.DontThrowException);
                this.StreamingContextType = (IType)module.FindType(typeof(StreamingContext), BindingOptions.OnlyExisting | BindingOptions.DontThrowException);
            }
        }

        readonly Assets assets;


        private readonly ITypeSignature aspectInitializeReasonType;

        /// <summary>
        /// True when any custom attribute's constructor is declared on DataContractAttribute; false
        /// when the module cannot resolve that type.
        /// </summary>
        private bool ContainsDataContractAttribute(TypeDefDeclaration typeDef)
        {
            if (this.assets.DataContractType != null)
            {
                foreach (CustomAttributeDeclaration attributeDeclaration in typeDef.CustomAttributes)
                {
                    if (attributeDeclaration.Constructor.DeclaringType.Equals(this.assets.DataContractType))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
