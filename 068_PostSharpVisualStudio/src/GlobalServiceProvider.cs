/*
 * Stores one composition service for the whole process, which it gets when the IDE reports that it
 * has initialized, and holds back callbacks registered before then. The static entry points
 * forward to a single instance created in the static constructor. Actions added before
 * OnIdeInitialized are queued in initializeActions and invoked with the service once it arrives;
 * actions added later run at once. SatisfyImportsNow requires OnIdeInitialized to have run first
 * and throws otherwise.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio
{
    [Aggregatable]
    [Synchronized]
    public class GlobalServiceProvider
    {
        private static readonly GlobalServiceProvider instance;

        public static void OnIdeInitialized( IServiceProvider dte )
        {
            instance.OnIdeInitializedCore( dte );
        }

        private bool isInitialized;


        [Child(ItemsRelationship = RelationshipKind.Weak)]
        private AdvisableCollection<Action<ICompositionService>> initializeActions = new AdvisableCollection<Action<ICompositionService>>();

        [Reference]
        private ICompositionService compositionService;

        private void OnIdeInitializedCore( IServiceProvider dte )
        {
            var componentModel = (IComponentModel)dte.GetService( typeof( SComponentModel ) );
            this.compositionService = componentModel.DefaultCompositionService;
            // The flag is set before the queued actions run, so an action that registers another
            // action has it invoked immediately instead of added to the collection being
            // enumerated.
            this.isInitialized = true;

            foreach ( var initializeAction in this.initializeActions )
            {
                initializeAction( this.compositionService );
            }

        }

        private void AddInitializeActionCore( Action<ICompositionService> action )
        {
            // After initialization the callback runs synchronously on the caller's thread with the
            // stored service.
            if (isInitialized)
            {
                action( this.compositionService );
            }
            else
            {
                this.initializeActions.Add(action);
            }
        }


        public static void AddInitializeAction( Action<ICompositionService> action )
        {
            instance.AddInitializeActionCore( action );
        }

        
        public static void SatisfyImportsNow( object obj )
        {
            instance.SatisfyImportsNowCore( obj );
        }

        private void SatisfyImportsNowCore( object obj )
        {
            // Imports cannot be satisfied until OnIdeInitialized has stored the composition
            // service.
            if (!this.isInitialized)
            {
                throw new InvalidOperationException();
            }
            AttributedModelServices.SatisfyImportsOnce( compositionService, obj );
        }

        static GlobalServiceProvider()
        {
            instance = new GlobalServiceProvider();

            
        }
    }
}
