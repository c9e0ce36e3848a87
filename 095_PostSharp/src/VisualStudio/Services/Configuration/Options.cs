using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using LocationInfo = PostSharp.Reflection.LocationInfo;
using Microsoft.Win32;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Base class for property bags. A property bag refers to a <see cref="IOptionsService"/>, which provides access to a
    /// shared registry key, and provides a <see cref="Save"/> method that saves whatever the derived class wants to save
    /// in this registry key. The derived class specifies this where to save using the <see cref="OptionsPropertyAttribute"/>.
    /// </summary>
    [Synchronized]
    internal abstract class Options : IOptions
    {
        [Reference] private readonly IOptionsService optionsService;
        [Reference] private Options peer;
        private readonly string registryKeyName;

        protected Options(IOptionsService optionsService, string registryKeyName)
        {
            this.registryKeyName = registryKeyName;
            this.optionsService = optionsService;
            this.Values = new AdvisableDictionary<string, string>();

            var registryKey = optionsService.RegistryKey.OpenSubKey(registryKeyName, false);
            if (registryKey != null)
            {
                foreach (var valueName in registryKey.GetValueNames())
                {
                    var value = registryKey.GetValue(valueName, null) as string;
                    if (value != null)
                        this.Values.Add(valueName, value);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is editable, that is, whether it can be saved.
        /// </summary>
        public bool IsEditable { get; private set; }

        /// <summary>
        /// Gets the dictionary of values.
        /// </summary>
        [Child]
        protected AdvisableDictionary<string, string> Values { get; private set; }

        /// <summary>
        /// Gets the options service.
        /// </summary>
        protected IOptionsService OptionsService
        {
            get { return this.optionsService; }
        }

        /// <summary>
        /// Returns the value of the <see cref="IOptions.IsEditable"/> property, or a copy of this instance
        /// that is so.
        /// </summary>
        /// <returns>An <see cref="IOptions"/> object for which the <see cref="IOptions.IsEditable"/> property is <c>true</c>.
        /// Returns the current object if it is editable, or a copy of this instance if it is not.</returns>
        public virtual IOptions GetEditable()
        {
            if (this.IsEditable)
                throw new InvalidOperationException();

            if (peer == null)
            {
                this.peer = (Options) this.MemberwiseClone();
                this.peer.InitializeClone(this);
            }

            return peer;
        }

        private void InitializeClone(Options original)
        {
            this.Values = new AdvisableDictionary<string, string>(original.Values);
            this.IsEditable = true;
            this.Changed = null;
            this.peer = original;
        }

        /// <summary>
        /// Saves the values in the registry.
        /// </summary>
        public void Save()
        {
            if (!this.IsEditable)
                throw new InvalidOperationException("Trying to save not editable options.");

            var registryKey = optionsService.RegistryKey.OpenSubKey(this.registryKeyName, true) ??
                              optionsService.RegistryKey.CreateSubKey(this.registryKeyName);

            if (registryKey != null)
            {
                foreach (var pair in this.Values)
                {
                    registryKey.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
                }
            }

            using (this.peer.AcquireAccess(ObjectAccessLevel.Write))
            {
                var temp = this.Values;
                this.Values = null; // this frees the parent, so its children can be safely replaced
                this.peer.Values = temp;
                this.Values = new AdvisableDictionary<string, string>(this.peer.Values);
                
                this.RaiseChanged();
                this.peer.RaiseChanged();
            }
        }

        /// <summary>
        /// Occurs when another instance of the same class saved their changes. This implies that the
        /// properties have changed.
        /// </summary>
        public event EventHandler Changed;

        private void RaiseChanged()
        {
            var handler = this.Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Attribute that decorates a property of a <see cref="Options"/>-derived class
        /// and defines how it relates to a key in the registry.
        /// </summary>
        [MulticastAttributeUsage(MulticastTargets.Property, Inheritance = MulticastInheritance.Multicast, AllowMultiple = false)]   
        [Serializable, LinesOfCodeAvoided(2)]
        [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Threading")]
        internal sealed class OptionsPropertyAttribute : LocationInterceptionAspect
        {
            public override void CompileTimeInitialize(LocationInfo targetLocation, AspectInfo aspectInfo)
            {
                if (this.DefaultValue == null && targetLocation.LocationType.IsValueType)
                {
                    this.DefaultValue = this.DefaultValue ?? Activator.CreateInstance(targetLocation.LocationType);
                }
            }

            [LocationInterceptionAdviceOptimization(
                LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
            public override void OnGetValue(LocationInterceptionArgs args)
            {
                string value;
                if (((Options) args.Instance).Values.TryGetValue(args.LocationName, out value) && value != null)
                {
                    try
                    {
                        if (args.Location.LocationType.IsEnum)
                        {
                            args.Value = Enum.Parse(args.Location.LocationType, value, true);
                        }
                        else
                        {
                            args.Value = Convert.ChangeType(value, args.Location.LocationType);
                        }
                    }
                    catch
                    {
                        // Ignore conversion errors.
                    }
                }
                else
                {
                    args.Value = this.DefaultValue;
                }
            }

            [LocationInterceptionAdviceOptimization(
                LocationInterceptionAdviceOptimizations.IgnoreGetLocation |
                LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
            public override void OnSetValue(LocationInterceptionArgs args)
            {
                Options options = ((Options) args.Instance);
                if (!options.IsEditable)
                    throw new InvalidOperationException();

                string oldValue;
                if (!options.Values.TryGetValue(args.LocationName, out oldValue))
                {
                    oldValue = Convert.ToString(DefaultValue, CultureInfo.InvariantCulture);
                }

                string value = Convert.ToString(args.Value, CultureInfo.InvariantCulture);
                options.Values[args.LocationName] = value;
                if (oldValue == null || oldValue != value)
                {
                    var metricName = $"{args.Instance.GetType().Name}.{args.LocationName}={value}";
                    MetricsUtilities.ReportFeatureUsage(metricName);
                }
            }

            [Reference] public object DefaultValue { get; set; }
        }
    }
}
