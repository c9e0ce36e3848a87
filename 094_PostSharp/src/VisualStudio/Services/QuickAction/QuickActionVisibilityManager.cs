/*
 * Resolves the visibility chosen for each quick action, reading it from an options-backed store
 * keyed by the action's Id, with an in-memory cache in front. GetVisibility checks the cache
 * first, then reads and parses the stored string, and falls back to the action's own default.
 * SetVisibility updates the cache and the store together. The store wrapper is created in
 * OnImportsSatisfied, so that must run before either call.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ReaderWriterSynchronized]
    [Export( typeof (IQuickActionVisibilityManager) )]
    internal class QuickActionVisibilityManager : IQuickActionVisibilityManager, IPartImportsSatisfiedNotification
    {
        [Import, Reference] private Lazy<IOptionsService>        optionService;
        [Child] private             VisibilityManager             visibilityManager;
        /// <summary>
        /// Holds only values that were parsed from the store or set explicitly; fallback defaults
        /// are not cached, so an action with no valid stored setting goes back to the store on
        /// every call.
        /// </summary>
        [Reference] private readonly ConcurrentDictionary<IQuickAction, QuickActionVisibility> cache = new ConcurrentDictionary<IQuickAction, QuickActionVisibility>();

        private void CacheVisibility( IQuickAction quickAction, QuickActionVisibility visibility )
        {
            this.cache[quickAction] = visibility;
        }

        private bool TryGetCachedVisibility( IQuickAction quickAction, out QuickActionVisibility visibility )
        {
            return this.cache.TryGetValue( quickAction, out visibility );
        }

        private bool TryParse( string value, out QuickActionVisibility visibility )
        {
            visibility = QuickActionVisibility.Default;
            // The null check leaves visibility at Default; Enum.TryParse matches member names
            // case-sensitively here and also accepts numeric strings.
            return value != null && Enum.TryParse( value, out visibility );
        }

        public QuickActionVisibility GetVisibility( IQuickAction quickAction )
        {
            QuickActionVisibility visibility;
            if ( this.TryGetCachedVisibility( quickAction, out visibility ) )
                return visibility;

            var str = this.visibilityManager.GetVisibility( quickAction.Id );

            // A missing, empty or unparseable stored value yields the action's DefaultVisibility
            // and leaves the cache untouched.
            if (string.IsNullOrEmpty( str ))
                return quickAction.DefaultVisibility;

            if ( !this.TryParse( str, out visibility ) )
                return quickAction.DefaultVisibility;

            this.CacheVisibility( quickAction, visibility );

            return visibility;
        }

        public void SetVisibility( IQuickAction quickAction, QuickActionVisibility visibility )
        {
            this.CacheVisibility( quickAction, visibility );
            // Stored as the enum member name, which is the form TryParse reads back.
            this.visibilityManager.SetVisibility( quickAction.Id, visibility.ToString() );
        }

        public void OnImportsSatisfied()
        {
            // Runs after MEF has filled optionService; until then visibilityManager is null and
            // GetVisibility or SetVisibility would throw.
            this.visibilityManager = new VisibilityManager(this.optionService.Value, "QuickInfoVisibility" );
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
    }
}
