/*
 * Adapts the inherited declaration parser to standalone strings, supplying a fixed location text
 * and a stored default assembly name.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Helpers;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [ThreadAffine]
    internal class FreeDeclarationParser : DeclarationParser
    {
        private readonly string defaultAssemblyName;

        protected override string GetCurrentLocation() => "message location";

        protected override string GetDefaultAssemblyName() => this.defaultAssemblyName;

        /// <summary>
        /// Public entry point that passes the string unchanged to the inherited ParseDeclaration.
        /// </summary>
        public DeclarationInfo Parse( string s ) => this.ParseDeclaration( s );
    }
}
