/*
 * Declares an options page, identified by a fixed GUID, that hosts a CeipOptionsControl through
 * OptionsHostPageBase.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.View.Options
{
    [Guid("7FB3E9AD-D539-46B9-BFA7-EBA70CD60BE6")]
    public class CeipOptionsPage : OptionsHostPageBase<CeipOptionsControl>
    {
        public const string Name = "Feedback";
    }
}
