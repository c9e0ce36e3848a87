/*
 * Keeps one configuration per property name for a single backend and caches each one in a
 * concurrent dictionary. Both indexers accept either a string or a LoggingPropertyName. Looking up
 * an unknown name through an indexer never fails; it asks the backend to create the entry and
 * stores it. IsDefined only checks entries already cached, and Count and enumeration reflect only
 * the properties created so far.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PostSharp.Patterns.Contracts;
using PostSharp.Platform;

namespace PostSharp.Patterns.Diagnostics
{
  public sealed   class LoggingPropertyConfigurationRepository : IEnumerable<LoggingPropertyConfiguration>
  {
    private readonly LoggingBackend backend;
    
    private readonly ConcurrentDictionary<LoggingPropertyName, LoggingPropertyConfiguration> properties =
        new ConcurrentDictionary<LoggingPropertyName, LoggingPropertyConfiguration>(
            new InternedStringEqualityComparer());

    internal  LoggingPropertyConfigurationRepository(LoggingBackend loggingBackend)
    {
       this.backend = loggingBackend;
    }

    public LoggingPropertyConfiguration this[[Required] string name]
    {
      get { return this[(LoggingPropertyName) name];  }
    }

    public LoggingPropertyConfiguration this[LoggingPropertyName name]
    {
      get
      {
          // A null name is rejected before any lookup or creation takes place.
          if (name.IsNull)
              throw new ArgumentNullException("name");

          LoggingPropertyConfiguration result;
          // A cached configuration is returned directly. On a miss, GetOrAdd stores the factory
          // result; if threads race, all of them receive the single value the dictionary keeps,
          // even if the factory ran more than once.
          if (!this.properties.TryGetValue(name, out result))
              return this.properties.GetOrAdd(name, n => this.CreateAndConfigureProperty((string)name));

          return result;
      }
    }

    public bool IsDefined([Required] string name)
    {
        return this.IsDefined((LoggingPropertyName) name);
    }

    public bool IsDefined(LoggingPropertyName name)
    {
      return this.properties.ContainsKey( name );
    }

    /// <summary>
    /// Creating the configuration is left to the backend that was passed to the constructor.
    /// </summary>
    private LoggingPropertyConfiguration CreateAndConfigureProperty(string name)
    {
      return this.backend.CreateProperty(name);
    }

    public int Count
    {
      get { return this.properties.Count; }
    }

    public IEnumerator<LoggingPropertyConfiguration> GetEnumerator()
    {
      // ConcurrentDictionary.Values returns a snapshot, so properties added during enumeration are
      // not seen.
      return this.properties.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    /// <summary>
    /// Equality and hashing defer to LoggingPropertyName's own == operator and GetHashCode.
    /// </summary>
    private class InternedStringEqualityComparer : IEqualityComparer<LoggingPropertyName>
    {
        bool IEqualityComparer<LoggingPropertyName>.Equals(LoggingPropertyName x, LoggingPropertyName y)
        {
            return x == y;
        }

      int IEqualityComparer<LoggingPropertyName>.GetHashCode(LoggingPropertyName obj)
        {
            return obj.GetHashCode();
        }
    }
  }
}
