/*
 * Declares an options page, identified by a fixed GUID, that hosts a LicensingOptionsControl
 * through OptionsHostPageBase.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.View.Options
{
    [Guid("CE8924E4-75FC-4950-A1DC-8B4943E35BD8")]
    public class LicensingOptionsPage : OptionsHostPageBase<LicensingOptionsControl>
    {
        public const string Name = "License";
    }
}
