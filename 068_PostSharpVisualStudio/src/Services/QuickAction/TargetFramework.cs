/*
 * A flags enumeration backed by long, so framework values combine with bitwise OR into sets and
 * are compared by bit containment, as the portable-profile parsing and the framework filter do.
 */
using System;
// ReSharper disable UnusedMember.Global

namespace PostSharp.VisualStudio.Services.QuickAction
{
  [Flags]
  public enum TargetFramework : long
  {
      Net20 = 107,
      Net30 = 43,
      Net35Client = 31,
      Net35 = 11,
      Net40Client = 7,
      Net40 = 3,
      Net45 = 1,
      SL30 = 896,
      SL40 = 384,
      SL50 = 128,
      Core = 1024,
      WP7 = 6144,
      WP71 = 2048,
      WP8 = 8192,
      Xbox = 16384,
      Unknown = -2147483648,

      PostSharpPortable = 32131,
      PostSharpAll = 32255,

      PatternsPortable = 9601,
  }

}
