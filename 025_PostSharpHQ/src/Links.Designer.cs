namespace PostSharp.HQ {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Links {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Links() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PostSharp.HQ.Links", typeof(Links).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string CeipTerms {
            get {
                return ResourceManager.GetString("CeipTerms", resourceCulture);
            }
        }
        
        internal static string CompareEditions {
            get {
                return ResourceManager.GetString("CompareEditions", resourceCulture);
            }
        }
        
        internal static string Examples {
            get {
                return ResourceManager.GetString("Examples", resourceCulture);
            }
        }
        
        internal static string Forum {
            get {
                return ResourceManager.GetString("Forum", resourceCulture);
            }
        }
        
        internal static string GetLicense {
            get {
                return ResourceManager.GetString("GetLicense", resourceCulture);
            }
        }
        
        internal static string GetStarterLicenseKey {
            get {
                return ResourceManager.GetString("GetStarterLicenseKey", resourceCulture);
            }
        }
        
        internal static string GettingStarted {
            get {
                return ResourceManager.GetString("GettingStarted", resourceCulture);
            }
        }
        
        internal static string Home {
            get {
                return ResourceManager.GetString("Home", resourceCulture);
            }
        }
        
        internal static string HowToInstanceLicenseInSourceControl {
            get {
                return ResourceManager.GetString("HowToInstanceLicenseInSourceControl", resourceCulture);
            }
        }
        
        internal static string LicenseMeteringService {
            get {
                return ResourceManager.GetString("LicenseMeteringService", resourceCulture);
            }
        }
        
        internal static string LinkedIn {
            get {
                return ResourceManager.GetString("LinkedIn", resourceCulture);
            }
        }
        
        internal static string PremiumSupport {
            get {
                return ResourceManager.GetString("PremiumSupport", resourceCulture);
            }
        }
        
        internal static string Purchase {
            get {
                return ResourceManager.GetString("Purchase", resourceCulture);
            }
        }
        
        internal static string ReferenceDocumentation {
            get {
                return ResourceManager.GetString("ReferenceDocumentation", resourceCulture);
            }
        }
        
        internal static string ReportIssue {
            get {
                return ResourceManager.GetString("ReportIssue", resourceCulture);
            }
        }
        
        internal static string Screencasts {
            get {
                return ResourceManager.GetString("Screencasts", resourceCulture);
            }
        }
        
        internal static string SubscribeBlog {
            get {
                return ResourceManager.GetString("SubscribeBlog", resourceCulture);
            }
        }
        
        internal static string SubscribeNewsletter {
            get {
                return ResourceManager.GetString("SubscribeNewsletter", resourceCulture);
            }
        }
        
        internal static string Twitter {
            get {
                return ResourceManager.GetString("Twitter", resourceCulture);
            }
        }
    }
}
