namespace PostSharp.VisualStudio.View.LearningHub {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    
    
    /// <summary>
    /// LearningHubWpfControl
    /// </summary>
    public partial class LearningHubWpfControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        #line 24 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
        internal System.Windows.Documents.Hyperlink documentationHyperlink;
        
        #line default
        #line hidden
        
        
        #line 25 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
        internal System.Windows.Documents.Hyperlink examplesHyperlink;
        
        #line default
        #line hidden
        
        
        #line 26 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
        internal System.Windows.Documents.Hyperlink screencastsHyperlink;
        
        #line default
        #line hidden
        
        
        #line 85 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
        internal System.Windows.Controls.ItemsControl categoriesControl;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PostSharp.VisualStudio.Package.VS12.0;component/PostSharp.VisualStudio/view/learninghu" +
                    "b/learninghubwpfcontrol.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.documentationHyperlink = ((System.Windows.Documents.Hyperlink)(target));
            
            #line 24 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
            this.documentationHyperlink.Click += new System.Windows.RoutedEventHandler(this.DocumentationHyperlink_OnClick);
            
            #line default
            #line hidden
            return;
            case 2:
            this.examplesHyperlink = ((System.Windows.Documents.Hyperlink)(target));
            
            #line 25 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
            this.examplesHyperlink.Click += new System.Windows.RoutedEventHandler(this.ExamplesHyperlink_OnClick);
            
            #line default
            #line hidden
            return;
            case 3:
            this.screencastsHyperlink = ((System.Windows.Documents.Hyperlink)(target));
            
            #line 26 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
            this.screencastsHyperlink.Click += new System.Windows.RoutedEventHandler(this.ScreencastsHyperlink_OnClick);
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 36 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
            ((System.Windows.Documents.Hyperlink)(target)).Click += new System.Windows.RoutedEventHandler(this.ToggleShowAllItems);
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 39 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
            ((System.Windows.Documents.Hyperlink)(target)).Click += new System.Windows.RoutedEventHandler(this.CustomizeHyperlink_OnClick);
            
            #line default
            #line hidden
            return;
            case 6:
            this.categoriesControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
            }
            this._contentLoaded = true;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            if ((connectionId == 7)) {
                
                #line 71 "..\..\..\view\learninghub\LearningHubWpfControl.xaml"
                ((System.Windows.Documents.Hyperlink)(target)).Click += new System.Windows.RoutedEventHandler(this.OnContentHyperlinkClick);
                
                #line default
                #line hidden
            }
        }
    }
}
