namespace PostSharp.Patterns.Threading
{
  /// <summary>
  /// Interface for objects that can be frozen, i.e. turned into read-only objects.
  /// </summary>
  public interface IFreezable : IThreadAware
  {
    /// <summary>
    /// Freezes the current object, which becomes a read-only instance.
    /// </summary>
    void Freeze();
  }
}
