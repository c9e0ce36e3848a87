/*
 * Keeps a case-insensitive set of named string properties, any of which can be sealed so that
 * later writes are refused. Every write goes through TrySetValue, which creates, updates or
 * removes an entry; SetValue and the indexer setter turn a refusal into an exception. Seal can run
 * before a value exists, which leaves a null-valued placeholder that readers treat as absent. The
 * Merge overloads copy entries from another collection or from a plain dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    [Serializable]
    public sealed class PropertyCollection
    {
        /// <summary>
        /// Keys compare ordinally and ignore case, so "Config" and "CONFIG" are the same property.
        /// </summary>
        readonly Dictionary<string, ProjectProperty> dictionary = 
            new Dictionary<string,ProjectProperty>(20, StringComparer.OrdinalIgnoreCase);

        public string this[string key]
        {
            get
            {
                // Both a missing key and a sealed placeholder come back as null here.
                ProjectProperty property = this.GetProperty(key);
                return property == null ? (string)null : property.Value;
            }
            set { this.SetValue(key, value, null, false); }
        }

        [Obfuscation(Exclude = true)]
        internal ProjectProperty GetProperty(string key)
        {
            ProjectProperty property;
            this.dictionary.TryGetValue(key, out property);

            // Hides the null-valued entries that Seal creates for names that have no value yet.
            if (property != null && property.Value == null)
                return null;

            return property;
        }

      
        public void SetValue
        (string propertyName,
         string value,
         MessageLocation messageLocation = null,
         bool isExpression = false)
        {
            // This is the throwing form of TrySetValue; the indexer setter uses it too.
            if (!TrySetValue(propertyName, value, messageLocation, isExpression))
            {
                throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Cannot set property '{0}' because it is sealed.", propertyName ));
            }
        }

   

        public bool TrySetValue(string propertyName, string value, MessageLocation messageLocation = null, bool isExpression = false)
        {
            CoreTrace.ProjectLoader?.WriteLine("Setting the property {{{0}}}={{{1}}}.",
                                                 propertyName, value);

            ProjectProperty property;
            // A new name is stored even when value is null, so the entry exists but reads as
            // absent.
            if (!this.dictionary.TryGetValue(propertyName, out property))
            {
                property = new ProjectProperty(propertyName)
                {
                    Value = value,
                    IsExpression = isExpression,
                    MessageLocation = messageLocation,
                };
                this.dictionary[propertyName] = property;
            }
            else
            {
                // The sealed check runs before the null check, so a sealed entry can't be removed
                // either.
                if (property.IsSealed)
                    return false;

                // For an existing entry, a null value deletes the key instead of storing null.
                if (value == null)
                {
                    this.dictionary.Remove(propertyName);
                }
                else
                {
                    // Only Value and IsExpression change; MessageLocation keeps what was recorded
                    // when the entry was created.
                    property.Value = value;
                    property.IsExpression = isExpression;
                }
            }

            return true;
        }


        public void Seal(string propertyName )
        {
            ProjectProperty property;
            // If the name is unknown, a null-valued entry is added first, so a later TrySetValue
            // for that name returns false.
            if (!this.dictionary.TryGetValue(propertyName, out property))
            {
                property = new ProjectProperty(propertyName)
                {
                    Value = null,
                };
                this.dictionary[propertyName] = property;
            }

            property.IsSealed = true;
        }

        public void Merge(PropertyCollection properties)
        {
            // A null source merges nothing.
            if (properties != null)
            {
                foreach (KeyValuePair<string, ProjectProperty> pair in properties.dictionary)
                {
                    CoreTrace.ProjectLoader?.WriteLine("Importing the property {{{0}}}={{{1}}}.",
                                                         pair.Key, pair.Value);

                    // A key that this collection already sealed is skipped.
                    this.TrySetValue(pair.Key, pair.Value.Value, pair.Value.MessageLocation, pair.Value.IsExpression);
                    // Sealing after setting lets the sealed source value land first; sealing
                    // before would make the set fail.
                    if (pair.Value.IsSealed)
                        this.Seal(pair.Key);
                }
            }
        }

        public void Merge(IDictionary<string, string> properties)
        {
            if (properties != null)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    CoreTrace.ProjectLoader?.WriteLine("Importing the property {{{0}}}={{{1}}}.",
                                                         pair.Key, pair.Value);

                    // Unlike the other overload, this one goes through SetValue, so a key already
                    // sealed here throws InvalidOperationException instead of being skipped.
                    this.SetValue(pair.Key, pair.Value);
                }
            }
        }

    }

    [Obfuscation(Exclude = true)]
    internal class ProjectProperty
    {
        internal ProjectProperty(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
        public MessageLocation MessageLocation { get; set; }
        public bool IsSealed { get; internal set; }
        /// <summary>
        /// A null Value marks an entry created by Seal without a value.
        /// </summary>
        public string Value { get; internal set; }
        public bool IsExpression { get; internal set; }
    }
}
