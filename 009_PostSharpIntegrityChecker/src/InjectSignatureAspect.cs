/*
 * Builds, during weaving, a manifest of file hashes for the directory named by the project's
 * SignedDirectory property. It embeds that manifest in the assembly as the managed resource
 * "Files", which Program.Main reads back at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Aspects;
using PostSharp.Extensibility;

namespace PostSharp.IntegrityChecker
{
  [Serializable]
  class InjectSignatureAspect : AssemblyLevelAspect, IAspectProvider
  {
    public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
    {
      string directory = PostSharpEnvironment.Current.CurrentProject.EvaluateExpression( "{$SignedDirectory}" );
      Dictionary<string, string> dictionary = Program.GetFiles( directory );

      MemoryStream ms = new MemoryStream( );
      BinaryWriter writer = new BinaryWriter( ms );
      // The entry count goes first so the reader knows how many path/hash string pairs follow;
      // this layout must match the reader in Program.Main.
      writer.Write( dictionary.Count );
      foreach ( KeyValuePair<string, string> pair in dictionary )
      {
        writer.Write( pair.Key );
        writer.Write( pair.Value );
      }
      writer.Flush();

      yield return new AspectInstance( targetElement, new ManagedResourceIntroductionAspect( "Files", ms.ToArray() ) );
    }
  }
}
