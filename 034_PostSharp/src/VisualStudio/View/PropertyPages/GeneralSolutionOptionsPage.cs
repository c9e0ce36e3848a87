/*
 * Declares the COM-visible general solution options page, which hands a GeneralSolutionOptionsPane
 * to the SolutionOptionPage base.
 */
namespace PostSharp.VisualStudio.View.PropertyPages
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.Patterns.Model;
    using PostSharp.VisualStudio.Configuration;
    using PostSharp.VisualStudio.Services;

    /// <summary>
    /// This fixed GUID becomes the page's COM class identity.
    /// </summary>
    [Guid( "95D3EA0A-F658-4082-95B9-793CDCF239C6" )]
    [ComVisible( true )]
    internal class GeneralSolutionOptionsPage : SolutionOptionPage
    {
        public GeneralSolutionOptionsPage() : base( new GeneralSolutionOptionsPane() )
        {
        }
    }
}
