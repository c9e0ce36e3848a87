/*
 * Plain ordered list of aspect references, with no keying or duplicate check.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AspectReferenceCollection: System.Collections.ObjectModel.Collection<IAspectReference>
    {
    }
}
