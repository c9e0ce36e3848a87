/*
 * Keeps a set of options as strings in a dictionary that is loaded from a registry subkey under
 * the options service's key. Typed properties read and write that dictionary through an
 * interception aspect, which converts the text to the property type or falls back to a default. A
 * read-only instance hands out one editable clone through GetEditable, and the two hold each other
 * as peers. Save on the clone writes to the registry, then moves its dictionary to the original
 * and raises Changed on both. InitializeAsync fills Values before ReadProperties runs, so it must
 * complete before values are read.
 */
namespace PostSharp.VisualStudio.Services.Configuration
{
    using Microsoft.Win32;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Dependencies;
    using PostSharp.Aspects.Internals;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Serialization;
    using PostSharp.VisualStudio.Services.Locator;
    using PostSharp.VisualStudio.Services.Utilities;
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;


    /// <summary>
    /// Implements the <see cref="IOptions"/> interface.
    /// </summary>
    [Synchronized]
    internal abstract partial class Options : AsyncInitializedObject, IOptions
    {
        private IOptionsService optionsService;
        /// <summary>
        /// Gets a reference to the configuration service.
        /// </summary>
        [Reference]
        protected IOptionsService OptionsService
        {
            get => this.optionsService;
            private set => this.optionsService = value;
        }

        /// <summary>
        /// On the original this is the cached editable clone; on the clone it is the original.
        /// </summary>
        [Reference] private Options peer;
        /// <summary>
        /// Name of the subkey that both InitializeAsync and Save open under
        /// OptionsService.RegistryKey.
        /// </summary>
        private readonly string registryKeyName;

        /// <inheritdoc />
        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
#pragma warning disable VSTHRD010, VSTHRD007 // Access it from the UI thread :(
            // The subkey is opened read-only; when it does not exist, key is null and Values stays
            // as it was.
            using (var key = this.OptionsService.RegistryKey.OpenSubKey(this.registryKeyName, false))
#pragma warning restore VSTHRD010
            {
                if (key != null)
                {
                    foreach (var valueName in key.GetValueNames())
                    {
                        // Only string registry values are loaded; other value kinds are skipped.
                        if (key.GetValue(valueName, null) is string valueText)
                        {
                            this.Values.Add(valueName, valueText);
                        }
                    }
                }
            }

            // Runs after Values is filled so it sees the stored registry contents.
            this.ReadProperties();

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public bool IsEditable { get; private set; }

        [Child]
        protected AdvisableDictionary<string, string> Values { get; private set; }

        /// <inheritdoc />
        public virtual IOptions GetEditable()
        {
            // An editable clone cannot produce a further clone.
            if (this.IsEditable)
            {
                throw new InvalidOperationException();
            }

            // The clone is created once, and later calls return the same instance.
            if (this.peer == null)
            {
                // MemberwiseClone copies fields shallowly, so the clone shares Values and Changed
                // with the original until InitializeClone replaces them.
                this.peer = (Options)this.MemberwiseClone();
                this.peer.InitializeClone(this);
            }

            return this.peer;
        }


        private void InitializeClone(Options original)
        {
            // A separate copy means edits on the clone do not reach the original before Save.
            this.Values = new AdvisableDictionary<string, string>(original.Values);
            this.IsEditable = true;
            // Drops the subscribers copied from the original, so events raised by the clone do not
            // reach the original's listeners twice.
            this.Changed = null;
            this.peer = original;
        }

        /// <inheritdoc />
        public event EventHandler Changed;

        /// <inheritdoc />
        public void Save()
        {
            if (!this.IsEditable)
            {
                throw new InvalidOperationException("Trying to save not editable options.");
            }

            // Save changes to the registry.
#pragma warning disable VSTHRD010, VSTHRD007 // Access it from UI thread :(
            var key = this.OptionsService.RegistryKey.OpenSubKey(this.registryKeyName, true)
#pragma warning restore VSTHRD010
                      ?? this.OptionsService.RegistryKey.CreateSubKey(this.registryKeyName);
            // Runs before the loop, so anything it puts into Values is written to the registry.
            this.WriteProperties();
            // If the subkey can be neither opened nor created, the registry write is skipped, but
            // the peers are still exchanged.
            if (key != null)
            {
                foreach (var item in this.Values)
                {
                    // Each entry is stored as a string value, and names absent from Values are
                    // left in the registry untouched.
                    key.SetValue(item.Key, item.Value, RegistryValueKind.String);
                }
            }

            // Exchange peers
            using (this.peer.AcquireWriteLock())
            {
                // The clone's edited dictionary becomes the original's, and the clone takes a
                // fresh copy so further edits stay separate. The original's write lock keeps its
                // readers from seeing the swap half done.
                var newPeerValues = this.Values;
                this.Values = null;
                this.peer.Values = newPeerValues;
                this.Values = new AdvisableDictionary<string, string>(this.peer.Values);
                // Refreshes the original from the values it has just received.
                this.peer.ReadProperties();

                this.RaiseChanged();
                this.peer.RaiseChanged();
            }
        }

        private void RaiseChanged()
        {
            this.Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An aspect that stores the value of a property in the Values dictionary.
        /// </summary>
        [MulticastAttributeUsage(MulticastTargets.Property, Inheritance = MulticastInheritance.Multicast, AllowMultiple = false)]
        [AspectRoleDependency(AspectDependencyAction.Order,
                              AspectDependencyPosition.After,
                              "Threading")]
        [LinesOfCodeAvoided(2)]
        internal sealed class OptionsPropertyAttribute : LocationInterceptionAspect
        {
            private object defaultValue;

            /// <inheritdoc />
            public override bool CompileTimeValidate(Reflection.LocationInfo locationInfo)
                => !locationInfo.MemberInfo.IsDefined(typeof(ImportBaseAttribute), true);

            /// <inheritdoc />
            public override void CompileTimeInitialize(Reflection.LocationInfo targetLocation, AspectInfo aspectInfo)
            {
                // All value-types must get a default value
                if (this.DefaultValue == null && targetLocation.LocationType.IsValueType)
                {
                    // For example, an int property without a DefaultValue gets 0, and a bool
                    // property gets false.
                    this.DefaultValue = this.DefaultValue ?? Activator.CreateInstance(targetLocation.LocationType);
                }
            }

            /// <inheritdoc />
            [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName
                | LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            public override void OnGetValue(LocationInterceptionArgs args)
            {
                var instance = (Options)args.Instance;
                // Entries are keyed by property name, and a missing or null entry yields
                // DefaultValue.
                if (instance.Values.TryGetValue(args.LocationName, out var text) && text != null)
                {
                    try
                    {
                        if (args.Location.LocationType.IsEnum)
                        {
                            // Enum text is matched case-insensitively.
                            args.Value = Enum.Parse(args.Location.LocationType, text, true);
                        }
                        else
                        {
                            // For example, an int property whose stored text is "abc" throws here,
                            // and the catch below returns DefaultValue.
                            args.Value = Convert.ChangeType(text, args.Location.LocationType);
                        }
                    }
                    catch
                    {
                        // Nothing to do. We will just return the default value.
                        args.Value = this.DefaultValue;
                    }
                }
                else
                {
                    args.Value = this.DefaultValue;
                }
            }

            /// <inheritdoc />
            [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.IgnoreGetLocation
                | LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName
                | LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            public override void OnSetValue(LocationInterceptionArgs args)
            {
                var instance = (Options)args.Instance;

                // Check that the instance can be edited.
                if (!instance.IsEditable)
                {
                    // Only an editable clone accepts property writes.
                    throw new InvalidOperationException();
                }

                if (!instance.Values.TryGetValue(args.LocationName, out var oldText))
                {
                    // With no stored entry, the default's text is compared instead, so setting an
                    // int property to 0 when its default is 0 reports no telemetry.
                    oldText = Convert.ToString(this.DefaultValue, CultureInfo.InvariantCulture);
                }

                // Invariant culture keeps the stored text independent of the user's locale.
                var text = Convert.ToString(args.Value, CultureInfo.InvariantCulture);
                instance.Values[args.LocationName] = text;

                // Record telemetry
                if (oldText == null || oldText != text)
                {
                    // Reports the change as "TypeName.PropertyName=value".
                    Settings.Ceip.MetricsUtilities.ReportFeatureUsage(string.Format(
                            "{0}.{1}={2}",
                            args.Instance.GetType().Name,
                            args.LocationName,
                            text));
                }
            }

            /// <summary>
            /// Set where the attribute is applied; it stays null for reference types unless set
            /// there.
            /// </summary>
            public object DefaultValue
            {
                get => this.defaultValue;
                set => this.defaultValue = value;
            }
        }
    }
}
