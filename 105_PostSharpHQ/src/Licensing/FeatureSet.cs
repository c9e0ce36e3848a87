/*
 * Holds named flags that all start false, and converts them to and from a comma-separated list of
 * the keys set to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Licensing
{
  [ReaderWriterSynchronized]
  public class FeatureSet : AdvisableDictionary<string, bool>
  {
    protected FeatureSet(params string[] items)
    {
      foreach (var item in items)
        this.Add(item, false);
    }

    /// <summary>
    /// Only sets listed keys to true; keys not in the string keep their current values, so "a,b"
    /// turns on a and b.
    /// </summary>
    public void FromString(string s)
    {
      if (string.IsNullOrEmpty(s)) return;
      foreach (var key in s.Split(','))
        this[key] = true;
    }

    public override string ToString()
    {
      var selected = this.Where(pair => pair.Value== true).Select(pair=>pair.Key).ToList();

      // Aggregate without a seed throws on an empty sequence, so no selection returns "" instead.
      if(selected.Any())
      {
        // With a and c true this gives "a,c".
        return selected.Aggregate((l,r) => l +',' + r);
      }

      return "";
    }
        public bool AnySelected()
        {
            return Values.Any(value => value);
        }

        public IDictionary<string, bool> Items => this;
    }
}
