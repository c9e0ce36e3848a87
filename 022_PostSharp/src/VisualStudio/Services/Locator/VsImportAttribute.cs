/*
 * Declares an import attribute whose value comes from the Visual Studio async service provider. At
 * build time it adds a check that rejects SVsServiceProvider as the contract type. At run time it
 * fetches a single service by awaiting the initialized provider and asking its
 * AsyncServiceProvider for the contract type. Importing several services through it is not
 * supported.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// Imports a service from the Visual Studio Service Provider as a field.
    /// </summary>
    [Serializer( typeof(Serializer) )]
    public sealed class VsImportAttribute : AsyncImportAttribute
    {
        public VsImportAttribute( Type contractType ) : base( contractType )
        {
        }

        public VsImportAttribute()
        {
        }

        private VsImportAttribute( PortableFormatterConstructorContext context ) : base( context )
        {
        }

        /// <summary>
        /// Base validation runs first and its failure is returned unchanged; only then is the
        /// contract compared with SVsServiceProvider and reported as MY014, naming
        /// ServiceProviderFactory.SyncServiceProvider as the replacement.
        /// </summary>
        public override bool CompileTimeValidate( LocationInfo locationInfo )
        {
            if ( !base.CompileTimeValidate( locationInfo ) )
                return false;
            
            var svsServiceProvider = typeof(SVsServiceProvider);
            if ( this.ContractType == svsServiceProvider )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY014", 
                    "Cannot import service of type {0} for {1}. Use {2}.{3} instead.", svsServiceProvider, locationInfo, nameof(ServiceProviderFactory), nameof(ServiceProviderFactory.SyncServiceProvider) );
                return false;
            }

            return true;
        }

        /// <summary>
        /// The token reaches only provider initialization; GetServiceAsync itself receives just the
        /// contract type.
        /// </summary>
        protected override async Task<object> GetServiceCoreAsync( CancellationToken cancellationToken )
        {
            return await (await ServiceProviderFactory.GetInitializedProviderAsync( cancellationToken ))
                .AsyncServiceProvider
                .GetServiceAsync( this.ContractType );
        }

        /// <summary>
        /// Collection imports through this attribute always fail with NotSupportedException.
        /// </summary>
        protected override Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Serializer of the <see cref="VsImportAttribute"/> class.
        /// </summary>
        public new class Serializer : AsyncImportAttribute.Serializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
            }

            /// <summary>
            /// All fields are written and read by the base serializer; this class only supplies the
            /// concrete type through the private constructor.
            /// </summary>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new VsImportAttribute( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
