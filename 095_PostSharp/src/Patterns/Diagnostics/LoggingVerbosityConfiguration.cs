using PostSharp.Patterns.Contracts;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics
{
  /// <summary>
  /// A collection of <see cref="LogLevel"/> applicable for a subtree of sources with well-known names.
  /// </summary>
  public sealed class LoggingVerbosityConfiguration : IDisposable
  {
    private readonly ConcurrentDictionary<string?, LoggingNamespaceSource?> rootNamespaces = new();

    /// <summary>
    /// Gets the property that determines whether this logging can emit records at all.
    /// </summary>
    /// <remarks>
    /// This property is also combined with <see cref="LoggingBackend.IsEnabled"/>.
    /// </remarks>
    public bool IsEnabled
    {
      get => this.isEnabled && this.Backend.IsEnabled;
      set
      {
        if (value && this.IsDisposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }

        if (value != this.isEnabled)
        {
          this.isEnabled = value;
          this.Refresh();
        }
      }
    }
    
    private bool isEnabled = true;

    /// <summary>
    /// Gets the corresponding <see cref="LoggingBackend"/>.
    /// </summary>
    public LoggingBackend Backend { get; }

    internal long Id { get; }
    private const int typeSourceCacheAllocationGranularity = 128;
    private const string allRoles = "*";

    private volatile LoggingTypeSource?[] typeSourceCache = new LoggingTypeSource[typeSourceCacheAllocationGranularity];

    private readonly object typeSourceCacheSync = new();

    internal LoggingVerbosityConfiguration([Required] LoggingBackend loggingBackend)
    {
      this.Backend = loggingBackend;
      this.Id = Interlocked.Increment( ref nextId );
      this.allRolesRootSource = new LoggingNamespaceSource(loggingBackend, allRoles);
      this.rootNamespaces.TryAdd( allRoles, this.allRolesRootSource );
      loggingBackend.RegisterVerbosityConfiguration(this);
    }

    /// <summary>
    /// Gets a property indicating whether the current configuration is read-only or not.
    /// </summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>
    /// Applies this <see cref="LoggingVerbosityConfiguration"/> to the current thread.
    /// </summary>
    /// <returns>An instance of the <see cref="LoggingContextLocalConfigurationScope"/> struct that
    /// can be used with the <c>using</c> keyword to ensure that the logging context is returned
    /// in its initial state even in case of an exception.</returns>
    public LoggingContextLocalConfigurationScope Use()
    {
      return this.Backend.WithVerbosityConfiguration(this);
    }

    /// <summary>
    /// Ensures that the current configuration is writable.
    /// </summary>
    /// <exception cref="InvalidOperationException">The configuration is read-only.</exception>
    private void VerifyWritable()
    {
      if (this.IsReadOnly)
      {
        throw new InvalidOperationException("The LoggingLevelConfiguration is frozen. Take a copy using the Clone method.");
      }
    }

    /// <summary>
    /// Gets a <see cref="LoggingTypeSource"/>.
    /// </summary>
    /// <param name="role">Role.</param>
    /// <param name="type">Type.</param>
    /// <returns></returns>
    internal LoggingTypeSource GetSource(string role, Type type)
    {
      if (role == null)
      {
        throw new ArgumentNullException(nameof(role));
      }

      if (type == null)
      {
        throw new ArgumentNullException(nameof(type));
      }

      return (LoggingTypeSource)this.GetSource(role, null, type);
    }

    /// <summary>
    /// Gets a <see cref="LoggingTypeSource"/>.
    /// </summary>
    internal LoggingTypeSource GetSource(int id, string role, Type type)
    {
      var cache = this.typeSourceCache;

      if (id < cache.Length)
      {
        // We don't lock while reading the cache array to avoid deadlocks. This means that
        // we need to lock while writing to the cache array.
        var cachedValue = cache[id];
        if (cachedValue != null)
        {
          return cachedValue;
        }
      }

      lock (this.typeSourceCacheSync)
      {
        cache = this.typeSourceCache;

        // First ensure the size of the cache array.

        if (id >= cache.Length)
        {
          Array.Resize( ref cache, ((id / LoggingVerbosityConfiguration.typeSourceCacheAllocationGranularity) + 1) * LoggingVerbosityConfiguration.typeSourceCacheAllocationGranularity * 2);
          this.typeSourceCache = cache;
        }

        // We now write the cache array, which is only done behind the cache sync lock.
        var source = (LoggingTypeSource)this.GetSource(role, null, type);
        cache[id] = source;

        return source;
      }
    }

    /// <summary>
    /// Gets a <see cref="LoggingNamespaceSource"/>.
    /// </summary>
    /// <param name="role">Role.</param>
    /// <param name="ns">Namespace.</param>
    /// <returns></returns>
    internal LoggingNamespaceSource GetSource(string role,string? ns = null)
    {
      if ( role == null )
      {
        throw new ArgumentNullException( nameof(role) );
      }

      return this.GetSource(role, ns, null);
    }

    private LoggingNamespaceSource GetSource(string role, string? name, Type? type)
    {
      // Get the parent source, the source name, and eventually the full name.
      string leafName;
      LoggingNamespaceSource parent;

      if (type != null)
      {
        if (type.DeclaringType != null)
        {
          // For nested types, the parent source is the declaring type.
          parent = this.GetSource(role, null, type.DeclaringType);
        }
        else
        {
          parent = this.GetSource(role, type.Namespace, null);
        }

        leafName = type.Name;
      }
      else
        {
        if (string.IsNullOrEmpty(name))
          {
          // We are asking for the root source.
          if ( !this.rootNamespaces.TryGetValue( role, out var theParent ))
          {
            theParent = this.rootNamespaces.GetOrAdd( role, this.allRolesRootSource.Clone(role) );
          }

          return theParent;
        }

        SplitName(name, out leafName, out var parentName);
          parent = this.GetSource(role, parentName);
        }

      // Get or create a child of the parent source.
      var children = parent.GetOrCreateChildren();

      if (children.TryGetValue(leafName, out var child))
      {
        // The source already exists.
        return child;
      }

      // The source does not exist yet. Create one.
      LoggingNamespaceSource source;

      if (type != null)
      {
        source = this.Backend.CreateTypeSourceInternal( parent, type );
      }
      else
      {
        source = new LoggingNamespaceSource(parent, leafName, name);
      }

      source.VerbosityManager = this;

      return children.GetOrAdd( leafName, source );
    }

    /// <summary>
    /// Define a logging level for a type (different log roles can have a different logging level for the same type).
    /// </summary>
    /// <param name="level">Logging level.</param>
    /// <param name="type">Type.</param>
    /// <param name="role">Role.</param>
    public void SetMinimalLevelForType(LogLevel level, [Required] Type type, [Required] string role)
    {
      this.VerifyWritable();
      this.GetSource(role, type).SetLevel(level);
    }

    /// <summary>
    /// Define a logging level for a type for all roles.
    /// </summary>
    /// <param name="level">Logging level.</param>
    /// <param name="type">Type.</param>
    public void SetMinimalLevelForType(LogLevel level, Type type)
    {
      this.VerifyWritable();
      foreach (var role in this.rootNamespaces.Keys)
      {
        this.GetSource(role, type).SetLevel(level);
      }
    }

    /// <summary>
    /// Define a logging level for a namespace and role.
    /// This means that each login type in this namespace and down the namespace tree will use the defined logging level.
    /// </summary>
    /// <param name="level">Logging level.</param>
    /// <param name="ns">Namespace.</param>
    /// <param name="role">Role.</param>
    public void SetMinimalLevelForNamespace(LogLevel level, string? ns , [Required] string role)
    {
      this.VerifyWritable();
      this.GetSource(role, ns).SetLevel(level);
    }

    /// <summary>
    /// Define a logging level for a namespace and for all roles.
    /// </summary>
    /// <param name="level">Logging level.</param>
    /// <param name="ns">Namespace.</param>
    public void SetMinimalLevelForNamespace(LogLevel level, string? ns)
    {
      this.VerifyWritable();
      foreach (var role in this.rootNamespaces.Keys)
      {
        this.GetSource(role, ns).SetLevel(level);
      }
    }

    /// <summary>
    /// Defines the logging level for the default type (i.e. for namespaces and <see cref="LogAttribute">log attributes</see> that don't specify any type).
    /// </summary>
    /// <param name="level">Logging level.</param>
    public void SetMinimalLevel(LogLevel level)
    {
      this.SetMinimalLevelForNamespace(level, null);
    }

    /// <summary>
    /// Defines the logging level for the default type (i.e. for namespaces and <see cref="LogAttribute">log attributes</see> that don't specify any type) and for a given role.
    /// </summary>
    /// <param name="level">Logging level.</param>
    /// <param name="role">Role.</param>
    public void SetMinimalLevel(LogLevel level, string role)
    {
      this.SetMinimalLevelForNamespace(level, null, role);
    }

    internal void Refresh()
    {
      foreach (var root in this.rootNamespaces.Values)
      {
        root!.Refresh();
      }
    }

    internal void Freeze()
    {
      this.IsReadOnly = true;
    }

    private static void SplitName(string? fullName, out string shortName, out string? parentName)
    {
      if (fullName == null)
      {
        shortName = null!;
        parentName = null;
        return;
        }

      var index = fullName.LastIndexOf('.');

      if (index >= 0)
      {
        shortName = fullName.Substring(index + 1);
        parentName = fullName.Substring(0, index);
        }
        else
        {
        shortName = fullName;
        parentName = null;
        }
      }

    /// <summary>
    /// Resets the logging level configuration to the default value.
    /// </summary>
    public void Reset()
    {
      this.VerifyWritable();

      this.isEnabled = true;
      foreach (var source in this.rootNamespaces.Values)
      {
        source!.Reset();
      }
    }

    /// <summary>
    /// Gets a property indicating wheter this instance has been disposed.
    /// </summary>
    public bool IsDisposed { get; private set; }

    private void Dispose(bool disposing)
    {
      this.IsEnabled = false;
      this.Backend.UnregisterVerbosityConfiguration(this);
      this.IsDisposed = true;
    }

    /// <summary>
    /// Releases the unmanaged resources used by this object and optionally releases the managed resources.
    /// </summary>
    ~LoggingVerbosityConfiguration()
    {
      this.Dispose(false);
    }

    /// <summary>
    /// Releases resources.
    /// </summary>
    public void Dispose()
    {
      if (!this.IsDisposed)
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }
    }

    private static long nextId;

    /// <summary>
    /// Gets the string representation of the object.
    /// </summary>
    /// <returns>A string.</returns>
    public override string ToString()
    {
      return string.Format(CultureInfo.InvariantCulture, "LoggingVerbosityConfiguration Id={0}", this.Id);
    }

    private readonly LoggingNamespaceSource allRolesRootSource;
  }
}
