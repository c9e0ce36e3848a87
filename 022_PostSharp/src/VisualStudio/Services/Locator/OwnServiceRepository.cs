/*
 * A service locator whose catalogue, mapping each contract type to its implementation types, is
 * filled while PostSharp runs at build time. The catalogue travels into the built assembly inside
 * a type-level aspect and is read back at run time. At build time the static constructor creates
 * BuildTimeInstance and RegisterService fills its Catalogue; the aspect's field initializer holds
 * that same dictionary, so its serializer writes it out. At run time RuntimeInitialize publishes
 * the deserialized aspect as Instance, and the repository's static constructor reads
 * Instance.Catalogue, so the aspect must be initialized before OwnServiceRepository is first used.
 * Implementations are created lazily and cached per implementation type, and types implementing
 * IThreadAffineService are created on the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns;
using PostSharp.Serialization;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Locator
{
    [Serializer( typeof(OwnServiceRepositoryAspect.Serializer ) )]
    public class OwnServiceRepositoryAspect : TypeLevelAspect
    {
        /// <summary>
        /// There must be only one instance of this aspect in the package.
        /// </summary>
        internal static OwnServiceRepositoryAspect Instance;

        public OwnServiceRepositoryAspect()
        {
        }

        protected OwnServiceRepositoryAspect( PortableFormatterConstructorContext context )
        {
        }

        /// <summary>
        /// Publishing this instance is the only way the repository's static constructor reaches the
        /// catalogue; if this ran for a second aspect instance, that instance would replace the
        /// first.
        /// </summary>
        public override void RuntimeInitialize( Type type )
        {
            Instance = this;
        }

        /// <summary>
        /// At build time this holds the same dictionary object as BuildTimeInstance, so services
        /// registered after the aspect is created are still serialized. Outside PostSharp it starts
        /// null and only DeserializeFields sets it.
        /// </summary>
        internal Dictionary<Type, List<Type>> Catalogue = PostSharpEnvironment.IsPostSharpRunning ? OwnServiceRepository.BuildTimeInstance.Catalogue : null;

        /// <summary>
        /// Serializer of the <see cref="OwnServiceRepositoryAspect"/> class.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                var instance = (OwnServiceRepositoryAspect) obj;
                // Only the catalogue is persisted. The key and type name must match those read in
                // DeserializeFields.
                initializationArguments.SetValue( "Catalogue", instance.Catalogue, "PostSharp.VisualStudio.Services.Locator.OwnServiceRepositoryAspect" );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var instance = (OwnServiceRepositoryAspect) obj;
                instance.Catalogue = initializationArguments.GetValue<Dictionary<Type, List<Type>>>( "Catalogue", "PostSharp.VisualStudio.Services.Locator.OwnServiceRepositoryAspect" );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // Field initializers still run with this constructor, so Catalogue is null at run
                // time until DeserializeFields assigns it.
                return new OwnServiceRepositoryAspect( (PortableFormatterConstructorContext) null );
            }
        }
    }

    [Serializer( typeof(OwnServiceRepository.Serializer) )]
    public class OwnServiceRepository
    {
        /// <summary>
        /// Lists keep registration order. Any contract whose list does not hold exactly one type
        /// makes GetService and GetServiceAsync throw.
        /// </summary>
        internal Dictionary<Type, List<Type>> Catalogue { get; private set; } = new Dictionary<Type, List<Type>>();
        
        /// <summary>
        /// Keyed by implementation type, so a type registered under two contracts resolves to one
        /// shared instance. It is never serialized, so each process builds its own cache.
        /// </summary>
        [PNonSerialized]
        private readonly ConcurrentDictionary<Type, AsyncLazyActivator<object>> runtimeInstances = 
            new ConcurrentDictionary<Type, AsyncLazyActivator<object>>();

        private OwnServiceRepository()
        {
        }

        protected OwnServiceRepository( PortableFormatterConstructorContext context )
        {
        }

        /// <summary>
        /// Each process sets exactly one of the two properties: BuildTimeInstance stays null at run
        /// time, and RunTimeInstance stays null under PostSharp.
        /// </summary>
        static OwnServiceRepository()
        {
            if ( PostSharpEnvironment.IsPostSharpRunning )
            {
                BuildTimeInstance = new OwnServiceRepository();
            }
            else
            {
                // If OwnServiceRepositoryAspect.Instance has not been set yet, this dereference
                // throws and the type fails to initialize.
                RunTimeInstance = new OwnServiceRepository()
                {
                    Catalogue = OwnServiceRepositoryAspect.Instance.Catalogue
                };
            }
        }

        public static OwnServiceRepository BuildTimeInstance { get; }
        
        public static OwnServiceRepository RunTimeInstance { get; private set; }

        public void RegisterService( Type contractType, Type implementationType )
        {
            // Duplicates are not checked. For example, registering the same pair twice stores two
            // entries, so GetService throws, while GetServices yields the one cached instance
            // twice.
            if ( !this.Catalogue.TryGetValue( contractType, out var implementationTypes ) )
            {
                implementationTypes = new List<Type>();
                this.Catalogue[contractType] = implementationTypes;
            }

            implementationTypes.Add( implementationType );
        }

        private static bool IsGuiThreadRequired( Type implementationType )
        {
            return typeof(IThreadAffineService).IsAssignableFrom( implementationType );
        }

        private AsyncLazyActivator<object> GetOrCreateActivator( Type implementationType, Func<Type, bool> isGuiThreadRequired )
        {
            // GetOrAdd may run its factory more than once when threads race, but only one
            // activator is stored and returned to all callers.
            if ( !this.runtimeInstances.TryGetValue( implementationType, out var asyncLazy ) )
            {
                // Thread-affine types are activated through ActivateInstanceAsync with the
                // joinable task factory; all other types are activated with
                // Activator.CreateInstance directly.
                if ( isGuiThreadRequired( implementationType ) )
                {
                    var joinableTaskFactory = ThreadHelper.JoinableTaskFactory;
                    asyncLazy = this.runtimeInstances.GetOrAdd( implementationType, t => new AsyncLazyActivator<object>( () => OwnServiceRepository.ActivateInstanceAsync( t ), joinableTaskFactory ) );
                }
                else
                {
                    asyncLazy = this.runtimeInstances.GetOrAdd( implementationType, t => new AsyncLazyActivator<object>( () => Activator.CreateInstance( t ) ) );
                }
            }

            return asyncLazy;
        }

        private object GetImplementation( Type implementationType )
        {
            var isGuiThreadRequired = IsGuiThreadRequired( implementationType );
            // This check happens before the cache lookup, so it throws even when the instance
            // already exists.
            if ( isGuiThreadRequired && !ThreadHelper.CheckAccess() )
            {
                throw new InvalidOperationException( "Cannot get a thread-affine object from a background thread. Use an AsyncRef." );
            }

            // Passes the answer already computed above instead of recomputing it for the type.
            var lazy = this.GetOrCreateActivator( implementationType, _ => isGuiThreadRequired );
            
            var task = lazy.GetValueAsync();

            // Code reaching this point on a background thread must be handling a type that is not
            // thread-affine, so its activator came from the Activator.CreateInstance branch. An
            // IsAsync activator at this point is treated as an assertion failure.
            if ( lazy.IsAsync && !ThreadHelper.CheckAccess() )
            {
                throw new AssertionFailedException( $"Synchronous activator of {implementationType} was expected." );
            }

            // Blocks the calling thread until activation finishes.
            return task.Result;
        }

        private async Task<object> GetImplementationAsync( Type implementationType )
        {
            // Unlike GetImplementation there is no thread check, so thread-affine types can be
            // requested from any thread.
            var lazy = GetOrCreateActivator( implementationType, IsGuiThreadRequired );
            return await lazy.GetValueAsync();
        }

        public object GetService( Type contractType )
        {
            // An unknown contract yields null. A list of any other length than one, including
            // zero, throws below.
            if ( !this.Catalogue.TryGetValue( contractType, out var implementationTypes ) )
            {
                return null;
            }

            if ( implementationTypes.Count != 1 )
            {
                throw new InvalidOperationException( "More than one instance of the " + contractType.FullName + " service are available. Use GetServices." );
            }

            return GetImplementation( implementationTypes[0] );
        }

        public Task<object> GetServiceAsync( Type contractType )
        {
            if ( !this.Catalogue.TryGetValue( contractType, out var implementationTypes ) )
            {
                // Mirrors GetService, but the null result for an unknown contract is wrapped in a
                // completed task. The multiple-registration error is thrown synchronously, not
                // through the task.
                return Task.FromResult<object>( null );
            }

            if ( implementationTypes.Count != 1 )
            {
                throw new InvalidOperationException( "More than one instance of the " + contractType.FullName + " service are available. Use GetServices." );
            }

            return GetImplementationAsync( implementationTypes[0] );
        }
        
        /// <summary>
        /// This is an iterator, so nothing is resolved until enumeration. Each item is created on
        /// the enumerating thread, so a thread-affine item throws partway through when enumerated
        /// off the main thread.
        /// </summary>
        public IEnumerable<object> GetServices( Type contractType )
        {
            if ( this.Catalogue.TryGetValue( contractType, out var implementationTypes ) )
            {
                foreach ( var implementationType in implementationTypes )
                {
                    yield return this.GetImplementation( implementationType );
                }
            }
        }

        /// <summary>
        /// Appends to the caller's list in registration order, awaiting each implementation in
        /// turn. The list is not cleared first, and an unknown contract leaves it unchanged.
        /// </summary>
        public async ValueTask GetServicesAsync( Type contractType, System.Collections.IList list )
        {
            if ( this.Catalogue.TryGetValue( contractType, out var implementationTypes ) )
            {
                foreach ( var implementationType in implementationTypes )
                {
                    var implementation = await this.GetImplementationAsync( implementationType );
                    list.Add( implementation );
                }
            }
        }

        /// <summary>
        /// Records the caller's scheduler, constructs the object on the main thread, and then
        /// awaits that scheduler so the continuation returns to the caller's context.
        /// </summary>
        internal static async Task<object> ActivateInstanceAsync( Type implType )
        {
            var scheduler = TaskScheduler.Current;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync( default );
            var implementation = Activator.CreateInstance( implType );
            await scheduler;
            return implementation;
        }
        
        /// <summary>
        /// Serializer of the <see cref="OwnServiceRepository"/> class.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                var instance = (OwnServiceRepository) obj;
                // This key must match the one read in DeserializeFields. Only the catalogue is
                // stored; the instance cache is not.
                initializationArguments.SetValue("<Catalogue>k__BackingField", instance.Catalogue, "PostSharp.VisualStudio.Services.Locator.OwnServiceRepository" );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var instance = (OwnServiceRepository) obj;
                instance.Catalogue = initializationArguments.GetValue<Dictionary<Type, List<Type>>>("<Catalogue>k__BackingField", "PostSharp.VisualStudio.Services.Locator.OwnServiceRepository" );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // The constructor leaves Catalogue as its empty initializer dictionary until
                // DeserializeFields replaces it.
                return new OwnServiceRepository( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
