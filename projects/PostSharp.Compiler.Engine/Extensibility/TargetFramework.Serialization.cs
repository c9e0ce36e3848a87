namespace PostSharp.Sdk.Extensibility
{
    public partial class TargetFramework
    {
        /// <summary>
        /// Whether the framework has the runtime serialization (<c>[NonSerialized]</c> fields): the .NET Framework,
        /// .NET Standard 2.0 and later, .NET Core 2.0 and later.
        /// </summary>
        public bool SupportsSerialization
        {
            get
            {
                switch ( this.TargetFrameworkFamily.Value )
                {
                    case ".NETFramework":
                        return true;

                    case ".NETStandard":
                    case ".NETCoreApp":
                        return this.Version != null && this.Version.Major >= 2;

                    default:
                        return false;
                }
            }
        }
    }
}
