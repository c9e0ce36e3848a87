/*
 * Extension methods fill a WPF InlineCollection from a mix of strings and Inline objects; Set
 * clears the collection and then hands the items to Add.
 */
using System;
using System.Windows.Documents;

namespace PostSharp.Settings
{
  internal static class Extensions
  {
    public static void Set(this InlineCollection collection, params object[] inlines)
    {
      collection.Clear();
      collection.Add(inlines);
    }

    public static void Add(this InlineCollection collection, params object[] inlines)
    {
      if (inlines == null)
        return;

      foreach (var inline in inlines)
      {
        var l = inline as string;
        if (l != null)
        {
          collection.Add(l);
          continue;
        }

        var l2 = inline as Inline;
        if (l2 != null)
        {
          collection.Add(l2);
          continue;
        }

        // Anything that is neither a string nor an Inline, including a null item, throws here, and
        // the items before it stay added.
        throw new ArgumentOutOfRangeException();
      }
    }
  }
}
