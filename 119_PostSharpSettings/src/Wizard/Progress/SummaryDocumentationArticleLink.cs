/*
 * Declares an immutable summary link type that adds no members of its own.
 */
using System;
using PostSharp.Patterns.Threading;

#pragma warning disable VSTHRD105

namespace PostSharp.Settings.Wizard.Progress
{
    [Immutable]
    public class SummaryDocumentationArticleLink : SummaryLink
    {
    }
}
