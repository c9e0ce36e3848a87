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
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// LicenseActionPage
    /// </summary>
    [PostSharp.Patterns.Threading.ThreadAffineAttribute(AttributePriority=268435456)]
    [PostSharp.Patterns.Model.NotifyPropertyChangedAttribute(AttributePriority=268435456)]
    internal class LicenseActionPage : PostSharp.Settings.Wizard.WizardPage, System.Windows.Markup.IComponentConnector {
        
        [PostSharp.Patterns.Model.ReferenceAttribute()]
        private readonly LicenseProcess process;
        
        internal PostSharp.Settings.Controls.CommandButton startEvaluationButton;
        
        internal PostSharp.Settings.Controls.CommandButton registerLicenseButton;
        
        internal PostSharp.Settings.Controls.CommandButton noLicenseKeyButton;
        
        internal PostSharp.Settings.Controls.CommandButton registerExpressButton;
        
        private bool _contentLoaded;
        
        static LicenseActionPage() {
            LicenseActionPageAspects.Initialize();
        }
        
        /// <summary>
        /// StartEvaluationButton_OnClick Method.
        /// </summary>
        private void StartEvaluationButton_OnClick(object sender, System.Windows.RoutedEventArgs routedEventArgs) {
            try {
                this.process.BranchToEvaluation(this.Controller);
            }
            catch (System.Exception exception) {
                if (!HandleException(LicenseActionPageAspects.FirstExceptionHandlerAspect, exception)) {
                    throw;
                }
            }
        }
        
        /// <summary>
        /// NoLicenseButton_OnClick Method.
        /// </summary>
        private void NoLicenseButton_OnClick(object sender, System.Windows.RoutedEventArgs routedEventArgs) {
            try {
                this.process.BranchToRegisterAnonymousLicense(this.Controller);
            }
            catch (System.Exception exception) {
                if (!HandleException(LicenseActionPageAspects.SecondExceptionHandlerAspect, exception)) {
                    throw;
                }
            }
        }
        
        /// <summary>
        /// RegisterLicenseButton_OnClick Method.
        /// </summary>
        private void RegisterLicenseButton_OnClick(object sender, System.Windows.RoutedEventArgs e) {
            try {
                this.process.BranchToRegisterLicense(this.Controller);
            }
            catch (System.Exception exception) {
                if (!HandleException(LicenseActionPageAspects.ThirdExceptionHandlerAspect, exception)) {
                    throw;
                }
            }
        }
        
        /// <summary>
        /// RegisterExpressButton_OnClick Method.
        /// </summary>
        private void RegisterExpressButton_OnClick(object sender, System.Windows.RoutedEventArgs e) {
            try {
                this.process.BranchToRegisterExpress(this.Controller);
            }
            catch (System.Exception exception) {
                if (!HandleException(LicenseActionPageAspects.FourthExceptionHandlerAspect, exception)) {
                    throw;
                }
            }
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
            System.Uri resourceLocater = new System.Uri("/PostSharp.VisualStudio.Package.VS11.0;component/PostSharp.Settings.UI/licensing/licensea" +
                        "ctionpage.xaml", System.UriKind.Relative);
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
                this.startEvaluationButton = ((PostSharp.Settings.Controls.CommandButton)(target));
                return;
            case 2:
                this.registerLicenseButton = ((PostSharp.Settings.Controls.CommandButton)(target));
                return;
            case 3:
                this.noLicenseKeyButton = ((PostSharp.Settings.Controls.CommandButton)(target));
                return;
            case 4:
                this.registerExpressButton = ((PostSharp.Settings.Controls.CommandButton)(target));
                return;
            }
            this._contentLoaded = true;
        }
    }
}
