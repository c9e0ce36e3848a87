/*
 * Holds one shared instance that captures the IDE's MEF composition service once the IDE reports
 * that it is initialized, and passes that service to callbacks. Callbacks added before that point
 * are queued and run in the order they were added when OnIdeInitialized is called. Callbacks added
 * afterwards run at once. SatisfyImportsNow composes an object's imports through the same service
 * and fails if initialization has not happened yet.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio
{
    [Synchronized]
    public class GlobalServiceProvider
    {
        private static readonly GlobalServiceProvider instance;

        private bool isInitialized;
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<Action<ICompositionService>> initializeActions = new AdvisableCollection<Action<ICompositionService>>();
        [Reference]
        private ICompositionService compositionService;

        public static void OnIdeInitialized( IServiceProvider dte )
        {
            instance.OnIdeInitializedCore( dte );
        }

        private void OnIdeInitializedCore( IServiceProvider dte )
        {
            IComponentModel model = (IComponentModel) dte.GetService( typeof (SComponentModel) );
            this.compositionService = model.DefaultCompositionService;
            // The flag is set before the queued actions run, so an action that registers another
            // action from inside its body has it invoked directly rather than added to the
            // collection being enumerated.
            this.isInitialized = true;

            foreach ( Action<ICompositionService> action in this.initializeActions )
            {
                action( this.compositionService );
            }
        }

        private void AddInitializeActionCore( Action<ICompositionService> action )
        {
            if ( this.isInitialized )
            {
                action( this.compositionService );
            }
            else
            {
                this.initializeActions.Add( action );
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
            // Without the service there is nothing to compose against, so early callers should use
            // AddInitializeAction instead.
            if ( !isInitialized )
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
