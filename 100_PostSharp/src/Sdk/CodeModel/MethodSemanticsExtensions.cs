/*
 * Adds a Has check that returns true when semantics shares any bit with flag, not necessarily all
 * of them.
 */
#nullable disable annotations
namespace PostSharp.Sdk.CodeModel
{
   internal static class MethodSemanticsExtensions
   {
      internal static bool Has( this MethodSemantics semantics, MethodSemantics flag )
      {
         return (semantics & flag) != 0;
      }
   }

}
