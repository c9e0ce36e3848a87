/*
 * Adds a settable name to metadata declarations, remembering the first non-null name assigned as
 * the original name and reporting every assignment through OnPropertyChanged.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace PostSharp.Sdk.CodeModel
{
    [DebuggerDisplay("{GetType().Name}: {ToString()}")]
    public abstract class NamedMetadataDeclaration : MetadataDeclaration, INamedMetadataDeclaration
    {
        private string name;
        private string originalName;

        internal NamedMetadataDeclaration()
        {
        }

        [ReadOnly( true )]
        public virtual string Name
        {
            get { return this.name; }
            set
            {
                string oldValue = this.name;
                this.name = value;
                // OriginalName is fixed by the first non-null assignment: setting "A" then "B"
                // leaves OriginalName "A", while assigning null while it is still null keeps it
                // null.
                if ( this.OriginalName == null )
                    this.OriginalName = value;
                // Raised on every assignment, even when the new value equals the old one.
                this.OnPropertyChanged( "Name", oldValue, value );
            }
        }

        public string OriginalName
        {
            get { return this.originalName; }
            private set { this.originalName = value; }
        }

        public override string ToString()
        {
            IWriteReflectionName writeReflectionNameDeclaration = this as IWriteReflectionName;
            if (writeReflectionNameDeclaration != null)
                return writeReflectionNameDeclaration.GetReflectionName(ReflectionNameOptions.XmlDoc);


            // The fallback shows the runtime type name and the current name, where the base shows
            // the metadata token instead.
            return string.Format( "{0} {1}", this.GetType().Name, this.name );
        }
    }
}
