/*
 * Material implication: false only when a is true and b is false.
 */
namespace PostSharp.Sdk.Utilities
{
  internal static class Logic
  {
    public static bool Implies(bool a, bool b)
    {
      return !a || b;
    }
  }
}
