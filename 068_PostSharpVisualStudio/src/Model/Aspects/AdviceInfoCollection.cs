/*
 * Stores advice entries keyed by the declaration each one advises. Its indexer returns null
 * instead of throwing when no entry has that key.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
  public class AdviceInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AdviceInfo>
  {
    protected override DeclarationInfo GetKeyForItem( AdviceInfo item ) => item.AdviceDeclaration;

    public AdviceInfo this[DeclarationInfo advisingDeclaration]
    {
      get
      {
        if ( this.Dictionary == null )
        {
          return null;
        }

        // TryGetValue leaves result at null when the key is absent, because the item type is a
        // class.
        this.Dictionary.TryGetValue( advisingDeclaration, out var result );
        return result;
      }
    }
  }
}
