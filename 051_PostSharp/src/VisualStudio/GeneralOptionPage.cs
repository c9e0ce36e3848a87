/*
 * Provides the extension's options as a DialogPage, whose public properties show in the options
 * grid and are saved by the base class. The constructor assigns the same values the DefaultValue
 * attributes declare. Properties it leaves alone keep their type defaults, false or null, which
 * match their attributes. Consumers listen through the Changed event of IGeneralOptions, which
 * fires when the user applies the page and when Save is called in code. Settings that fail to load
 * are ignored, so the constructor values stay in effect.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Model;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio
{
    [Guid( "F2C7C6ED-715B-4768-8380-906DF2007C40" )]
    public class GeneralOptionPage : DialogPage, IGeneralOptions
    {
        public const string Name = "General";

        
        public GeneralOptionPage()
        {
            // These must match the DefaultValue attributes, because the property grid shows a
            // value in bold when it differs from its DefaultValue.
            this.ShowTextMarkers = true;
            this.UpperPanelSortOrder = CodeSortOrder.ByObjectType;
            this.LowerPanelSortOrder = CodeSortOrder.ByObjectType;
            this.UpperPanelGrouping = CodeGrouping.NamespaceType;
            this.LowerPanelGrouping = CodeGrouping.NamespaceType;
            this.DelayAfterSymbolFileChanged = 10;

        }

        // Source Editor
        [Category("Source Editor")]
        [Description("Underline enhanced code in source editor.")]
        [DefaultValue(true)]
        [DisplayName("Underline Enhanced Code")]
        public bool ShowTextMarkers
        {
            get;
            set;
        }

        [Category("Aspect Browser")]
        [DisplayName("Show Details")]
        [DefaultValue(false)]
        [Description("Show aspect details (handlers, sub-aspects) in the Aspect Browser.")]
        public bool ShowDetails { get; set; }

        [Category("Aspect Browser")]
        [DisplayName("Sort Order (Upper Panel)")]
        [Description("Determines the ordering of code elements in the upper panel of the Aspect Browser.")]
        [DefaultValue(CodeSortOrder.ByObjectType)]
        public CodeSortOrder UpperPanelSortOrder { get; set; }

        [Category("Aspect Browser")]
        [DisplayName("Grouping (Upper Panel)")]
        [Description("Determines how code elements are grouped in the upper panel of the Aspect Browser.")]
        [DefaultValue(CodeGrouping.NamespaceType)]
        public CodeGrouping UpperPanelGrouping { get; set; }

        [Category("Aspect Browser")]
        [DisplayName("Sort Order (Lower Panel)")]
        [Description("Determines the sort order of code elements in the lower panel of the Aspect Browser.")]
        [DefaultValue(CodeSortOrder.ByObjectType)]
        public CodeSortOrder LowerPanelSortOrder { get; set; }

        [Category("Aspect Browser")]
        [DisplayName("Grouping (Lower Panel)")]
        [Description("Determines how code elements are grouped in the lower panel of the Aspect Browser.")]
        [DefaultValue(CodeGrouping.NamespaceType)]
        public CodeGrouping LowerPanelGrouping { get; set; }

        // Misc
        [Category("Misc")]
        [DisplayName("Symbols Reload Delay (s)")]
        [Description("Number of seconds of the delay to wait before reloading aspect symbols after a symbol file has been changed due to an external build. 0 to disable automatic reloading.")]
        [DefaultValue(10)]
        public int DelayAfterSymbolFileChanged { get; set; }

        [Category("Experimental")]
        [DisplayName("Resolve Message Location")]
        [Description("Locates the file and line number of warnings, errors and messages emitted by PostSharp. Experimental (possibly high impact on performance). Feedback welcome.")]
        [DefaultValue(false)]
        public bool ResolveMessageLocation { get; set; }

        [Category("Misc")]
        [DisplayName("Diagnostic Tool Window")]
        [Description( "Defines a diagnostic tool window. New value of this setting becomes effective when Visual Studio is restarted." )]
        [DefaultValue(false)]
        public bool DiagnosticWindow { get; set; }

        [Category("Misc")]
        [DisplayName("Path to decompiler")]
        [Description("Full path to your favorite decompiler (currently, ILSpy, dotPeek, or Reflector). Allows you to navigate from source code to code enhanced by PostSharp.")]
        [DefaultValue(null)]
        [Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public string DecompilerPath { get; set; }

        #region Non-persisted

        /// <summary>
        /// This private delegate backs Changed, so only this class can raise it.
        /// </summary>
        event EventHandler changed;

        public void Save()
        {
            // The delegate is copied to a local before the null check, so an unsubscribe on
            // another thread cannot null it between the test and the call.
            EventHandler handler = this.changed;
            if (handler != null)
                handler(this, EventArgs.Empty);

            // Subscribers are notified before the values are written to storage. They read the new
            // in-memory values whatever the outcome of the save.
            this.SaveSettingsToStorage();
        }

        #endregion 

        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);

            // Only a real Apply raises Changed. The cancel kinds of ApplyKind reach the base class
            // without notifying anyone.
            if (e.ApplyBehavior == ApplyKind.Apply)
            {
                EventHandler handler = this.changed;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        public override void LoadSettingsFromStorage()
        {
            try
            {
                // Any exception, such as from unreadable stored values, is swallowed, and the
                // properties keep the values they held, normally the constructor defaults.
                base.LoadSettingsFromStorage();
            }
            catch (Exception)
            {
                // If we cannot load the settings, let's be silent.
            }
        }

        /// <summary>
        /// The explicit accessors forward to the private changed field, which Save and OnApply
        /// invoke directly.
        /// </summary>
        public event EventHandler Changed
        {
            add { changed += value; }
            remove { changed -= value; }
        }
    }
}
