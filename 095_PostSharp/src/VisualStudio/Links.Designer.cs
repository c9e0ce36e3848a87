namespace PostSharp.VisualStudio {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Links {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Links() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PostSharp.VisualStudio.Links", typeof(Links).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Blog {
            get {
                return ResourceManager.GetString("Blog", resourceCulture);
            }
        }
        
        public static string CommercialSupport {
            get {
                return ResourceManager.GetString("CommercialSupport", resourceCulture);
            }
        }
        
        public static string CompareEditions {
            get {
                return ResourceManager.GetString("CompareEditions", resourceCulture);
            }
        }
        
        public static string ConfiguringCachingBackend {
            get {
                return ResourceManager.GetString("ConfiguringCachingBackend", resourceCulture);
            }
        }
        
        public static string ConfiguringLoggingBackend {
            get {
                return ResourceManager.GetString("ConfiguringLoggingBackend", resourceCulture);
            }
        }
        
        public static string ConfiguringLoggingProfiles {
            get {
                return ResourceManager.GetString("ConfiguringLoggingProfiles", resourceCulture);
            }
        }
        
        public static string DebuggingExtensions {
            get {
                return ResourceManager.GetString("DebuggingExtensions", resourceCulture);
            }
        }
        
        public static string Documentation {
            get {
                return ResourceManager.GetString("Documentation", resourceCulture);
            }
        }
        
        public static string FollowOnTwitter {
            get {
                return ResourceManager.GetString("FollowOnTwitter", resourceCulture);
            }
        }
        
        public static string MetricsHow {
            get {
                return ResourceManager.GetString("MetricsHow", resourceCulture);
            }
        }
        
        public static string MetricsRoi {
            get {
                return ResourceManager.GetString("MetricsRoi", resourceCulture);
            }
        }
        
        public static string Purchase {
            get {
                return ResourceManager.GetString("Purchase", resourceCulture);
            }
        }
        
        public static string Samples {
            get {
                return ResourceManager.GetString("Samples", resourceCulture);
            }
        }
        
        public static string Screencasts {
            get {
                return ResourceManager.GetString("Screencasts", resourceCulture);
            }
        }
        
        public static string SendFacepalm {
            get {
                return ResourceManager.GetString("SendFacepalm", resourceCulture);
            }
        }
        
        public static string SendFrown {
            get {
                return ResourceManager.GetString("SendFrown", resourceCulture);
            }
        }
        
        public static string SendSmile {
            get {
                return ResourceManager.GetString("SendSmile", resourceCulture);
            }
        }
        
        public static string SolutionWideHelp {
            get {
                return ResourceManager.GetString("SolutionWideHelp", resourceCulture);
            }
        }
        
        public static string StackOverflow {
            get {
                return ResourceManager.GetString("StackOverflow", resourceCulture);
            }
        }
        
        public static string UninstallSurvey {
            get {
                return ResourceManager.GetString("UninstallSurvey", resourceCulture);
            }
        }
        
        public static string UserVoice {
            get {
                return ResourceManager.GetString("UserVoice", resourceCulture);
            }
        }
    }
}
