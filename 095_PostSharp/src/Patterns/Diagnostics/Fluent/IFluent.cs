/*
 * Pairs a readable options value with a method that returns a target using given options.
 */
namespace PostSharp.Patterns.Diagnostics.Fluent
{
  public interface IFluent<TTarget, TOptions>
  {
    TOptions Options { get; }

    TTarget WithOptions( TOptions options );
  }
}
