namespace PostSharp.Settings.Licensing {
    using PostSharp.Aspects;
    using PostSharp.ImplementationDetails.AspectInitializers;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// LicenseServerPage
    /// </summary>
    [PostSharp.Patterns.Threading.ThreadAffineAttribute(AttributePriority=268435456)]
    [PostSharp.Patterns.Model.NotifyPropertyChangedAttribute(AttributePriority=268435456)]
    internal class LicenseServerPage : PostSharp.Settings.Wizard.WizardPage, System.Windows.Markup.IComponentConnector {
        
        [PostSharp.Patterns.Model.ReferenceAttribute()]
        private readonly RegisterLicenseProcess process;
        
        internal AcceptLicenseAgreementControl acceptLicenseAgreementControl;
        
        internal System.Windows.Controls.TextBox licenseServerUrlTextBox;
        
        internal System.Windows.Documents.Hyperlink testLicenseServerHyperlink;
        
        internal System.Windows.Controls.WrapPanel licenseServerWaitPanel;
        
        internal System.Windows.Controls.TextBlock licenseServerErrorTextBlock;
        
        private bool _contentLoaded;
        
        static LicenseServerPage() {
            LicenseServerPageAspects.Initialize();
        }
        
        private bool GetLicenseHasErrors() {
            this.licenseServerUrlTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            return System.Windows.Controls.Validation.GetHasError(this.licenseServerUrlTextBox);
        }
        
        /// <summary>
        /// TestLicenseServerHyperlink_OnClick Method.
        /// </summary>
        private void TestLicenseServerHyperlink_OnClick(object sender, System.Windows.RoutedEventArgs routedEventArgs) {
            try
            {
                if (!this.GetLicenseHasErrors())
                {
                    this.process.TestLicenseServer();
                }
            }
            catch (System.Exception exception) {
                if (!HandleException(LicenseServerPageAspects.ExceptionHandlerAspect, exception)) {
                    throw;
                }
            }
        }
        
        public override void OnNext() {
            if (this.GetLicenseHasErrors() || !this.acceptLicenseAgreementControl.IsValid)
            {
                return;
            }
            if (this.process.LastTestedLicenseServer != this.process.LicenseServerUrl)
            {
                this.licenseServerWaitPanel.Visibility = System.Windows.Visibility.Visible;
                this.NextButtonEnabled = false;
                this.licenseServerErrorTextBlock.Visibility = System.Windows.Visibility.Collapsed;
                this.TestLicenseServerAsync();
                return;
            }
            this.acceptLicenseAgreementControl.Save();
            this.process.OnLicenseAgreed(this.Controller);
        }
        
        private void TestLicenseServerAsync() {
            if (!System.Windows.Controls.Validation.GetHasError(this.licenseServerUrlTextBox))
            {
                this.NextButtonEnabled = false;
                this.CancelButtonEnabled = false;
                this.process.TestLicenseServerAsync(this.OnTestLicenseServerAsyncSuccess, this.OnTestLicenseServerAsyncError);
            }
        }
        
        public override void OnActivated() {
            base.OnActivated();
            this.licenseServerWaitPanel.Visibility = System.Windows.Visibility.Hidden;
            this.licenseServerErrorTextBlock.Visibility = System.Windows.Visibility.Collapsed;
        }
        
        private void OnTestLicenseServerAsyncError(string message) {
            this.Dispatcher.Invoke(delegate () {
                this.licenseServerWaitPanel.Visibility = System.Windows.Visibility.Collapsed;
                this.licenseServerErrorTextBlock.Visibility = System.Windows.Visibility.Visible;
                this.licenseServerErrorTextBlock.Text = message;
                this.NextButtonEnabled = true;
                this.CancelButtonEnabled = true;
            });
        }
        
        private void OnTestLicenseServerAsyncSuccess(PostSharp.Sdk.Extensibility.Licensing.CoreLicense license) {
            this.Dispatcher.Invoke(delegate () {
                this.NextButtonEnabled = true;
                this.CancelButtonEnabled = true;
                this.process.License = license;
                this.acceptLicenseAgreementControl.Save();
                this.process.OnLicenseAgreed(this.Controller);
            });
        }
        
        private void OnAcceptLicenseAgreementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) {
            this.NextButtonEnabled = this.acceptLicenseAgreementControl.IsValid;
        }
        
        /// <summary>
        /// Lets the exception handler aspect decide on the exception; returns true when it is handled.
        /// </summary>
        private static bool HandleException(PostSharp.Aspects.IOnExceptionAspect aspect, System.Exception exception) {
            PostSharp.Aspects.MethodExecutionArgs args = new PostSharp.Aspects.MethodExecutionArgs(null, null);
            args.Exception = exception;
            aspect.OnException(args);
            switch (args.FlowBehavior)
            {
            case PostSharp.Aspects.FlowBehavior.Continue:
            case PostSharp.Aspects.FlowBehavior.Return:
                return true;
            case PostSharp.Aspects.FlowBehavior.ThrowException:
                throw args.Exception;
            default:
                return false;
            }
        }
        
        /// <summary>
        /// InitializeComponent Method.
        /// </summary>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (this._contentLoaded) {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PostSharp.VisualStudio.Package.VS11.0;component/PostSharp.Settings.UI/licensing/license" +
                        "serverpage.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                this.acceptLicenseAgreementControl = ((AcceptLicenseAgreementControl)(target));
                return;
            case 2:
                this.licenseServerUrlTextBox = ((System.Windows.Controls.TextBox)(target));
                return;
            case 3:
                this.testLicenseServerHyperlink = ((System.Windows.Documents.Hyperlink)(target));
                
                #line 45 "..\..\..\..\..\..\..\PostSharp-License-UI\PostSharp.Settings.UI\licensing\licenseserverpage.xaml"
                this.testLicenseServerHyperlink.Click += new System.Windows.RoutedEventHandler(this.TestLicenseServerHyperlink_OnClick);
                
                #line default
                #line hidden
                return;
            case 4:
                this.licenseServerWaitPanel = ((System.Windows.Controls.WrapPanel)(target));
                return;
            case 5:
                this.licenseServerErrorTextBlock = ((System.Windows.Controls.TextBlock)(target));
                return;
            }
            this._contentLoaded = true;
        }
    }
}
