/*
 * Common view of objects that link an aspect to a declaration, namely aspect targets and join
 * points, so the solution can index both by target declaration.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    interface IAspectReference
    {
        AspectTargetInfo AspectTarget { get; }
        AspectInstanceInfo AspectInstance { get; }
        AspectClassInfo AspectClass { get; }
        string Semantic { get; }
        DeclarationInfo TargetDeclaration { get; }
    }


    class AspectReferenceCollection : System.Collections.ObjectModel.Collection<IAspectReference>
    {
    }
}
