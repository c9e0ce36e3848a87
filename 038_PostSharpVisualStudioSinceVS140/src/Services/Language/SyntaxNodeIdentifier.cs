/*
 * A stack of names seeded from parent names. Stack<T> pushes them in enumeration order, so the
 * last parent name is on top.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.SinceVS140.Services.Language;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    class SyntaxNodeIdentifier : Stack<string>
    {
        internal SyntaxNodeIdentifier(IEnumerable<String> parentNames) : base(parentNames)
        {
        }
    }
}
