namespace PostSharp.Sdk.User
{
    // 095's exception formatter (its standard exception adapter's XML) calls the filter of the user's and machine's names
    // as a static class of its own namespace; the one copy of the filter is 093's (built in the debugger extension's
    // assembly), through its instance. In no part; the calls joined to it.
    internal static class ExceptionSensitiveDataHelper
    {
        public static string RemoveSensitiveData( string text ) => Metalama.Backstage.Telemetry.ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( text );
    }
}
