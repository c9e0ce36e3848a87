using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using PostSharp.Patterns.Contracts;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Diagnostics
{
  /// <summary>
  /// Represents a namespace or type in the tree of logging sources.
  /// </summary>
  public partial class LoggingNamespaceSource
  {
    private const LogLevel defaultLevel = LogLevel.Debug;

    private volatile ConcurrentDictionary<string, LoggingNamespaceSource>? children;

    internal LoggingNamespaceSource(LoggingBackend backend, string role)
    {
      this.Backend = backend;
      this.Role = role;
      this.Level = defaultLevel;
    }

    internal LoggingNamespaceSource(LoggingNamespaceSource parent, string name, string? fullName = null)
    {
      this.Parent = parent;
      this.Backend = parent.Backend;
      this.Role = parent.Role;
      this.FullName = fullName ?? (string.IsNullOrEmpty(parent.FullName) ? name : parent.FullName + "." + name);
      this.Name = name;

      var genericIndex = name.LastIndexOf('`');
      if (genericIndex > 0)
      {
        this.DisplayName = name.Substring(0, genericIndex);
        this.DisplayFullName = parent.DisplayFullName + "." + this.DisplayName;
      }
      else
      {
        this.DisplayName = this.Name;
        this.DisplayFullName = this.FullName;
      }

      if (this.Parent != null)
      {
        this.Level = this.Parent.Level;
      }
      else
      {
        this.Level = defaultLevel;
      }
    }

    /// <summary>
    /// Gets the <see cref="LoggingBackend"/> of this source.
    /// </summary>
    public LoggingBackend Backend { get; }

    internal LoggingVerbosityConfiguration? VerbosityManager { get; set; }

    /// <summary>
    /// Gets the parent source, or <c>null</c> for a root source.
    /// </summary>
    public LoggingNamespaceSource? Parent { get; }

    /// <summary>
    /// Gets the logging role.
    /// </summary>
    public string Role { get; private set; }

    /// <summary>
    /// Gets the short name of the namespace or type.
    /// </summary>
    public string? Name { get; private set; }

    /// <summary>
    /// Gets the short name without the generic arity suffix.
    /// </summary>
    public string? DisplayName { get; }

    /// <summary>
    /// Gets the full name of the namespace or type.
    /// </summary>
    public string? FullName { get; private set; }

    /// <summary>
    /// Gets the full name without the generic arity suffix.
    /// </summary>
    public string? DisplayFullName { get; }

    internal ConcurrentDictionary<string, LoggingNamespaceSource> GetOrCreateChildren()
    {
      if (this.children == null)
      {
        lock (this)
        {
          if (this.children == null)
          {
            this.children = new ConcurrentDictionary<string, LoggingNamespaceSource>();
          }
        }
      }

      return this.children;
    }

    /// <summary>
    /// Gets the logging level of this source.
    /// </summary>
    public LogLevel Level { get; protected set; }

    public void SetLevel(LogLevel level)
    {
      SetLogLevelImpl( level );
    }
    
    /// <summary>
    /// Implementation of changing logging level for namespace.
    /// Used as private internal implementation of public SetLevel() method.<see cref="SetLevel(LogLevel)"/>
    /// </summary>
    /// <param name="level">New level</param>
    private void SetLogLevelImpl(LogLevel level)
    {
      this.SetLevelInternal( level );

      if ( this.children != null )
      {
        foreach ( var child in this.children.Values )
        {
          child.SetLogLevelImpl( level );
        }
      }
    }

    public virtual void Refresh()
    {
      if (this.children != null)
      {
        foreach (var child in this.children.Values)
        {
          child.Refresh();
        }
      }
    }

    /// <summary>
    /// Creates a deep copy of the current source, optionally for another role.
    /// </summary>
    /// <param name="role">The role of the copy, or <c>null</c> to keep the current role.</param>
    /// <returns>A copy of the current source.</returns>
    protected internal virtual LoggingNamespaceSource Clone(string? role = null)
    {
      var clone = (LoggingNamespaceSource)this.MemberwiseClone();
      clone.Role = role ?? this.Role;

      if (clone.children != null)
      {
        clone.children = new ConcurrentDictionary<string, LoggingNamespaceSource>();
        foreach (var pair in this.children!)
        {
          clone.children.TryAdd(pair.Key, pair.Value.Clone(role));
        }
      }

      return clone;
    }

    internal void Reset()
    {
      this.SetLevel(defaultLevel);
    }
  }

  /// <summary>
  /// A collection of <see cref="LoggingProfile"/> indexed by name, ignoring case.
  /// </summary>
  public sealed class LoggingProfileCollection : KeyedCollection<string, LoggingProfile>
  {
    public LoggingProfileCollection() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    protected override string GetKeyForItem(LoggingProfile item)
    {
      return item.Name;
    }
  }

  /// <summary>
  /// Provides a repository of the logging <see cref="LoggingProfile">profiles</see> defined at designtime.
  /// </summary>
  public sealed class LoggingProfileRepository
  {
    private readonly Dictionary<string, LoggingProfile> profiles = new Dictionary<string, LoggingProfile>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers a profile for a given assembly.
    /// </summary>
    /// <param name="name">Profile name.</param>
    /// <param name="assembly">Assembly that defines the profile.</param>
    /// <param name="profile">The profile.</param>
    public void RegisterProfile(string name, Assembly assembly, LoggingProfile profile)
    {
      profile.Initialize(name);
      var fullName = GetFullName(name, assembly);

      lock (this.profiles)
      {
        this.profiles[fullName] = profile;
      }
    }

    private static string GetFullName(string? name, Assembly assembly)
    {
      return string.Format(CultureInfo.InvariantCulture, "Profile={0},Assembly={1}", name ?? "default", assembly.FullName);
    }

    /// <summary>
    /// Gets a profile registered for a given assembly.
    /// </summary>
    /// <param name="name">Profile name.</param>
    /// <param name="assembly">Assembly that defines the profile.</param>
    /// <returns>The profile, or <c>null</c> if no such profile has been registered.</returns>
    public LoggingProfile? GetProfile(string name, Assembly assembly)
    {
      if (name == null)
      {
        throw new ArgumentNullException(nameof(name));
      }

      if (assembly == null)
      {
        throw new ArgumentNullException(nameof(assembly));
      }

      lock (this.profiles)
      {
        var fullName = GetFullName(name, assembly);
        this.profiles.TryGetValue(fullName, out var profile);
        return profile;
      }
    }
  }
}
