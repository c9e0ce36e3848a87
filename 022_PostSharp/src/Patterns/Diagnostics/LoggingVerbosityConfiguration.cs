using PostSharp.Patterns.Contracts;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Xml.Linq;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Defines how to log or not to log for each role or group of roles. A
    /// <see cref="LoggingVerbosityConfiguration"/> defines how to log and not
    /// to log for each namespace and each role.
    /// </summary>
    public class LoggingVerbosityConfiguration : IDisposable
    {
        #region Static members

        private static readonly LogSource logSource = LogSource.Get(typeof(LoggingVerbosityConfiguration), "Meta");

        #endregion

        private readonly ConcurrentDictionary<string, LoggingNamespaceSource> rootNamespaces = new ConcurrentDictionary<string, LoggingNamespaceSource>(StringComparer.OrdinalIgnoreCase);
        private bool isEnabled = true;

        private const int typeSourceCacheAllocationGranularity = 128;
        private volatile LoggingTypeSource[] typeSourceCache = new LoggingTypeSource[typeSourceCacheAllocationGranularity];
        private readonly object typeSourceCacheSync = new object();

        internal const string AllRoles = "*";

        /// <summary>
        /// Gets the unique Id of this instance.
        /// </summary>
        internal long Id { get; }

        private readonly LoggingNamespaceSource allRolesRootSource;

        private static long nextId;

        internal LoggingVerbosityConfiguration([Required] LoggingBackend loggingBackend)
        {
            if (loggingBackend == null)
            {
                throw new ArgumentNullException(nameof(loggingBackend));
            }

            this.Backend = loggingBackend;
            this.Id = Interlocked.Increment(ref nextId);
            this.allRolesRootSource = loggingBackend.CreateRootNamespaceSource(this, LoggingVerbosityConfiguration.AllRoles);
            this.rootNamespaces.TryAdd(AllRoles, this.allRolesRootSource);
            loggingBackend.RegisterVerbosityConfiguration(this);
        }

        internal virtual LoggingTypeSource CreateTypeSource(LoggingNamespaceSource source, Type type)
        {
            return this.Backend.CreateTypeSourceInternal(source, type);
        }

        internal virtual LoggingTypeSource CreateTypeSource(LoggingNamespaceSource source, string sourceName)
        {
            return this.Backend.CreateTypeSourceInternal(source, sourceName);
        }

        /// <summary>
        /// Gets a value indicating whether the current configuration cannot
        /// be modified.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Sets this configuration as the current one on the execution context.
        /// </summary>
        public LoggingContextLocalConfigurationScope Use()
        {
            return this.Backend.WithVerbosityConfiguration(this);
        }

        private void VerifyWritable()
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("The LoggingLevelConfiguration is frozen. Take a copy using the Clone method.");
            }
        }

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

            return (LoggingTypeSource)this.GetSource(role, null, type, null);
        }

        internal LoggingTypeSource GetSource(int id, string role, Type type, string sourceName)
        {
            var typeSourceCache = this.typeSourceCache;
            if (id < typeSourceCache.Length)
            {
                LoggingTypeSource existing = typeSourceCache[id];
                if (existing != null)
                    return existing;

            }

            lock (this.typeSourceCacheSync)
            {
                typeSourceCache = this.typeSourceCache;

                // In the meanwhile, another thread has reallocated the cache to be bigger.
                if (id >= typeSourceCache.Length)
                {
                    // Resize
                    Array.Resize(ref typeSourceCache, ((id / typeSourceCacheAllocationGranularity) + 1) * typeSourceCacheAllocationGranularity * 2);
                    this.typeSourceCache = typeSourceCache;
                }

                var source = (LoggingTypeSource)this.GetSource(role, null, type, sourceName);
                typeSourceCache[id] = source;
                return source;
            }
        }

        internal LoggingNamespaceSource GetSource(string role, string ns = null)
        {
            if (role == null)
            {
                throw new ArgumentNullException(nameof(role));
            }

            return this.GetSource(role, ns, null, null);
        }

        internal LoggingTypeSource GetSourceIgnoringCache(string role, Type type, string sourceName)
        {
            return (LoggingTypeSource) this.GetSource(role, null, type, sourceName);
        }

        private LoggingNamespaceSource GetSource(string role, string namespaceName, Type type, string sourceFullName)
        {
            // Get the namespace source.
            LoggingNamespaceSource namespaceSource;
            string childName;

            if (type != null)
            {
                if (type.DeclaringType != null)
                {
                    namespaceSource = this.GetSource(role, null, type.DeclaringType, null);
                }
                else
                {
                    namespaceSource = this.GetSource(role, type.Namespace, null, null);
                }

                childName = type.Name;
            }
            else if (sourceFullName != null)
            {
                DottedNameHelper.Split(sourceFullName, out childName, out var ns);
                namespaceSource = this.GetSource(role, ns);
            }
            else
            {
                if (string.IsNullOrEmpty(namespaceName))
                {
                    if (!this.rootNamespaces.TryGetValue(role, out namespaceSource))
                    {
                        if (LoggingRoles.IsSystemRole(role))
                        {
                            // If this is a system role, the root namespace source should have not been removed. This may have occurred
                            // for instance after a call to Reset.
                            namespaceSource = this.rootNamespaces.GetOrAdd(role,
                                this.Backend.CreateRootNamespaceSource(this, role));
                        }
                        else
                        {
                            namespaceSource = this.rootNamespaces.GetOrAdd(role,
                                this.allRolesRootSource.Clone(role));
                        }
                    }

                    return namespaceSource;
                }
                DottedNameHelper.Split(namespaceName, out childName, out var parentNamespaceName);
                namespaceSource = this.GetSource(role, parentNamespaceName);
            }

            return type == null && sourceFullName == null ? namespaceSource.GetOrCreateNamespaceChild(childName) : namespaceSource.GetOrCreateChild(childName, type);

        }

        /// <summary>
        /// Gets or sets a value indicating whether this configuration is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return this.isEnabled && this.Backend.IsEnabled; }
            set
            {
                if (value != this.isEnabled)
                {
                    if (value && this.IsDisposed)
                    {
                        throw new ObjectDisposedException(this.ToString());
                    }
                    this.VerifyWritable();
                    this.isEnabled = value;
                    this.Refresh();
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="LoggingBackend"/> to which the current
        /// <see cref="LoggingVerbosityConfiguration"/> applies.
        /// </summary>
        public LoggingBackend Backend { get; }

        #region Modifiers

        /// <summary>
        /// Modifies the configuration for a given <see cref="Type"/>.
        /// </summary>
        /// <param name="level">The new minimal logging level for this type. Configurations
        /// created with <see cref="LogLevel.None"/> will be disabled.</param>
        /// <param name="type">The type for which to modify the logging level.</param>
        /// <param name="role">The role for which to modify the logging level.</param>
        // ReSharper disable once UnusedMember.Global
        public void SetMinimalLevelForType(LogLevel level, [Required]Type type, 
            [Required] string role)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (role == null) throw new ArgumentNullException(nameof(role));

            this.VerifyWritable();
            var typeSource = this.GetSource(role, type);
            typeSource.SetLevel(level);
        }

        /// <summary>
        /// Sets the logging level of all roles for a given type and its descendant namespaces.
        /// </summary>
        public void SetMinimalLevelForType(LogLevel level, Type type)
        {
            this.VerifyWritable();

            foreach (var role in this.rootNamespaces.Keys)
            {
                var typeSource = this.GetSource(role, type);

                if (!typeSource.IsSystemRole)
                {
                    typeSource.SetLevel(level);
                }
            }
        }

        /// <summary>
        /// Modifies the configuration for a given namespace and change 
        /// <see cref="LoggingSource"/> instances that inherit their minimal
        /// logging level, by default or by explicit inheritance, from the
        /// level of the given namespace.
        /// </summary>
        /// <param name="level">The new minimal logging level for this namespace.
        /// Configurations created with <see cref="LogLevel.None"/> will be disabled.</param>
        /// <param name="ns">The full name of the namespace, for instance <c>Contoso.Marketing.Sales.Persistence</c>,
        /// or <c>null</c> to modify the configuration of all namespaces.</param>
        /// <param name="role">The role for which to change the logging verbosity.</param>
        // ReSharper disable once UnusedMember.Global
        public void SetMinimalLevelForNamespace(LogLevel level, string ns,
            [Required] string role)
        {
            if (role == null) throw new ArgumentNullException(nameof(role));
            this.VerifyWritable();
            var namespaceSource = this.GetSource(role, ns);
            namespaceSource.SetLevel(level);
        }

        /// <summary>
        /// Modifies the configuration for a given namespace and change 
        /// <see cref="LoggingSource"/> instances that inherit their minimal
        /// logging level, by default or by explicit inheritance, from the
        /// level of the given namespace.
        /// </summary>
        /// <param name="level">The new minimal logging level for this namespace.
        /// Configurations created with <see cref="LogLevel.None"/> will be disabled.</param>
        /// <param name="ns">The full name of the namespace, for instance <c>Contoso.Marketing.Sales.Persistence</c>,
        /// or <c>null</c> to modify the configuration of all namespaces.</param>
        // ReSharper disable once UnusedMember.Global
        public void SetMinimalLevelForNamespace(LogLevel level, string ns)
        {
            this.VerifyWritable();

            foreach (var role in this.rootNamespaces.Keys)
            {
                var namespaceSource = this.GetSource(role, ns);
                if (!namespaceSource.IsSystemRole)
                {
                    namespaceSource.SetLevel(level);
                }
            }
        }

        /// <summary>
        /// Modifies the configuration of all roles.
        /// </summary>
        /// <param name="level">The new minimal logging level across all roles.</param>
        // ReSharper disable once UnusedMember.Global
        public void SetMinimalLevel(LogLevel level)
        {
            this.SetMinimalLevelForNamespace(level, null);
        }

        /// <summary>
        /// Modifies the configuration of a role.
        /// </summary>
        /// <param name="level">The new minimal logging level for the role.</param>
        /// <param name="role">The targeted role.</param>
        public void SetMinimalLevel(LogLevel level, string role)
        {
            this.SetMinimalLevelForNamespace(level, null, role);
        }

        #endregion

        internal void Refresh()
        {
            foreach (var rootNamespace in this.rootNamespaces.Values)
            {
                rootNamespace.Refresh();
            }
        }

        /// <summary>
        /// Prevent modifications of the current configuration.
        /// </summary>
        public void Freeze()
        {
            this.IsReadOnly = true;
        }

        /// <summary>
        /// Resets the configuration to default values.
        /// </summary>
        public void Reset()
        {
            this.VerifyWritable();
            this.isEnabled = true;
            foreach (var rootNamespace in this.rootNamespaces.Values)
            {
                rootNamespace.Reset();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current instance has been disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Disposes the current configuration.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.Freeze();
            this.isEnabled = false;
            this.Backend.UnregisterVerbosityConfiguration(this);
            this.IsDisposed = true;
        }

        /// <summary>
        /// Finalizes the current instance.
        /// </summary>
        ~LoggingVerbosityConfiguration()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        public void Dispose()
        {
            if (!this.IsDisposed)
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Returns a friendly representation of the current instance.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "LoggingVerbosityConfiguration Id={0}, IsDefault={1}",
                this.Id, ReferenceEquals(this.Backend.DefaultVerbosity, this));
        }

        /// <summary>
        /// Initializes the current instance using an XML format.
        /// </summary>
        public void FromXml(XElement element)
        {
            if (element == null)
            {
                return;
            }

            if (element.Name != "verbosity")
            {
                throw new ArgumentOutOfRangeException(nameof(element), "A 'verbosity' element was expected.");
            }

            // Configure the global level.
            if (TryParseLevelAttribute(element, out var level))
            {
                logSource.Debug.Write(SemanticMessageBuilder.Semantic("SetVerbosity", "Name", (string) null, "Role", (string) null, "Level", level));
                this.SetMinimalLevel(level);
            }

            // Configure namespaces.
            foreach (var nso in element.Elements("source"))
            {
                if (TryParseLevelAttribute(nso, out var nsLevel))
                {
                    var role = nso.Attribute("role")?.Value?.Trim();
                    var name = nso.Attribute("name")?.Value?.Trim();

                    if (string.IsNullOrEmpty(name))
                    {
                        name = null;
                    }
                    if (string.IsNullOrEmpty(role))
                    {
                        role = null;
                    }

                    logSource.Debug.Write(SemanticMessageBuilder.Semantic("SetVerbosity", "Name", name, "Role", role, "Level", nsLevel));

                    if (role == null)
                    {
                        this.SetMinimalLevelForNamespace(nsLevel, name);
                    }
                    else
                    {
                        this.SetMinimalLevelForNamespace(nsLevel, name, role);
                    }
                }
            }
        }

        internal static bool TryParseLevelAttribute(XElement source, out LogLevel level)
        {
            var levelAttribute = source.Attribute("level")?.Value;
            if (levelAttribute != null && Enum.TryParse(levelAttribute, true, out level))
            {
                return true;
            }

            level = LogLevel.None;
            return false;
        }
    }
}
