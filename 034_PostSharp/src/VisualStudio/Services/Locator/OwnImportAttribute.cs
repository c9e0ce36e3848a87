/*
 * Checks at build time how a service-import location may reference its contract type, and resolves
 * that contract from OwnServiceRepository.RunTimeInstance at run time. CompileTimeValidate runs
 * per location and writes errors for forbidden combinations of AsyncRef locations,
 * IAsyncInitializedService and IThreadAffineService. It records thread-affine contracts in two
 * static sets shared by every validated location, so a sync/async conflict is found whichever
 * order the locations are validated in. Some checks need the declaring type's aspects and are
 * registered on AspectDiscoveryCompleted, so they report after validation has returned. The async
 * resolvers also wait for IAsyncInitializedService instances to finish initializing.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    [Serializer(typeof(Serializer))]
    public sealed class OwnImportAttribute : ImportBaseAttribute
    {
        /// <summary>
        /// Adds no state of its own; the base serializer carries everything, and CreateInstance
        /// goes through the protected context constructor.
        /// </summary>
        public class Serializer : ImportBaseAttribute.Serializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                base.SerializeObject(obj, constructorArguments, initializationArguments);
                OwnImportAttribute serializableObject = (OwnImportAttribute)obj;
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                base.DeserializeFields(obj, initializationArguments);
                OwnImportAttribute serializableObject = (OwnImportAttribute)obj;
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new OwnImportAttribute((PortableFormatterConstructorContext)null);
            }
        }

        public OwnImportAttribute(Type contractType) : base(contractType)
        {
        }

        public OwnImportAttribute()
        {
        }

        /// <summary>
        /// Returns false only when the base check fails, or on MY003 or MY004. MY016, MY017, MY015
        /// and MY005 are written as errors but the method still returns true.
        /// </summary>
        public override bool CompileTimeValidate(LocationInfo locationInfo)
        {
            if (!base.CompileTimeValidate(locationInfo))
            {
                return false;
            }

            bool isAsyncInitialized = typeof(IAsyncInitializedService).IsAssignableFrom(this.ContractType);
            bool isThreadAffine = typeof(IThreadAffineService).IsAssignableFrom(this.ContractType);

            // This is the AsyncRef branch, as the MY016 and MY003 texts state.
            if (this.IsAsyncRefLocationType)
            {
                if (isThreadAffine)
                {
                    // Registration happens before the lookup, so the error lands on whichever
                    // location comes second. Example: field A uses the thread-affine contract T
                    // directly and field B uses AsyncRef<T>; validating A then B writes MY016 at
                    // B, while B then A writes MY017 at A.
                    AsyncReferencedContractTypes.Add(this.ContractType);

                    if (SyncReferencedContractTypes.Contains(this.ContractType))
                    {
                        Message.Write(locationInfo, SeverityType.Error, "MY016", "{0} is of type AsyncRef<{1}>, but the {1} is references elsewhere without AsyncRef. These two approaches cannot be combined for one contract type.", locationInfo, this.ContractType);
                    }
                }

                // An AsyncRef is only accepted when the contract needs asynchronous or
                // thread-affine handling.
                if (!isAsyncInitialized && !isThreadAffine)
                {
                    Message.Write(locationInfo, SeverityType.Error, "MY003",
                        "{0} is of type {1}, but the service does not implement IAsyncInitializedService or IThreadAffineService.", locationInfo, this.ContractType);
                    return false;
                }
            }
            else
            {
                if (isThreadAffine)
                {
                    SyncReferencedContractTypes.Add(this.ContractType);

                    if (AsyncReferencedContractTypes.Contains(this.ContractType))
                    {
                        Message.Write(locationInfo, SeverityType.Error, "MY017", "{0} is not of type AsyncRef<{1}>, but the {1} is references elsewhere as AsyncRef<{1}>. These two approaches cannot be combined for one contract type.", locationInfo, this.ContractType);
                    }
                }

                // A direct reference to an async-initialized contract is only allowed when
                // IsAsyncInitializedDeclaringType holds; then the location is handed to
                // AddAsyncAutoInitializedLocation.
                if (isAsyncInitialized)
                {
                    if (!this.IsAsyncInitializedDeclaringType)
                    {
                        Message.Write(locationInfo, SeverityType.Error, "MY004",
                            "{0} must be of type AsyncRef<{1}> because the service implements IAsyncInitializedService.", locationInfo, this.ContractType);
                        return false;
                    }
                    else
                    {
                        this.AddAsyncAutoInitializedLocation();
                    }
                }
                else if (isThreadAffine && !this.IsAsyncInitializedDeclaringType)
                {
                    // Whether the declaring type carries ThreadAffineAttribute is asked in the
                    // AspectDiscoveryCompleted handler, so MY015 comes after this method has
                    // returned true.
                    var aspectRepositoryService = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(true);
                    aspectRepositoryService.AspectDiscoveryCompleted += delegate (object sender, EventArgs args)
                    {
                        if (!aspectRepositoryService.HasAspect(locationInfo.DeclaringType, typeof(ThreadAffineAttribute)))
                        {
                            Message.Write(locationInfo, SeverityType.Error, "MY015",
                                "{0} must be of type AsyncRef<{1}>, because the service implements IThreadAffineService, and the declaring type is not thread-affine.", locationInfo, this.ContractType);
                        }
                    };
                }

            }

            // The location is a field or a property; the member is used to look for
            // [ExplicitlySynchronized].
            var locationInfoMember = (MemberInfo)locationInfo.FieldInfo ?? (MemberInfo)locationInfo.PropertyInfo;

            // Without [ExplicitlySynchronized], a deferred check writes MY005 once discovery shows
            // the declaring type has the ThreadAware aspect.
            if (!locationInfoMember.IsDefined(typeof(ExplicitlySynchronizedAttribute)))
            {
                var aspectRepositoryService = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(true);
                aspectRepositoryService.AspectDiscoveryCompleted += delegate (object sender, EventArgs args)
                  {
                      if (aspectRepositoryService.HasAspect(locationInfo.DeclaringType, typeof(ThreadAwareAttribute)))
                      {
                          Message.Write(locationInfo, SeverityType.Error, "MY005", "{0} must have [ExplicitlySynchronized].", locationInfo);
                      }
                  };
            }

            return true;
        }

        /// <summary>
        /// Static and excluded from serialization. Both sets live only for the build process and
        /// gather contract types from every location validated in it.
        /// </summary>
        [PNonSerialized]
        public static HashSet<System.Type> SyncReferencedContractTypes = new HashSet<Type>();

        [PNonSerialized]
        public static HashSet<System.Type> AsyncReferencedContractTypes = new HashSet<Type>();

        protected OwnImportAttribute(PortableFormatterConstructorContext context) : base(context)
        {
        }

        protected override object GetServiceCore()
        {
            // Gives null when the contract has no registration and throws when the repository
            // holds any count other than one.
            return OwnServiceRepository.RunTimeInstance.GetService(this.ContractType);
        }

        protected override void GetServicesCore(IList list)
        {
            var services = OwnServiceRepository.RunTimeInstance.GetServices(this.ContractType);
            foreach (var service in services)
            {
                list.Add(service);
            }
        }

        /// <summary>
        /// Returns null for an unregistered contract, because the pattern test fails on null.
        /// Otherwise it waits for initialization before handing the service out.
        /// </summary>
        protected override async Task<object> GetServiceCoreAsync()
        {
            var service = await OwnServiceRepository.RunTimeInstance.GetServiceAsync(this.ContractType);
            if (service is IAsyncInitializedService initializedService)
            {
                await initializedService.WhenInitializedAsync(CancellationToken.None);
            }
            return service;
        }

        protected override async Task GetServicesCoreAsync(IList list)
        {
            // The repository appends resolved services to list. Each one that is an
            // IAsyncInitializedService is then awaited in turn, in list order.
            await OwnServiceRepository.RunTimeInstance.GetServicesAsync(this.ContractType, list);
            foreach (var item in list)
            {
                if (item is IAsyncInitializedService service)
                {
                    await service.WhenInitializedAsync(CancellationToken.None);
                }
            }
        }
    }
}
