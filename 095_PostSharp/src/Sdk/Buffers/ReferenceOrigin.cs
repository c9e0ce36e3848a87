namespace PostSharp.Sdk.Buffers
{
  /// <summary>
  /// Reference to the origin of a reference, for debugging purposes only.
  /// </summary>
  public class ReferenceOrigin
  {
    private ReferenceOrigin()
    {
    }

    public static ReferenceOrigin Create( string description )
    {
      return new ReferenceOrigin();
    }

    public override string ToString()
    {
      return "ReferenceOrigin";
    }
  }
}
