/*
 * Keeps a set of named on/off flags that converts to and from a comma-separated string. A sealed
 * subclass loads that string from a per-user registry value and saves it back.
 */
#pragma warning disable 0162

using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.Win32;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Licensing
{
    [ReaderWriterSynchronized]
    public class FeatureSet : AdvisableDictionary<string, bool>
    {
        /// <summary>
        /// Every item starts unselected, so the constructor's list defines the initial keys.
        /// </summary>
        protected FeatureSet( params string[] items )
        {
            foreach ( var item in items )
                this.Add( item, false );
        }

        /// <summary>
        /// Only sets the listed names to true and never clears flags that are already set. Names
        /// are not trimmed, so "A, B" gives the key " B".
        /// </summary>
        public void FromString( [NotNull] string s )
        {
            if ( !string.IsNullOrEmpty( s ) )
            {
                foreach ( var flag in s.Split( ',' ) )
                    this[flag] = true;
            }
        }

        /// <summary>
        /// For example, {A=true, B=false, C=true} gives "A,C", which FromString reads back. With
        /// nothing selected, the result is "".
        /// </summary>
        public override string ToString()
        {
            var selectedItems = this.GetSelectedItems().ToList();

            if ( selectedItems.Any() )
                return selectedItems.Aggregate( ( l, r ) => l + "," + r );
            else
                return "";
        }

        public IEnumerable<string> GetSelectedItems()
        {
            return this.Where( pair => pair.Value ).Select( pair => pair.Key );
        }

        public bool AnySelected()
        {
            return this.Values.Any( value => value );
        }

        public IDictionary<string, bool> Items { get { return this; } }
    }

    [ReaderWriterSynchronized]
    public sealed class AreasOfInterestSet : FeatureSet
    {
        /// <summary>
        /// If the value is missing or reading it throws, the current flags stay as they are.
        /// </summary>
        public void Load()
        {
            try
            {
                var areasOfInterest =
                    Registry.GetValue( @"HKEY_CURRENT_USER\SOFTWARE\BrineMex\PostSharp 3", "AreasOfInterest", null ) as string;
                if ( areasOfInterest != null )
                    this.FromString( areasOfInterest );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the same comma-separated form that Load reads. Unlike Load, it does not catch
        /// exceptions.
        /// </summary>
        public void Save()
        {
            Registry.SetValue( @"HKEY_CURRENT_USER\SOFTWARE\BrineMex\PostSharp 3", "AreasOfInterest", this.ToString() );
        }
    }
}
