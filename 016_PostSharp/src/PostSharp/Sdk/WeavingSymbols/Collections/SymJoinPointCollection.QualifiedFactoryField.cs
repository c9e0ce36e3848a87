/*
 * Holds a parent element's join points under a named role as a collection that is filled directly
 * rather than loaded lazily, with list storage supplied by one shared factory.
 */
namespace PostSharp.Sdk.WeavingSymbols.Collections
{
  using PostSharp.Sdk.CodeModel.Collections;
  using PostSharp.Sdk.Collections;
  using PostSharp.Sdk.CodeModel;
  
  
  public sealed class SymJoinPointCollection : ElementCollection<SymJoinPoint>
  {
    
    private static readonly ICollectionFactory<SymJoinPoint> factory;
    
    internal SymJoinPointCollection(Element parent, string role) : 
            base(parent, role)
    {
    }
    
    internal override ICollectionFactory<SymJoinPoint> GetCollectionFactory()
    {
      return SymJoinPointCollection.factory;
    }
    
    /// <summary>
    /// Lazy loading is reported as unsupported, matching DoLazyLoading, which throws if it is ever
    /// reached.
    /// </summary>
    protected override bool IsLazyLoadingSupported
    {
      get
      {
        return false;
      }
    }
    
    protected override void DoLazyLoading()
    {
      throw new System.NotSupportedException();
    }
    
    /// <summary>
    /// Sets the shared factory once, before any instance can ask GetCollectionFactory for it.
    /// </summary>
    static SymJoinPointCollection()
    {
      SymJoinPointCollection.factory = ListFactory<SymJoinPoint>.Default;
    }
  }
}
