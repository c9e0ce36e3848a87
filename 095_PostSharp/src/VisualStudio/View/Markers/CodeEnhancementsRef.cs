/*
 * Keeps one holder per text buffer in the buffer's property bag, carrying its text enhancements
 * and letting callers await their first arrival. Set stores the enhancements and completes the
 * shared task, so GetCompletedAsync resolves whether called before or after Set.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.Markers
{
    [NotifyPropertyChanged]
    public class CodeEnhancementsRef
    {
        private readonly TaskCompletionSource<CodeEnhancementsRef> taskCompletionSource = new TaskCompletionSource<CodeEnhancementsRef>();

        internal static CodeEnhancementsRef Get( ITextBuffer buffer )
        {
            return buffer.Properties.GetOrCreateSingletonProperty(() => new CodeEnhancementsRef());
        }

        internal static void Set( ITextBuffer buffer, ITextEnhancements textEnhancements)
        {
            var codeEnhancementsRef = Get(buffer);
            codeEnhancementsRef.TextEnhancements = textEnhancements;
            // TrySetResult ignores repeat calls, so later Set calls only replace TextEnhancements;
            // awaiters still get this same holder and read the current value through it.
            codeEnhancementsRef.taskCompletionSource.TrySetResult(codeEnhancementsRef);
        }

        public ITextEnhancements TextEnhancements { get; private set; }

        /// <summary>
        /// Gets a <see cref="Task{T}"/> that completes when the <see cref="TextEnhancements"/> are set.
        /// </summary>
        public static Task<CodeEnhancementsRef> GetCompletedAsync( ITextBuffer buffer )
        {
            return Get( buffer ).taskCompletionSource.Task;
        }
    }
}
