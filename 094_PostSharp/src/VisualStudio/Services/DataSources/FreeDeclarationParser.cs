/*
 * Parses standalone declaration strings by handing them to the inherited ParseDeclaration,
 * supplying a fixed location label and the stored assembly name through the two overrides.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Internals;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Diagnostics;

namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// ThreadAffine restricts each instance to the thread that created it.
    /// </summary>
    [ThreadAffine]
    internal class FreeDeclarationParser : DeclarationParser
    {

        private readonly string defaultAssemblyName;


        protected override string GetCurrentLocation()
        {
            // Every parse reports this same constant as its location.
            return "message location";
        }

        protected override string GetDefaultAssemblyName()
        {
            return this.defaultAssemblyName;
        }

        public DeclarationInfo Parse(string s)
        {
            return this.ParseDeclaration(s);
        }

    }
}
