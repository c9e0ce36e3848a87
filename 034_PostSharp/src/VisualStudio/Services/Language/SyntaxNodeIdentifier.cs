/*
 * A stack of name strings seeded from parent names. Stack pushes them in order, so the last name
 * ends up on top.
 */
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.Language
{
    internal class SyntaxNodeIdentifier : Stack<string>
    {
        internal SyntaxNodeIdentifier(IEnumerable<string> parentNames)
            : base(parentNames)
        {
        }
    }
}
