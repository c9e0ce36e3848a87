/*
 * Parses a standalone declaration string through the inherited DeclarationParser, which gets a
 * fixed location label and the stored default assembly name from the overrides below.
 */
namespace PostSharp.VisualStudio.Services.DataSources
{
    internal class FreeDeclarationParser : global::PostSharp.VisualStudio.Services.DataSources.DeclarationParser
    {
        private readonly string defaultAssemblyName;

        protected override string GetCurrentLocation()
        {
            return "message location";
        }

        protected override string GetDefaultAssemblyName()
        {
            return this.defaultAssemblyName;
        }

        /// <summary>
        /// Public entry point; hands the string unchanged to the inherited ParseDeclaration.
        /// </summary>
        public global::PostSharp.VisualStudio.Model.Code.DeclarationInfo Parse( string s )
        {
            return this.ParseDeclaration( s );
        }
    }
}
