/*
 * Options values live as strings in a dictionary keyed by property name, loaded from a registry
 * subkey when an instance is built. Properties marked with the nested aspect convert these strings
 * when read and store new strings when set, which is allowed only on an editable instance.
 * GetEditable pairs a read-only instance with one editable clone through the peer field. Save
 * writes the clone's strings to the registry, hands its dictionary to the read-only peer, and
 * raises Changed on both. Callers must get the editable copy before setting properties or saving.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings.Ceip;
using System;
using System.Globalization;
using Microsoft.Win32;

namespace PostSharp.VisualStudio.Services.Configuration
{

    [Synchronized]
    internal abstract class Options : IOptions
    {
        [Reference] private readonly IOptionsService optionsService;
        /// <summary>
        /// Links the read-only instance to its editable clone and back; null until GetEditable runs
        /// on the original.
        /// </summary>
        [Reference] private Options peer;
        private readonly string registryKeyName;
        private bool isEditable;
        [Child]
        private AdvisableDictionary<string, string> values;
        private EventHandler changed;

        protected Options(IOptionsService optionsService, string registryKeyName)
        {
            this.registryKeyName = registryKeyName;
            this.optionsService = optionsService;
            this.Values = new AdvisableDictionary<string, string>();

            // Opened read-only; a missing subkey leaves the dictionary empty, so every property
            // falls back to its default.
            var key = optionsService.RegistryKey.OpenSubKey(registryKeyName, false);
            if (key != null)
            {
                foreach (var valueName in key.GetValueNames())
                {
                    var valueString = key.GetValue(valueName, null) as string;
                    // Registry values that are not strings, such as DWORDs, are skipped.
                    if (valueString != null)
                    {
                        this.Values.Add(valueName, valueString);
                    }
                }
            }
        }

        public bool IsEditable { get => this.isEditable; private set => this.isEditable = value; }
        protected AdvisableDictionary<string, string> Values { get => this.values; private set => this.values = value; }
        protected IOptionsService OptionsService { get => this.optionsService; }

        public virtual IOptions GetEditable()
        {
            // An editable instance cannot produce another editable one.
            if (this.IsEditable) throw new InvalidOperationException();
            // The clone is made once and reused, so repeated calls return the same editable object
            // along with any unsaved edits.
            if (this.peer == null)
            {
                // Make a copy as the editable version.
                this.peer = (Options) this.MemberwiseClone();
                this.peer.InitializeClone(this);
            }

            return this.peer;
        }

        private void InitializeClone(Options original)
        {
            // MemberwiseClone shares the dictionary; a separate copy keeps edits out of the
            // original until Save.
            this.Values = new AdvisableDictionary<string, string>(original.Values);
            this.IsEditable = true;

            // The copied delegate would otherwise keep the original's subscribers attached to the
            // clone's event.
            this.changed = null;

            // Many members are cloned directly from the original instance:
            //      optionsService
            //      registryKeyName
            this.peer = original;
        }

        public event EventHandler Changed
        {
            add => this.changed += value;
            remove => this.changed -= value;
        }

        public void Save()
        {
            if (!this.IsEditable)
            {
                throw new InvalidOperationException("Trying to save not editable options.");
            }

            // Opened writable, or created when absent. Values are only added or overwritten, so
            // names missing from the dictionary stay in the registry.
            var key = this.OptionsService.RegistryKey.OpenSubKey(this.registryKeyName, true) ??
                this.OptionsService.RegistryKey.CreateSubKey(this.registryKeyName);
            if (key != null)
            {
                foreach (var configurationValue in this.Values)
                {
                    key.SetValue(
                        configurationValue.Key,
                        configurationValue.Value,
                        RegistryValueKind.String);
                }
            }

            // Swap contexts.
            using (this.peer.WithWriteAccess())
            {
                // The peer is a separate synchronized object, so replacing its dictionary requires
                // its write access.
                var temp = this.Values;
                // Clearing the field first detaches the child dictionary from this instance, so it
                // can become the peer's child.
                this.Values = null;
                this.peer.Values = temp;
                // The editable copy gets a fresh copy of the saved values and stays usable for
                // further edits.
                this.Values = new AdvisableDictionary<string, string>(peer.Values);

                // Both instances raise Changed, so listeners on either one see the save.
                this.RaiseChanged();
                this.peer.RaiseChanged();
            }
        }

        private void RaiseChanged()
        {
            this.changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Backs a property with the string stored in Values under the property's name. It is
        /// applied to properties of derived classes and ordered before the threading aspect.
        /// </summary>
        [Serializable]
        [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "Threading")]
        [MulticastAttributeUsage(MulticastTargets.Property, Inheritance = MulticastInheritance.Multicast, AllowMultiple = false)]
        [LinesOfCodeAvoided(2)]
        internal sealed class OptionsPropertyAttribute : LocationInterceptionAspect
        {
            [Reference]
            public object DefaultValue { get; set; }

            public override void CompileTimeInitialize(LocationInfo targetLocation, AspectInfo aspectInfo)
            {
                if (this.DefaultValue == null &&
                    targetLocation.LocationType.IsValueType)
                {
                    // For example, an int property with no default gets 0 and a bool gets false;
                    // reference types keep null.
                    this.DefaultValue = this.DefaultValue ??
                                        Activator.CreateInstance(targetLocation.LocationType);
                }
            }

            public override void OnGetValue(LocationInterceptionArgs args)
            {
                string valueString;
                if (((Options)args.Instance).Values.TryGetValue(args.LocationName, out valueString) &&
                    valueString != null)
                {
                    try
                    {
                        // Enum names match case-insensitively, so "verbose" parses as a Verbose
                        // member. Other types use the invariant culture, so "1.5" means the same
                        // on any machine.
                        if (args.Location.LocationType.IsEnum)
                        {
                            args.Value = Enum.Parse(args.Location.LocationType, valueString, true);
                        }
                        else
                        {
                            args.Value = Convert.ChangeType(valueString, args.Location.LocationType, CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                        // A string that cannot be converted, such as "abc" for an int, yields the
                        // default instead of throwing.
                        args.Value = this.DefaultValue;
                    }
                }
                else
                {
                    args.Value = this.DefaultValue;
                }
            }

            public override void OnSetValue(LocationInterceptionArgs args)
            {
                var options = (Options)args.Instance;
                // Setters work only on the copy returned by GetEditable.
                if (!options.IsEditable) throw new InvalidOperationException();

                string oldValueString;
                if (!options.Values.TryGetValue(args.LocationName, out oldValueString))
                {
                    // An unset property is compared against its default as a string, so setting it
                    // to the default value is not reported.
                    oldValueString = Convert.ToString(this.DefaultValue, CultureInfo.InvariantCulture);
                }

                string valueToSave = Convert.ToString(args.Value, CultureInfo.InvariantCulture);

                options.Values[args.LocationName] = valueToSave;

                if (oldValueString == null || oldValueString != valueToSave)
                {
                    // Reports the new setting as TypeName.Property=value only when the stored
                    // string changes.
                    MetricsUtilities.ReportFeatureUsage(string.Format(
                        "{0}.{1}={2}",
                        args.Instance.GetType().Name,
                        args.LocationName,
                        valueToSave));
                }
            }
        }
    }
}
