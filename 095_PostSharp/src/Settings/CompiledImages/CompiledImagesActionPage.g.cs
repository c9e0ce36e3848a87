using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;
using PostSharp.Settings.Controls;
using PostSharp.Settings.CompiledImages;

namespace PostSharp.Settings.CompiledImages
{
    internal partial class CompiledImagesActionPage : System.Windows.Markup.IComponentConnector {
        
        internal PostSharp.Settings.Controls.CommandButton intallButton;
        
        internal PostSharp.Settings.Controls.CommandButton neverAskButton;
        
        internal PostSharp.Settings.Controls.CommandButton askLaterButton;
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PostSharp.VisualStudio.Package.VS12.0;component/PostSharp.Settings.UI/compiledimages/" +
                    "compiledimagesactionpage.xaml", System.UriKind.Relative);
            
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            ((PostSharp.Settings.Controls.CommandButton)(target)).Click += new System.Windows.RoutedEventHandler(this.Install_OnClick);
            this.intallButton = ((PostSharp.Settings.Controls.CommandButton)(target));
            return;
            case 2:
            ((PostSharp.Settings.Controls.CommandButton)(target)).Click += new System.Windows.RoutedEventHandler(this.NeverAsk_OnClick);
            this.neverAskButton = ((PostSharp.Settings.Controls.CommandButton)(target));
            return;
            case 3:
            ((PostSharp.Settings.Controls.CommandButton)(target)).Click += new System.Windows.RoutedEventHandler(this.AskLater_OnClick);
            this.askLaterButton = ((PostSharp.Settings.Controls.CommandButton)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
