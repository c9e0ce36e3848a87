/*
 * Declaration parser for strings that do not come from a file. It labels errors with the text
 * "message location", uses the assembly name given at construction as the default, and creates its
 * cache immediately so Parse can be called right away.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.DataSources
{
  class FreeDeclarationParser : DeclarationParser
  {
    private readonly string defaultAssemblyName;

    public FreeDeclarationParser( string defaultAssemblyName )
    {
      this.defaultAssemblyName = defaultAssemblyName;
      this.CreateCache();
    }

    protected override string GetCurrentLocation()
    {
      return "message location";
    }

    protected override string GetDefaultAssemblyName()
    {
      return this.defaultAssemblyName;
    }

    public DeclarationInfo Parse( string s )
    {
      return this.ParseDeclaration( s );
    }
  }
}
