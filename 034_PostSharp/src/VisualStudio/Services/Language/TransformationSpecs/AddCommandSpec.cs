/*
 * Holds the choices for adding a command to a code element: whether to also generate a can-execute
 * property and whether to apply the property-change notification aspect. All three values are
 * fixed by the constructor and exposed only through get-only properties.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language.CSharp;

namespace PostSharp.VisualStudio.Services.Language.TransformationSpecs
{
    [Immutable]
    internal class AddCommandSpec : ICodeEnhancementSpec
    {
        public AddCommandSpec(bool addCanExecuteProperty, bool addNotifyPropertyChangedAspect, ICodeElement codeElement)
        {
            this.AddCanExecuteProperty = addCanExecuteProperty;
            this.AddNotifyPropertyChangedAspect = addNotifyPropertyChangedAspect;
            this.CodeElement = codeElement;
        }

        public bool AddCanExecuteProperty { get; }
        public bool AddNotifyPropertyChangedAspect { get; }
        [Reference] public ICodeElement CodeElement { get; }
    }
}
