/*
 * Declares an options page with a fixed GUID that hosts a CompiledImagesOptionsControl, inheriting
 * all control handling from OptionsHostPageBase.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.View.Options
{
    [Guid("9071F1DC-407F-4617-A1EC-4B28AA5F5234")]
    public class CompiledImagesOptionsPage : OptionsHostPageBase<CompiledImagesOptionsControl>
    {
        public const string Name = "Compiled Images";
    }
}
