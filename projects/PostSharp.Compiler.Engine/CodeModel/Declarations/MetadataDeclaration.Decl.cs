using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    // The rest of 016's MetadataDeclaration: the custom-attribute collection and the reaction to a new token.
    public abstract partial class MetadataDeclaration
    {
        private CustomAttributeDeclarationCollection customAttributes;

        /// <summary>
        /// Gets the name of a named declaration (type, member, parameter, generic parameter, assembly, module), or
        /// <c>null</c> for a declaration that has none.
        /// </summary>
        public string Name => (this as PostSharp.Sdk.Collections.INamed)?.Name;

        /// <summary>
        /// Files the declaration under its new token in the module's token map (when the token changes outside the
        /// map's own numbering).
        /// </summary>
        internal virtual void OnMetadataTokenChanged( bool clearTokenMap )
        {
            if ( clearTokenMap && !this.MetadataToken.IsNull && this.Module != null && this.Module != this )
                this.Module.Tables.AddReadDeclaration( this );
        }
    }
}
