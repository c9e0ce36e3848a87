using System;
using System.Collections.Generic;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Named string values and nested bags into which an <see cref="IStateBagSerializable"/> object writes its state.
    /// </summary>
    [Obsolete]
    public sealed class StateBag
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>( StringComparer.Ordinal );
        private readonly Dictionary<string, StateBag> bags = new Dictionary<string, StateBag>( StringComparer.Ordinal );

        public string this[ string name ]
        {
            get => this.values.TryGetValue( name, out string value ) ? value : null;
            set => this.values[name] = value;
        }

        /// <summary>
        /// Creates the nested bag <paramref name="name"/>.
        /// </summary>
        public StateBag CreateBag( string name )
        {
            StateBag bag = new StateBag();
            this.bags.Add( name, bag );
            return bag;
        }

        /// <summary>
        /// Gets the nested bag <paramref name="name"/>, or <c>null</c>.
        /// </summary>
        public StateBag GetBag( string name ) => this.bags.TryGetValue( name, out StateBag bag ) ? bag : null;
    }
}
