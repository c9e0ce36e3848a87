/*
 * Resolves imports from the Visual Studio MEF export provider. Each lookup awaits the initialized
 * service provider from ServiceProviderFactory, with no cancellation, and switches to the main
 * thread. It then queries ComponentModel.DefaultExportProvider by the contract type's full name,
 * with ZeroOrOne cardinality for one service and ZeroOrMore for a collection. The synchronous
 * paths inherited from AsyncImportAttribute reuse these methods and succeed only when they finish
 * without waiting.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

using PostSharp.Serialization;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator
{
    [Serializer( typeof (Serializer) )]
    public sealed class MefImportAttribute : AsyncImportAttribute
    {
        public MefImportAttribute( Type contractType ) : base( contractType )
        {
        }

        public MefImportAttribute()
        {
        }

        protected override async Task<object> GetServiceCoreAsync()
        {
            var serviceProvider =
                await ServiceProviderFactory.GetInitializedProviderAsync(
                    CancellationToken.None );

            // The export query and the reading of export values below both run after this switch,
            // on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // The constraint accepts every export, so matching is by contract name alone. The two
            // false flags make the import neither recomposable nor a prerequisite.
            ImportDefinition importDefinition = new ImportDefinition( exportDefinition => true,
                                                                      this.ContractType.FullName,
                                                                      ImportCardinality
                                                                          .ZeroOrOne, false,
                                                                      false );

            // SingleOrDefault returns null when there is no export, which GetService reports
            // unless IsOptional is set. It throws InvalidOperationException when more than one
            // export has this name.
            var export =
                serviceProvider.ComponentModel.DefaultExportProvider.GetExports(
                    importDefinition ).SingleOrDefault();

            // Reading Value obtains the exported object, so a failure while creating it surfaces
            // through this task.
            var value = export?.Value;

            return value;
        }

        protected override async Task GetServicesCoreAsync( IList list )
        {
            var serviceProvider =
                await ServiceProviderFactory.GetInitializedProviderAsync(
                    CancellationToken.None );

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            ImportDefinition importDefinition = new ImportDefinition( exportDefinition => true,
                                                                      this.ContractType.FullName,
                                                                      ImportCardinality
                                                                          .ZeroOrMore, false,
                                                                      false );

            // Select is lazy, so each Value is read inside the loop, on the main thread. With no
            // exports, the list stays empty.
            var exports =
                serviceProvider.ComponentModel.DefaultExportProvider.GetExports(
                    importDefinition )
                    .Select( export => export.Value );

            foreach ( var export in exports )
            {
                list.Add( export );
            }
        }

        #region Serialization

        protected MefImportAttribute( PortableFormatterConstructorContext context ) : base(
            context )
        {
        }

        /// <summary>
        /// The new modifier hides the inherited nested Serializer, so the class's Serializer
        /// attribute refers to this class.
        /// </summary>
        public new class Serializer : AsyncImportAttribute.Serializer
        {
            public Serializer()
            {
            }

            public override void SerializeObject( object obj,
                                                  IArgumentsWriter constructorArguments,
                                                  IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
                MefImportAttribute castObj = (MefImportAttribute) obj;
            }

            public override void DeserializeFields( object obj,
                                                    IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
                MefImportAttribute castObj = (MefImportAttribute) obj;
            }

            public override object CreateInstance( Type type,
                                                   IArgumentsReader constructorArguments )
            {
                // The context is null because the constructor ignores it. All state is restored
                // afterwards by the DeserializeFields chain, which ends in ImportBaseAttribute.
                return new MefImportAttribute( (PortableFormatterConstructorContext) null );
            }
        }

        #endregion
    }
}
