/*
 * Empty COM-visible subclass of SolutionOptionPage, registered under a fixed GUID; all of its
 * behavior comes from the base class.
 */
using System;
using System.Windows.Forms;
using Microsoft.Build.Construction;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ComVisible(true)]
    [Guid("95d3ea0a-f658-4082-95b9-793cdcf239c6")]
    [ThreadAffine]
    internal class GeneralSolutionOptionsPage : SolutionOptionPage
    {
        
    }
}
