/*
 * Holds a visibility setting for each quick action. Settings are persisted as strings in a
 * VisibilityManager store, keyed by the action's Id. Values that parse are cached in a dictionary
 * keyed by the action. Reads check the cache first, then the store, and fall back to the action's
 * own default. Writes update both the cache and the store.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ReaderWriterSynchronized]
    internal class QuickActionVisibilityManager : AsyncInitializedObject, IQuickActionVisibilityManager
    {
        /// <summary>
        /// Assigned only in InitializeAsync, so GetVisibility and SetVisibility depend on that
        /// initialization having completed.
        /// </summary>
        [Child] private VisibilityManager visibilityManager;
        [Reference] private readonly ConcurrentDictionary<IQuickAction, QuickActionVisibility> cache;

        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            this.visibilityManager = await VisibilityManager.CreateAsync("QuickInfoVisibility", cancellationToken);
        }

        private void CacheVisibility(IQuickAction quickAction, QuickActionVisibility visibility)
        {
            this.cache[quickAction] = visibility;
        }

        private bool TryGetCachedVisibility(IQuickAction quickAction, out QuickActionVisibility visibility)
        {
            return this.cache.TryGetValue(quickAction, out visibility);
        }

        private bool TryParse(string value, out QuickActionVisibility visibility)
        {
            // The out value is assigned before the null check so the null path still returns a
            // defined value.
            visibility = QuickActionVisibility.Default;

            // Enum.TryParse also accepts numeric text, so a stored "1" parses to the member with
            // value 1.
            if (value == null || !Enum.TryParse(value, out visibility))
            {
                return false;
            }

            return true;
        }

        public QuickActionVisibility GetVisibility(IQuickAction quickAction)
        {
            if (this.TryGetCachedVisibility(quickAction, out var visibility))
            {
                return visibility;
            }

            var intVisibility = this.visibilityManager.GetVisibility(quickAction.Id);

            // Empty or unparseable stored values return the action's default without caching it,
            // so the store is read again on the next call.
            if (string.IsNullOrEmpty(intVisibility))
            {
                return quickAction.DefaultVisibility;
            }

            if (!this.TryParse(intVisibility, out visibility))
            {
                return quickAction.DefaultVisibility;
            }

            this.CacheVisibility(quickAction, visibility);
            return visibility;
        }

        public void SetVisibility(IQuickAction quickAction, QuickActionVisibility visibility)
        {
            this.CacheVisibility(quickAction, visibility);
            // The store receives the enum name from ToString, which TryParse turns back into the
            // same value on a later read.
            this.visibilityManager.SetVisibility(quickAction.Id, visibility.ToString());
        }

        public bool IsReadOnly => false;
    }
}
