using PostSharp.Sdk.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Base class for any metamodel object that has a name.
    /// </summary>
    [DebuggerDisplay("{GetType().Name}: {ToString()}")]
    public abstract class NamedMetadataDeclaration : MetadataDeclaration, INamedMetadataDeclaration
    {
        /// <summary>
        /// Backing store for Name; OriginalName is kept separately and is set only once.
        /// </summary>
        private string name;

        internal NamedMetadataDeclaration()
        {
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <remarks><para>Gets the name of the declaration as it will be encoded into the
        /// element's metadata. This property can be changed, which will change the
        /// generated assembly.</para></remarks>
        [ReadOnly(true)]
        public virtual string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                string oldValue = this.name;
                this.name = value;

                // The first non-null name assigned becomes OriginalName. Later renames change only
                // Name, so the source name stays available for display.
                if (this.OriginalName == null)
                {
                    this.OriginalName = value;
                }

                // Raised on every set, even when the value is unchanged; Ordinal below notifies
                // only on a real change.
                this.OnPropertyChanged(nameof(this.Name), oldValue, value);
            }
        }

        /// <summary>
        /// Gets the name of the element as it is defined in source code, i.e. before the application of any transformation.
        /// </summary>
        public string OriginalName { get; private set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PostSharp.Sdk.CodeModel.NamedMetadataDeclaration"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PostSharp.Sdk.CodeModel.NamedMetadataDeclaration"/>.</returns>
        public override string ToString()
        {
            // Declarations that can write a reflection name use the XmlDoc form; others fall back
            // to "TypeName name", e.g. a class Foo named bar gives "Foo bar".
            if (this is IWriteReflectionName writeReflectionName)
            {
                return writeReflectionName.GetReflectionName(ReflectionNameOptions.XmlDoc);
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} {1}", this.GetType().Name, this.name);
            }
        }
    }

    /// <summary>
    /// Base class for any metamodel object that has a name and a position in a collection.
    /// </summary>
    public abstract class NamedPositionedMetadataDeclaration : NamedMetadataDeclaration, IPositioned
    {
        /// <summary>
        /// Starts at int.MaxValue until an ordinal is assigned.
        /// </summary>
        private int ordinal = int.MaxValue;

        internal NamedPositionedMetadataDeclaration()
        {
        }

        /// <summary>
        /// Gets or sets the ordinal.
        /// </summary>
        [ReadOnly(true)]
        public int Ordinal
        {
            get
            {
                return this.ordinal;
            }
            set
            {
                int oldValue = this.ordinal;
                if (value != this.ordinal)
                {
                    this.ordinal = value;
                    this.OnPropertyChanged(nameof(this.Ordinal), oldValue, value);
                }
            }
        }
    }
}
