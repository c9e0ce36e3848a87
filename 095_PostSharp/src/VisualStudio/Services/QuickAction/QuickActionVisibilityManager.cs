/*
 * Keeps a visibility setting for each quick action, stored as strings in a store built over the
 * options service, with an in-memory cache keyed by the quick action in front of it. Reads try the
 * cache first, then the store, then the action's own default. Writes update the cache and the
 * store together. OnImportsSatisfied must run before any read or write, because it creates the
 * store.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Export(typeof(IQuickActionVisibilityManager))]
    [ReaderWriterSynchronized]
    internal class QuickActionVisibilityManager : IQuickActionVisibilityManager, IPartImportsSatisfiedNotification
    {
        [Reference, Import]
        private Lazy<IOptionsService> optionService;

        [Child]
        private VisibilityManager visibilityManager;

        [Reference]
        private readonly ConcurrentDictionary<IQuickAction, QuickActionVisibility> cache;

        public QuickActionVisibilityManager()
        {
            this.cache = new ConcurrentDictionary<IQuickAction, QuickActionVisibility>();
        }

        private void CacheVisibility(IQuickAction quickAction, QuickActionVisibility visibility)
        {
            this.cache[quickAction] = visibility;
        }

        private bool TryGetCachedVisibility(IQuickAction quickAction, out QuickActionVisibility visibility)
        {
            return this.cache.TryGetValue(quickAction, out visibility);
        }

        /// <summary>
        /// Returns false for null or for text that Enum.TryParse rejects, and GetVisibility then
        /// falls back to the action's default.
        /// </summary>
        private bool TryParse(string value, out QuickActionVisibility visibility)
        {
            visibility = QuickActionVisibility.Default;

            if (value == null || !Enum.TryParse(value, out visibility))
            {
                return false;
            }

            return true;
        }

        public QuickActionVisibility GetVisibility(IQuickAction quickAction)
        {
            QuickActionVisibility visibility;

            if (this.TryGetCachedVisibility(quickAction, out visibility))
            {
                return visibility;
            }

            string value = this.visibilityManager.GetVisibility(quickAction.Id);

            // With no stored value, the action's default is returned but not cached.
            if (string.IsNullOrEmpty(value))
            {
                return quickAction.DefaultVisibility;
            }

            if (!this.TryParse(value, out visibility))
            {
                return quickAction.DefaultVisibility;
            }

            // Reached only after a successful parse, so the store is not read again for this
            // action.
            this.CacheVisibility(quickAction, visibility);
            return visibility;
        }

        public void SetVisibility(IQuickAction quickAction, QuickActionVisibility visibility)
        {
            // The cache is written first, so a GetVisibility right after this returns the new
            // value without reading the store. The value is persisted as the enum's ToString text,
            // which TryParse reads back.
            this.CacheVisibility(quickAction, visibility);

            this.visibilityManager.SetVisibility(quickAction.Id, visibility.ToString());
        }

        public void OnImportsSatisfied()
        {
            // The store can only be built once MEF has filled the optionService import. Until then
            // visibilityManager is null, so this call must precede any GetVisibility or
            // SetVisibility.
            this.visibilityManager = new VisibilityManager(this.optionService.Value, "QuickInfoVisibility");
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
    }
}
