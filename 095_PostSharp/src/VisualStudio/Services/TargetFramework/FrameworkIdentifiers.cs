/*
 * Groups twelve string constants that name target framework identifiers. Because they are public
 * const fields, each value is copied into calling assemblies at compile time, so a change here
 * needs those callers rebuilt. Some values begin with a dot, such as ".NETCoreApp".
 */
namespace PostSharp.VisualStudio.Services.TargetFramework
{
    public static class FrameworkIdentifiers
    {
        public const string XBox = "XBox";

        public const string WindowsPhone = "WindowsPhone";

        public const string NetFramework = ".NETFramework";

        public const string Silverlight = "Silverlight";

        public const string NetCore = ".NETCore";

        public const string NetPortable = ".NETPortable";

        public const string WindowsPhoneApp = "WindowsPhoneApp";

        public const string MonoAndroid = "MonoAndroid";

        public const string MonoTouch = "MonoTouch";

        public const string XamariniOS = "Xamarin.iOS";

        public const string NetCoreApp = ".NETCoreApp";

        public const string NetStandard = ".NETStandard";
    }
}
