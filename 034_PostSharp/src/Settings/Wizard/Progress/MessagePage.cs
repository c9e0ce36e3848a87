#pragma warning disable 1591

namespace PostSharp.Settings.Wizard.Progress {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using PostSharp.Aspects.Internals;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Model.Implementation;
    using PostSharp.Patterns.Threading;
    using PostSharp.Reflection;
    
    
    /// <summary>
    /// MessagePage
    /// </summary>
    [HasOnInstanceConstructedAttribute()]
    [PostSharp.Extensibility.HasInheritedAttribute(new long[] {-7454774635889031965L})]
    [ThreadAffineAttribute(AttributeId=-7454774632956369043L, AttributePriority=268435456)]
    [NotifyPropertyChangedAttribute(AttributeId=-7454774633351546967L, AttributePriority=268435456)]
    public partial class MessagePage : WizardPage, System.Windows.Markup.IComponentConnector {
        
        private string message;
        
        private System.Windows.Media.Imaging.BitmapSource image;
        
        private bool _contentLoaded;
        
        [NonSerializedAttribute()]
        private PostSharp.Patterns.Model.NotifyPropertyChangedAttribute notifyPropertyChangedAspect;
        
        [NonSerializedAttribute()]
        private PostSharp.Patterns.Threading.ThreadAffineAttribute threadAffineAspect;
        
        [NonSerializedAttribute()]
        private PostSharp.Patterns.Model.AggregatableAttribute aggregatableAspect;
        
        /// <summary>
        /// Message Property
        /// </summary>
        public string Message {
            [DebuggerTargetMethodAttribute(100665040)]
            get {
                try {
                    string _result, result, _pinvoke_return3405;
                    try {
                        this.notifyPropertyChangedAspect.OnPropertyGet<string>(MessageAccessorBinding.@singleton, this, out result, new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134143L));
                        _result = result;
                        _pinvoke_return3405 = _result;
                    }
                    finally {
                    }
                    return _pinvoke_return3405;
                }
                finally {
                }
            }
            [DebuggerTargetMethodAttribute(100665041)]
            private set {
                try {
                    this.notifyPropertyChangedAspect.OnMethodEntry(null);
                    try {
                        this.SetMessageCore(value);
                    }
                    finally {
                        this.notifyPropertyChangedAspect.OnMethodExit(null);
                    }
                }
                finally {
                }
            }
        }
        
        /// <summary>
        /// Image Property
        /// </summary>
        [ReferenceAttribute()]
        public System.Windows.Media.Imaging.BitmapSource Image {
            [DebuggerTargetMethodAttribute(100665042)]
            get {
                try {
                    System.Windows.Media.Imaging.BitmapSource _result, result, _pinvoke_return3389;
                    try {
                        this.notifyPropertyChangedAspect.OnPropertyGet<System.Windows.Media.Imaging.BitmapSource>(ImageAccessorBinding.@singleton, this, out result, new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134141L));
                        _result = result;
                        _pinvoke_return3389 = _result;
                    }
                    finally {
                    }
                    return _pinvoke_return3389;
                }
                finally {
                }
            }
            [DebuggerTargetMethodAttribute(100665043)]
            private set {
                try {
                    this.notifyPropertyChangedAspect.OnMethodEntry(null);
                    try {
                        this.SetImageCore(value);
                    }
                    finally {
                        this.notifyPropertyChangedAspect.OnMethodExit(null);
                    }
                }
                finally {
                }
            }
        }
        
        /// <summary>
        /// Label Property
        /// </summary>
        public string Label {
            [DebuggerTargetMethodAttribute(100665044)]
            get {
                try {
                    string _result, result, _pinvoke_return3404;
                    try {
                        this.notifyPropertyChangedAspect.OnPropertyGet<string>(LabelAccessorBinding.@singleton, this, out result, new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134139L));
                        _result = result;
                        _pinvoke_return3404 = _result;
                    }
                    finally {
                    }
                    return _pinvoke_return3404;
                }
                finally {
                }
            }
            [DebuggerTargetMethodAttribute(100665045)]
            set {
                try {
                    this.notifyPropertyChangedAspect.OnMethodEntry(null);
                    try {
                        this.SetLabelCore(value);
                    }
                    finally {
                        this.notifyPropertyChangedAspect.OnMethodExit(null);
                    }
                }
                finally {
                }
            }
        }
        
        /// <summary>
        /// Caption Property
        /// </summary>
        public string Caption {
            [DebuggerTargetMethodAttribute(100665046)]
            get {
                try {
                    string _result, result, _pinvoke_return3403;
                    try {
                        this.notifyPropertyChangedAspect.OnPropertyGet<string>(CaptionAccessorBinding.@singleton, this, out result, new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134137L));
                        _result = result;
                        _pinvoke_return3403 = _result;
                    }
                    finally {
                    }
                    return _pinvoke_return3403;
                }
                finally {
                }
            }
            [DebuggerTargetMethodAttribute(100665047)]
            set {
                try {
                    this.notifyPropertyChangedAspect.OnMethodEntry(null);
                    try {
                        this.SetCaptionCore(value);
                    }
                    finally {
                        this.notifyPropertyChangedAspect.OnMethodExit(null);
                    }
                }
                finally {
                }
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            this.notifyPropertyChangedAspect.OnMethodEntry(null);
            try {
                if (this._contentLoaded) {
                    return;
                }
                this._contentLoaded = true;
                System.Uri resourceLocater = new System.Uri("/PostSharp.VisualStudio.Package.VS14.0;component/PostSharp.Settings.UI/wizard/progress/messagepage.xaml", System.UriKind.Relative);
                
                #line 1 "..\..\..\PostSharp.Settings.UI\wizard\progress\messagepage.xaml"
                System.Windows.Application.LoadComponent(this, resourceLocater);
                
                #line default
                #line hidden
            }
            finally {
                this.notifyPropertyChangedAspect.OnMethodExit(null);
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this.notifyPropertyChangedAspect.OnMethodEntry(null);
            try {
                this._contentLoaded = true;
            }
            finally {
                this.notifyPropertyChangedAspect.OnMethodExit(null);
            }
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            this.notifyPropertyChangedAspect.OnMethodEntry(null);
            System.Delegate _pinvoke_return3415;
            try {
                _pinvoke_return3415 = System.Delegate.CreateDelegate(delegateType, this, handler);
            }
            finally {
                this.notifyPropertyChangedAspect.OnMethodExit(null);
            }
            return _pinvoke_return3415;
        }
        
        [DebuggerSourceMethodAttribute(100665034)]
        private void OnAggregatableParentChanged() {
            this.aggregatableAspect.OnParentChanged();
        }
        
        [DebuggerSourceMethodAttribute(100665021)]
        private string GetMessageCore() {
            return this.MessageField;
        }
        
        [DebuggerSourceMethodAttribute(100665022)]
        private void SetMessageCore(string value) {
            this.MessageField = value;
        }
        
        [DebuggerSourceMethodAttribute(100665023)]
        private System.Windows.Media.Imaging.BitmapSource GetImageCore() {
            return this.ImageField;
        }
        
        [DebuggerSourceMethodAttribute(100665024)]
        private void SetImageCore(System.Windows.Media.Imaging.BitmapSource value) {
            this.ImageField = value;
        }
        
        [DebuggerSourceMethodAttribute(100665025)]
        private string GetLabelCore() {
            return base.Label;
        }
        
        [DebuggerSourceMethodAttribute(100665026)]
        private void SetLabelCore(string value) {
            base.Label = value;
        }
        
        [DebuggerSourceMethodAttribute(100665027)]
        private string GetCaptionCore() {
            return base.Caption;
        }
        
        [DebuggerSourceMethodAttribute(100665028)]
        private void SetCaptionCore(string value) {
            base.Caption = value;
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private string MessageField {
            [DebuggerAspectGeneratedCodeAttribute()]
            get {
                try {
                    string _result;
                    _result = this.message;
                    return _result;
                }
                finally {
                }
            }
            [DebuggerAspectGeneratedCodeAttribute()]
            set {
                try {
                    string value_arg;
                    value_arg = value;
                    try {
                        this.notifyPropertyChangedAspect.OnFieldSet<string>(MessageStorageBinding.@singleton, this, value_arg, new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134144L));
                    }
                    finally {
                    }
                }
                finally {
                }
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private System.Windows.Media.Imaging.BitmapSource ImageField {
            [DebuggerAspectGeneratedCodeAttribute()]
            get {
                try {
                    System.Windows.Media.Imaging.BitmapSource _result;
                    _result = this.image;
                    return _result;
                }
                finally {
                }
            }
            [DebuggerAspectGeneratedCodeAttribute()]
            set {
                try {
                    System.Windows.Media.Imaging.BitmapSource value_arg;
                    value_arg = value;
                    try {
                        this.notifyPropertyChangedAspect.OnFieldSet<System.Windows.Media.Imaging.BitmapSource>(ImageStorageBinding.@singleton, this, value_arg, new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134143L));
                    }
                    finally {
                    }
                }
                finally {
                }
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        protected override void InitializeAspects() {
            base.InitializeAspects();
            this.InitializeAspectFields(PostSharp.Aspects.Advices.AspectInitializationReason.Manual);
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        protected override bool VisitChildren(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state) {
            return this.aggregatableAspect.VisitChildren(visitor, options, state);
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        protected override bool VisitChildrenCore(PostSharp.Patterns.Model.ChildVisitor visitor, PostSharp.Patterns.Model.ChildVisitorOptions options, object state) {
            return this.aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        [DebuggerTargetMethodAttribute(100665038)]
        protected override void OnParentChanged() {
            this.threadAffineAspect.OnParentChanged();
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        [PostSharp.Constraints.Internal(AttributeId=-9126100458023337071L)]
        protected override PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl() {
            return this.threadAffineAspect.__GetThreadAwareImpl();
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        protected override void OnChildAttached(object child, PostSharp.Patterns.Model.ChildInfo childInfo) {
            this.threadAffineAspect.OnChildAttached(child, childInfo);
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        protected override object QueryInterface(System.Type type) {
            return this.notifyPropertyChangedAspect.QueryInterface(type);
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        protected override object MemberwiseClone() {
            MessagePage clone = ((MessagePage)(base.MemberwiseClone()));
            clone.InitializeAspectFields(PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            clone.aggregatableAspect.OnCloned(this.aggregatableAspect);
            clone.threadAffineAspect.OnCloned(this.threadAffineAspect);
            clone.notifyPropertyChangedAspect.OnCloned(this.notifyPropertyChangedAspect);
            return clone;
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        protected override void OnInstanceConstructed() {
            base.OnInstanceConstructed();
            this.aggregatableAspect.OnInstanceConstructed();
            this.threadAffineAspect.OnInstanceConstructed();
            this.notifyPropertyChangedAspect.OnInstanceConstructed();
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        static MessagePage() {
            global::PostSharp.ImplementationDetails.AspectBindings2.MessagePageInitializer.Initialize();
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class LabelLocationBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.LabelLocationBinding @singleton;
            
            private LabelLocationBinding() {
            }
            
            static LabelLocationBinding() {
                LabelLocationBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Label", new System.Type[0]), typeof(MessagePage).GetMethod("set_Label", new System.Type[1] {
                            typeof(string)}));
                LabelLocationBinding.@singleton = new MessagePage.LabelLocationBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134142L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return LabelLocationBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                return ((MessagePage)(instance)).Label;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).Label = value;
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class CaptionLocationBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.CaptionLocationBinding @singleton;
            
            private CaptionLocationBinding() {
            }
            
            static CaptionLocationBinding() {
                CaptionLocationBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Caption", new System.Type[0]), typeof(MessagePage).GetMethod("set_Caption", new System.Type[1] {
                            typeof(string)}));
                CaptionLocationBinding.@singleton = new MessagePage.CaptionLocationBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134141L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return CaptionLocationBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                return ((MessagePage)(instance)).Caption;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).Caption = value;
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class MessageLocationBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.MessageLocationBinding @singleton;
            
            private MessageLocationBinding() {
            }
            
            static MessageLocationBinding() {
                MessageLocationBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Message", new System.Type[0]), typeof(MessagePage).GetMethod("set_Message", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new System.Type[1] {
                            typeof(string)}, null));
                MessageLocationBinding.@singleton = new MessagePage.MessageLocationBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134144L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return MessageLocationBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                return ((MessagePage)(instance)).Message;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).Message = value;
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class ImageLocationBinding : global::PostSharp.Aspects.Internals.LocationBinding<System.Windows.Media.Imaging.BitmapSource> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.ImageLocationBinding @singleton;
            
            private ImageLocationBinding() {
            }
            
            static ImageLocationBinding() {
                ImageLocationBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Image", new System.Type[0]), typeof(MessagePage).GetMethod("set_Image", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new System.Type[1] {
                            typeof(System.Windows.Media.Imaging.BitmapSource)}, null));
                ImageLocationBinding.@singleton = new MessagePage.ImageLocationBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134143L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return ImageLocationBinding.locationInfo;
                }
            }
            
            public override System.Windows.Media.Imaging.BitmapSource GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                return ((MessagePage)(instance)).Image;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, System.Windows.Media.Imaging.BitmapSource value, object aspectArgs) {
                ((MessagePage)(instance)).Image = value;
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class ImageFieldBinding : global::PostSharp.Aspects.Internals.LocationBinding<System.Windows.Media.Imaging.BitmapSource> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.ImageFieldBinding @singleton;
            
            private ImageFieldBinding() {
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134143L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return ImageFieldBinding.locationInfo;
                }
            }
            
            public override System.Windows.Media.Imaging.BitmapSource GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                return ((MessagePage)(instance)).image;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, System.Windows.Media.Imaging.BitmapSource value, object aspectArgs) {
                ((MessagePage)(instance)).image = value;
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class MessageFieldBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.MessageFieldBinding @singleton;
            
            private MessageFieldBinding() {
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134144L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return MessageFieldBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                return ((MessagePage)(instance)).message;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).message = value;
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class MessageAccessorBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.MessageAccessorBinding @singleton;
            
            private MessageAccessorBinding() {
            }
            
            static MessageAccessorBinding() {
                MessageAccessorBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Message", new System.Type[0]), typeof(MessagePage).GetMethod("set_Message", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new System.Type[1] {
                            typeof(string)}, null));
                MessageAccessorBinding.@singleton = new MessagePage.MessageAccessorBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134144L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return MessageAccessorBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    return ((MessagePage)(instance)).GetMessageCore();
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    ((MessagePage)(instance)).SetMessageCore(value);
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class ImageAccessorBinding : global::PostSharp.Aspects.Internals.LocationBinding<System.Windows.Media.Imaging.BitmapSource> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.ImageAccessorBinding @singleton;
            
            private ImageAccessorBinding() {
            }
            
            static ImageAccessorBinding() {
                ImageAccessorBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Image", new System.Type[0]), typeof(MessagePage).GetMethod("set_Image", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new System.Type[1] {
                            typeof(System.Windows.Media.Imaging.BitmapSource)}, null));
                ImageAccessorBinding.@singleton = new MessagePage.ImageAccessorBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134143L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return ImageAccessorBinding.locationInfo;
                }
            }
            
            public override System.Windows.Media.Imaging.BitmapSource GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    return ((MessagePage)(instance)).GetImageCore();
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, System.Windows.Media.Imaging.BitmapSource value, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    ((MessagePage)(instance)).SetImageCore(value);
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class LabelAccessorBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.LabelAccessorBinding @singleton;
            
            private LabelAccessorBinding() {
            }
            
            static LabelAccessorBinding() {
                LabelAccessorBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Label", new System.Type[0]), typeof(MessagePage).GetMethod("set_Label", new System.Type[1] {
                            typeof(string)}));
                LabelAccessorBinding.@singleton = new MessagePage.LabelAccessorBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134142L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return LabelAccessorBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    return ((MessagePage)(instance)).GetLabelCore();
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    ((MessagePage)(instance)).SetLabelCore(value);
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class CaptionAccessorBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.CaptionAccessorBinding @singleton;
            
            private CaptionAccessorBinding() {
            }
            
            static CaptionAccessorBinding() {
                CaptionAccessorBinding.locationInfo = PostSharp.Reflection.ReflectionHelper.GetLocation(typeof(MessagePage), typeof(MessagePage).GetMethod("get_Caption", new System.Type[0]), typeof(MessagePage).GetMethod("set_Caption", new System.Type[1] {
                            typeof(string)}));
                CaptionAccessorBinding.@singleton = new MessagePage.CaptionAccessorBinding();
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134141L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return CaptionAccessorBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    return ((MessagePage)(instance)).GetCaptionCore();
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodEntry(null);
                try {
                    ((MessagePage)(instance)).SetCaptionCore(value);
                }
                finally {
                    ((MessagePage)(instance)).notifyPropertyChangedAspect.OnMethodExit(null);
                }
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class MessageStorageBinding : global::PostSharp.Aspects.Internals.LocationBinding<string> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.MessageStorageBinding @singleton;
            
            private MessageStorageBinding() {
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134144L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return MessageStorageBinding.locationInfo;
                }
            }
            
            public override string GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                string _result;
                _result = ((MessagePage)(instance)).message;
                return _result;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, string value, object aspectArgs) {
                ((MessagePage)(instance)).message = value;
            }
        }
        
        [DebuggerAspectGeneratedCodeAttribute()]
        private sealed class ImageStorageBinding : global::PostSharp.Aspects.Internals.LocationBinding<System.Windows.Media.Imaging.BitmapSource> {
            
            private static PostSharp.Reflection.LocationInfo locationInfo;
            
            public static MessagePage.ImageStorageBinding @singleton;
            
            private ImageStorageBinding() {
            }
            
            public override PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier {
                get {
                    return new PostSharp.Reflection.DeclarationIdentifier(-7454774636880134143L);
                }
            }
            
            public override PostSharp.Reflection.LocationInfo LocationInfo {
                get {
                    return ImageStorageBinding.locationInfo;
                }
            }
            
            public override System.Windows.Media.Imaging.BitmapSource GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs) {
                System.Windows.Media.Imaging.BitmapSource _result;
                _result = ((MessagePage)(instance)).image;
                return _result;
            }
            
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, System.Windows.Media.Imaging.BitmapSource value, object aspectArgs) {
                ((MessagePage)(instance)).image = value;
            }
        }
    }
}

#pragma warning restore 1591
