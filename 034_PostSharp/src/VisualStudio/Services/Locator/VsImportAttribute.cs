/*
 * Imports Visual Studio services through the asynchronous service provider from
 * ServiceProviderFactory. At build time it refuses SVsServiceProvider as a contract and points to
 * ServiceProviderFactory.SyncServiceProvider instead. At run time it waits for the initialized
 * provider and asks it for the contract type. Importing many services is not supported.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    [Serializer(typeof(Serializer))]
    public sealed class VsImportAttribute : AsyncImportAttribute
    {
        /// <summary>
        /// Keeps no state of its own; the base serializer carries everything, and CreateInstance
        /// goes through the protected context constructor.
        /// </summary>
        public class Serializer : AsyncImportAttribute.Serializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                base.SerializeObject(obj, constructorArguments, initializationArguments);
                VsImportAttribute serializableObject = (VsImportAttribute) obj;
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                base.DeserializeFields(obj, initializationArguments);
                VsImportAttribute serializableObject = (VsImportAttribute) obj;
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new VsImportAttribute((PortableFormatterConstructorContext) null);
            }
        }

        public VsImportAttribute(System.Type contractType) : base(contractType)
        {
        }

        public VsImportAttribute()
        {
        }

        public override bool CompileTimeValidate(LocationInfo locationInfo)
        {
            if (!base.CompileTimeValidate(locationInfo))
            {
                return false;
            }

            var svsServiceProviderType = typeof(SVsServiceProvider);

            // Only an exact match of SVsServiceProvider is rejected. The error gives the location
            // and the replacement member, and the location fails validation.
            if (this.ContractType == svsServiceProviderType)
            {
                Message.Write(locationInfo, SeverityType.Error, "MY014",
                    "Cannot import service of type {0} for {1}. Use {2}.{3} instead.",
                    svsServiceProviderType,
                    locationInfo,
                    $"{nameof(ServiceProviderFactory)}",
                    $"{nameof(ServiceProviderFactory.SyncServiceProvider)}" );

                return false;
            }

            return true;
        }

        protected override async Task<object> GetServiceCoreAsync()
        {
            // Provider initialization is awaited without cancellation before any lookup.
            var provider = await ServiceProviderFactory.GetInitializedProviderAsync(CancellationToken.None);
            // The awaitable returned by GetServiceAsync is cast to Task<object>, and the result is
            // awaited.
            return await (Task<object>)provider.AsyncServiceProvider.GetServiceAsync(this.ContractType);
        }

        protected override Task GetServicesCoreAsync(IList list)
        {
            // A collection import of a Visual Studio service always throws here.
            throw new NotSupportedException();
        }

        protected VsImportAttribute(PortableFormatterConstructorContext context) : base(context)
        {
        }
    }
}
