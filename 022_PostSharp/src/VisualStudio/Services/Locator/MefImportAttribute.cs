/*
 * Resolves imported services from the Visual Studio MEF composition container at run time, and
 * only asynchronously. The single and the multiple lookup follow the same path. Each first awaits
 * an initialized service provider, then switches to the main thread. It then queries the default
 * export provider with an import definition whose contract name is the contract type's full name.
 * The single lookup yields one export value or null, while the multiple lookup appends every
 * export value to the caller's list. The nested serializer rebuilds instances through the private
 * context constructor and leaves field handling to the base serializer.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// Marker attribute used to import services implemented by Visual Studio or compatible components (e.g. Roslyn).
    /// Only supports asynchronous access. Using this attribute directly is not recommended because any
    /// change could break the compatibility with all the upcoming versions of Visual Studio.
    /// </summary>
    [Serializer( typeof(Serializer) )]
    public sealed class MefImportAttribute : AsyncImportAttribute
    {
        public MefImportAttribute( Type contractType ) : base( contractType ) { }

        public MefImportAttribute() { }

        private MefImportAttribute( PortableFormatterConstructorContext context ) : base( context ) { }

        /// <summary>
        /// Returns the value of the single matching export, or null when no export matches the
        /// contract name.
        /// </summary>
        protected override async Task<object> GetServiceCoreAsync( CancellationToken cancellationToken )
        {
            var serviceProvider = await ServiceProviderFactory.GetInitializedProviderAsync( cancellationToken );
            // The export provider is queried only after this switch, so the lookup itself runs on
            // the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var contractName = this.ContractType.FullName;

            // The filter accepts every export, so matching rests on the contract name alone; the
            // two false arguments mark the import as neither recomposable nor a prerequisite.
            var import = new ImportDefinition(
                exportDefinition => true,
                contractName,
                ImportCardinality.ZeroOrOne,
                false, false );

            return serviceProvider.ComponentModel.DefaultExportProvider.GetExports( import ).SingleOrDefault()?.Value;
        }

        protected override async Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken )
        {
            var serviceProvider = await ServiceProviderFactory.GetInitializedProviderAsync( cancellationToken );
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var contractName = this.ContractType.FullName;

            var import = new ImportDefinition(
                exportDefinition => true,
                contractName,
                ImportCardinality.ZeroOrMore,
                false, false );

            // Each export's value is obtained as the sequence is enumerated and added to the list
            // in the order the provider returns them.
            foreach (var export in serviceProvider.ComponentModel.DefaultExportProvider.GetExports( import ).Select( export => export.Value ))
            {
                list.Add( export );
            }
        }

        public class Serializer : AsyncImportAttribute.Serializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // Casting null to the context type makes the call bind to the private constructor
                // rather than the public ones.
                return new MefImportAttribute( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
