/*
 * Base for declarations that carry a metadata token: it tracks the token, custom attributes,
 * original and transient state, and disposal, and keeps the module's declaration index in step. On
 * attach to a module while it has no token, it registers with the index as transient or strongly
 * referenced according to its flag. On detach with a token it is removed from the index unless
 * parent references are being cleared. Tags live in per-module tables keyed by the declaration, so
 * Module must be set before GetTag or SetTag. The type cannot initialize unless the license
 * manager is initialized.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.CodeModel
{
    public abstract partial class MetadataDeclaration : Declaration, IMetadataDeclaration, IDeclaration, IElement, IModuleElement, ITaggable, IDisposable
    {
        /// <summary>
        /// Runs once before the type is first used; the SystemException surfaces as a
        /// TypeInitializationException and leaves the type unusable for the rest of the process.
        /// </summary>
        static MetadataDeclaration()
        {
            if (!LocalUserLicenseManager.IsInitialized)
            {
                throw new SystemException("The license manager is not properly initialized.");
            }
        }

        private MetadataToken metadataToken;
        private bool isTransient;
        private bool isOriginal;

        public bool IsOriginal
        {
            get { return this.isOriginal; }
            internal set { this.isOriginal = value; }
        }

        private MetadataDeclaration originalDeclaration;

        public MetadataDeclaration OriginalDeclaration
        {
            get { return this.originalDeclaration; }
            set { this.originalDeclaration = value; }
        }

        public abstract IType ParentType { get; }

        public abstract IMember ParentMember { get; }        

        public abstract TokenType GetTokenType();

        internal MetadataDeclaration()
        {
            // A new declaration starts with the null token, so OnAttaching will register it with
            // the module's declaration index.
            this.metadataToken = MetadataToken.Null;
            this.customAttributes = new CustomAttributeDeclarationCollection( this, "customAttributes" ); ;
        }

        [ReadOnly(true)]
        public MetadataToken MetadataToken
        {
            get { return this.metadataToken; }
            internal set
            {
                // Assigning the same token does nothing; a different one goes through
                // SetMetadataTokenCore with clearTokenMap set to true.
                if ( this.metadataToken != value )
                {
                    this.SetMetadataTokenCore( value, true );
                }
            }
        }

        /// <summary>
        /// Stores the token, then calls OnMetadataTokenChanged with clearTokenMap unchanged; unlike
        /// the setter, it runs even when the token is equal.
        /// </summary>
        internal void SetMetadataTokenCore( MetadataToken token, bool clearTokenMap )
        {
            this.metadataToken = token;
            this.OnMetadataTokenChanged( clearTokenMap );
        }

        [Browsable(false)]
        public CustomAttributeDeclarationCollection CustomAttributes
        {
            get { return this.customAttributes; }
        }

        object IMetadataDeclaration.GetReflectionObject(Type[] genericMethodParameters, Type[] genericMethodArguments,
                                                        BindingOptions bindingOptions)
        {
            return this.GetReflectionObjectImpl(genericMethodParameters, genericMethodArguments, bindingOptions);
        }

        internal abstract object GetReflectionObjectImpl(Type[] genericMethodParameters, Type[] genericMethodArguments,
                                             BindingOptions bindingOptions);

        /// <summary>
        /// Reads this declaration's entry in the module's table for tagId and casts it to T; Module
        /// must be set.
        /// </summary>
        public T GetTag<T>(TagId tagId)
        {
            ModuleDeclaration module = this.Module;
            return (T) module.GetCustomTags( tagId )[this];
        }

        /// <summary>
        /// Writes into the same per-module table that GetTag reads.
        /// </summary>
        public void SetTag<T>(TagId tagId, T value)
        {
            ModuleDeclaration module = this.Module;
            module.GetCustomTags( tagId )[this] = value;
        }

        [SpecialName]
        internal bool IsWeaklyReferenced()
        {
            return this.isTransient;
        }

        [SpecialName]
        internal void SetWeaklyReferenced(bool value)
        {
            // When the flag changes on a declaration that already has a token, only a transient
            // one may change: it becomes strong and is first passed to RemoveTransientDeclaration.
            // A strong declaration with a token throws InvalidOperationException. Without a token,
            // only the flag changes.
            if (this.isTransient != value)
            {
                if (!this.metadataToken.IsNull)
                {
                    if ( !this.isTransient )
                        throw new InvalidOperationException();

                    this.Module.GetDeclarationIndex().RemoveTransientDeclaration( this );
                }
                
                this.isTransient = value;
            }
        }

        internal override void OnAttaching(Element other, string affectationPath, bool keepOriginal)
        {
            base.OnAttaching(other, affectationPath, keepOriginal);

            // Only declarations without a token are registered here.
            if ( !this.metadataToken.IsNull )
                return;

            ModuleDeclaration module = this.Module;
            // There is nothing to index without a module, or when this declaration is the module
            // itself.
            if ( module == null || this == module )
                return;
         
            // The isTransient flag selects AddTransientDeclaration or
            // AddStronglyReferencedDeclaration.
            if ( this.isTransient )
            {
                module.GetDeclarationIndex().AddTransientDeclaration( this );
            }
            else
            {
                module.GetDeclarationIndex().AddStronglyReferencedDeclaration( this );
            }
        }

        internal override void OnDetached( bool clearParentRefs )
        {
            // Removal from the index needs a token, happens only when clearParentRefs is false,
            // and runs before base.OnDetached.
            if ( !this.metadataToken.IsNull && !clearParentRefs )
                this.Module.GetDeclarationIndex().RemoveDeclaration( this );

            base.OnDetached( clearParentRefs );
        }

        private bool isDisposed;

        [Browsable(false)]
        public bool IsDisposed
        {
            get { return this.isDisposed; }
            private set { this.isDisposed = value; }
        }

        /// <summary>
        /// The compiler drops calls unless ASSERT is defined; after Dispose, a call then throws
        /// ObjectDisposedException with the runtime type's full name.
        /// </summary>
        [Conditional("ASSERT")]
        internal void AssertNotDisposed()
        {
            if (this.isDisposed == true) throw new ObjectDisposedException(this.GetType().FullName);
        }

        /// <summary>
        /// An override that skips the base call leaves the custom attribute collection undisposed;
        /// with disposing false, nothing is released here.
        /// </summary>
        internal virtual void DisposeCore( bool disposing )
        {
            if ( disposing )
                this.customAttributes.Dispose();
        }

        /// <summary>
        /// DisposeCore runs at most once per successful dispose; the flag is set after it, so if
        /// DisposeCore throws, a later Dispose call tries again.
        /// </summary>
        public void Dispose()
        {
            if (!this.isDisposed)
            {
                this.DisposeCore( true );
                this.isDisposed = true;
            }
        }

        /// <summary>
        /// Lets a declaration be passed wherever a MessageLocation is expected, through
        /// MessageLocation.Of.
        /// </summary>
        public static implicit operator MessageLocation( MetadataDeclaration declaration )
        {
            return MessageLocation.Of( declaration );
        }

        public override string ToString()
        {
            IWriteReflectionName writeReflectionNameDeclaration = this as IWriteReflectionName;
            // Declarations implementing IWriteReflectionName print their XmlDoc-style reflection
            // name; others print their type name and token.
            if (writeReflectionNameDeclaration != null)
                return writeReflectionNameDeclaration.GetReflectionName(ReflectionNameOptions.XmlDoc);

            return string.Format( "{0} {1}", this.GetType().Name, this.metadataToken );
        }
    }
}
