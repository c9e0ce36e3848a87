/*
 * Works out how each quick action is shown, putting an in-memory cache in front of a string store
 * built on the options service. GetVisibility checks the cache, then reads the stored string by
 * action id and parses it into the enum. Only values that parse are cached; missing or unparsable
 * strings fall back to the action's own default without caching. SetVisibility writes both layers.
 * The store is built in OnImportsSatisfied, so both calls need composition to have finished first.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Export( typeof( IQuickActionVisibilityManager ) )]
    [ReaderWriterSynchronized]
    internal class QuickActionVisibilityManager : IQuickActionVisibilityManager, IPartImportsSatisfiedNotification
    {
        [Import]
        [Reference]
        private Lazy<IOptionsService> optionService;

        [Child]
        private VisibilityManager visibilityManager;

        [Reference]
        private readonly ConcurrentDictionary<IQuickAction, QuickActionVisibility> cache = new ConcurrentDictionary<IQuickAction, QuickActionVisibility>();

        private void CacheVisibility( IQuickAction quickAction, QuickActionVisibility visibility )
        {
            // The indexer replaces any existing entry, so a later SetVisibility overrides an
            // earlier cached result for the same action.
            this.cache[quickAction] = visibility;
        }

        private bool TryGetCachedVisibility( IQuickAction quickAction, out QuickActionVisibility visibility )
           => this.cache.TryGetValue( quickAction, out visibility );

        private bool TryParse( string value, out QuickActionVisibility visibility )
        {
            visibility = QuickActionVisibility.Default;
            if ( value == null || !Enum.TryParse(value, out visibility ) )
            {
                // If it was not found, we treat this the same as the Default case
                return false;
            }
            return true;
        }

        public QuickActionVisibility GetVisibility( IQuickAction quickAction )
        {
            // Let's first consider the cached values
            if ( this.TryGetCachedVisibility( quickAction, out var visibility ) )
            {
                return visibility;
            }
            
            // We did not find an override, so let's use the default from the IQuickAction
            var quickActionVisibilityAsString = this.visibilityManager.GetVisibility( quickAction.Id );
            if ( string.IsNullOrEmpty( quickActionVisibilityAsString ) )
            {
                return quickAction.DefaultVisibility;
            }
            // An unparsable stored string is not cached, so the store is read again on every call
            // for that action.
            if ( TryParse( quickActionVisibilityAsString, out visibility ) == false )
            {
                return quickAction.DefaultVisibility;
            }

            // we found an override in the config file, and now we cache it as well
            this.CacheVisibility( quickAction, visibility );

            return visibility;
        }

        public void SetVisibility( IQuickAction quickAction, QuickActionVisibility visibility )
        {
            this.CacheVisibility( quickAction, visibility );
            // Stored as the enum member name, which is the form TryParse reads back in
            // GetVisibility.
            this.visibilityManager.SetVisibility( quickAction.Id, visibility.ToString(  ) );
        }

        public void OnImportsSatisfied()
        {
            // The options service can only be read here, after the import has been satisfied; the
            // store uses the fixed name "QuickInfoVisibility".
            this.visibilityManager = new VisibilityManager( this.optionService.Value, "QuickInfoVisibility" );
        }

        public bool IsReadOnly => false;
    }
}
