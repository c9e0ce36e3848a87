/*
 * Keeps a catalogue from contract types to implementation types and lazily creates one shared
 * instance per implementation type. During a PostSharp build the static constructor creates
 * BuildTimeInstance, which RegisterService fills. At run time it creates RunTimeInstance from the
 * catalogue serialized by OwnServiceRepositoryAspect, or builds a fallback catalogue.
 * Thread-affine implementations (IThreadAffineService) are constructed on the Visual Studio main
 * thread through the joinable task factory; others are constructed directly. Synchronous lookups
 * refuse thread-affine types off the main thread, and the async lookups return tasks.
 */
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Shell;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns;
using PostSharp.Patterns.Graphs;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    [Serializer(typeof(Serializer))]
    public partial class OwnServiceRepository
    {
        /// <summary>
        /// Only Catalogue is written, under the auto-property's backing-field name.
        /// runtimeInstances starts empty in each deserialized object.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                OwnServiceRepository serializableObject = (OwnServiceRepository)obj;
                initializationArguments.SetValue("<Catalogue>k__BackingField", serializableObject.Catalogue, "PostSharp.VisualStudio.Services.Locator.OwnServiceRepository");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                OwnServiceRepository serializableObject = (OwnServiceRepository)obj;
                serializableObject.Catalogue = initializationArguments.GetValue<System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<System.Type>>>("<Catalogue>k__BackingField", "PostSharp.VisualStudio.Services.Locator.OwnServiceRepository");
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new OwnServiceRepository((PortableFormatterConstructorContext)null);
            }
        }

        /// <summary>
        /// One list per contract, in registration order. Duplicate registrations of the same
        /// implementation are kept.
        /// </summary>
        internal Dictionary<Type, List<Type>> Catalogue { get; private set; } = new Dictionary<Type, List<Type>>();

        /// <summary>
        /// One activator per implementation type, so a type registered under several contracts
        /// still gets one shared instance.
        /// </summary>
        [PNonSerialized]
        private readonly ConcurrentDictionary<Type, AsyncLazyActivator<object>> runtimeInstances = new ConcurrentDictionary<Type, AsyncLazyActivator<object>>();

        private OwnServiceRepository()
        {
         
        }

        static OwnServiceRepository()
        {
            // Only one of the two static instances is assigned per process: during a build
            // RunTimeInstance stays null, and at run time BuildTimeInstance stays null.
            if (PostSharpEnvironment.IsPostSharpRunning)
            {
                BuildTimeInstance = new OwnServiceRepository();
            }
            else
            {
                // Unwoven, no aspect brings the build-time catalogue: the catalogue of [OwnExport] is written beside the class.
                RunTimeInstance = new OwnServiceRepository() { Catalogue = OwnServiceRepositoryAspect.Instance?.Catalogue ?? CreateOwnCatalogue() };
            }
        }

        public static OwnServiceRepository BuildTimeInstance { get; }

        public static OwnServiceRepository RunTimeInstance { get; private set; }

        public void RegisterService(System.Type contractType, System.Type implementationType)
        {
            if (!this.Catalogue.TryGetValue(contractType, out List<Type> registrations))
            {
                registrations = new List<System.Type>();
                this.Catalogue[contractType] = registrations;
            }

            registrations.Add(implementationType);
        }

        static bool IsGuiThreadRequired(Type implementationType) => typeof(IThreadAffineService).IsAssignableFrom(implementationType);

        internal static async Task<Object> ActivateInstanceAsync(Type implType)
        {
            // The caller's scheduler is captured before switching so that awaiting it after
            // construction resumes the caller back on its original scheduler. Only the constructor
            // call runs on the main thread.
            var taskScheduler = TaskScheduler.Current;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var result = Activator.CreateInstance(implType);
            await taskScheduler;
            return result;
        }

        AsyncLazyActivator<object> GetOrCreateActivator(Type implementationType, Func<Type, bool> isGuiThreadRequired)
        {
            // The TryGetValue fast path avoids allocating the factory closures. GetOrAdd settles
            // races, so concurrent callers receive the same stored activator.
            if (!this.runtimeInstances.TryGetValue(implementationType, out var activator))
            {
                if (isGuiThreadRequired(implementationType))
                {
                    var jt = ThreadHelper.JoinableTaskFactory;

                    activator = this.runtimeInstances.GetOrAdd(implementationType,
                        t => new AsyncLazyActivator<object>(() => ActivateInstanceAsync(t), jt));
                }
                else
                {
                    activator = this.runtimeInstances.GetOrAdd(implementationType,
                         t => new AsyncLazyActivator<object>( () => Activator.CreateInstance(t)));
                }
            }

            return activator;
        }

        object GetImplementation(Type implementationType)
        {
            var isGuiThreadRequired = IsGuiThreadRequired(implementationType);
            // A thread-affine type requested synchronously off the main thread throws before any
            // activator is created.
            if (isGuiThreadRequired && !ThreadHelper.CheckAccess())
            {
                throw new InvalidOperationException("Cannot get a thread-affine object from a background thread. Use an AsyncRef.");
            }

            // The flag computed above is reused through the lambda instead of testing the type
            // again.
            var activator = this.GetOrCreateActivator(implementationType, t => isGuiThreadRequired);

            
            var valueTask = activator.GetValueAsync();
            // A pending asynchronous activator may only be read through Result on the main thread;
            // off it, an assertion exception is thrown.
            if (activator.IsAsync)
            {
                if (!ThreadHelper.CheckAccess())
                {
                    throw new AssertionFailedException($"Synchronous activator of {implementationType} was expected.");
                }
            }

            return valueTask.Result;
        }

        Task<Object> GetImplementationAsync(Type implementationType)
        {
            var activator = this.GetOrCreateActivator(implementationType, IsGuiThreadRequired);
            return activator.GetValueAsync();
        }

        public object GetService(System.Type contractType)
        {
            // Unregistered contracts yield null, and any registration count other than one throws.
            // Example: two implementations registered for one contract throw here, and GetServices
            // must be used instead.
            if (!this.Catalogue.TryGetValue(contractType, out List<Type> registrations))
            {
                return null;
            }
            else if (registrations.Count != 1)
            {
                throw new InvalidOperationException("More than one instance of the " + contractType.FullName + " service are available. Use GetServices.");
            }

            return this.GetImplementation(registrations[0]);
        }
        public Task<object> GetServiceAsync(System.Type contractType)
        {
            if (!this.Catalogue.TryGetValue(contractType, out var registrations))
            {
                return Task.FromResult<object>(null);
            }
            else if (registrations.Count != 1)
            {
                throw new InvalidOperationException("More than one instance of the " + contractType.FullName + " service are available. Use GetServices.");
            }

            return this.GetImplementationAsync(registrations[0]);
        }

        /// <summary>
        /// Resolution is deferred by the iterator: implementations are created one by one as the
        /// caller enumerates. An unregistered contract gives an empty sequence.
        /// </summary>
        public IEnumerable<object> GetServices(System.Type contractType)
        {
            if (this.Catalogue.TryGetValue(contractType, out var registrations))
            {
                foreach (var registration in registrations)
                {
                    yield return this.GetImplementation(registration);
                }
            }
        }

        /// <summary>
        /// Implementations are awaited one after another, so list receives them in registration
        /// order.
        /// </summary>
        public async ValueTask GetServicesAsync(System.Type contractType, IList list)
        {
            if (this.Catalogue.TryGetValue(contractType, out var registrations))
            {
                foreach (var registration in registrations)
                {
                    var service = await this.GetImplementationAsync(registration);
                    list.Add(service);
                }
            }
        }

        protected OwnServiceRepository(PortableFormatterConstructorContext context)
        {
        }

    }
}
