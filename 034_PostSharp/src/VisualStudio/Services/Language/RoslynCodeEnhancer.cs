using Microsoft.CodeAnalysis;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language
{
    #region Description

    /// <summary>
    /// Base class for code enhancers. A code is an element of code that is edited by the language analyzer or that
    /// has an impact on the compilation process.
    /// </summary>
    /// <typeparam name="T">Specification type (as typed in the source code and parsed into an object model).</typeparam>
    [Immutable]
    public abstract class RoslynCodeEnhancer<T> : IRoslynCodeEnhancer
        where T : ICodeEnhancementSpec
    {
        /// <summary>
        /// Initializes a new <see cref="RoslynCodeEnhancer{T}"/>.
        /// </summary>
        /// <param name="specification">Code specification that specifies the element as typed in the source code.</param>
        /// <param name="__depth">Dummy parameter to support aspect constructors.</param>
        protected RoslynCodeEnhancer( T specification, ConstructorDepth __depth )
        {
            this.Specification = specification;
            
            this.CodeElement = (RoslynCodeElement) specification.CodeElement;
        }

        /// <summary>
        /// Gets the human-readable title of the quick action, typically displayed in the Visual Studio list of options.
        /// </summary>
        public abstract string Title { get; }

        /// <summary>
        /// Gets the stable identifier of the quick action, the full name of the class.
        /// </summary>
        public virtual string EquivalenceKey => this.GetType().FullName;

        /// <summary>
        /// Rewrites the solution to implement the intention.
        /// </summary>
        /// <param name="solution">Solution.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>New version of the solution.</returns>
        public abstract ValueTask<Solution> RewriteAsync( Solution solution, CancellationToken cancellationToken );

        /// <summary>
        /// Gets the specification object as parsed from the source code and supporting extra annotations as required
        /// by the preview controller or the code rewriter.
        /// </summary>
        [Reference]
        protected T Specification { get; }



        #endregion

        [Reference]
        private protected RoslynCodeElement CodeElement { get; }
    }
}
