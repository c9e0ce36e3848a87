/*
 * Base for declarations that belong to a module: it holds the owning module and the domain, and
 * copies both from another element when initialized from it. Translation to a module succeeds only
 * when that module is the declaration's own, in which case the declaration itself is returned.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace PostSharp.Sdk.CodeModel
{
    public abstract class Declaration : Element, IDeclaration, IElement, IModuleElement
    {
        private ModuleDeclaration module;
        private Domain domain;

        protected Declaration()
        {
        }

        [Browsable(false)]
        public ModuleDeclaration Module
        {
            get { return this.module; }
            protected set { this.module = value; }
        }

        [Browsable(false)]
        public virtual IAssembly DeclaringAssembly
        {
            // Null when no module is set; otherwise the owning module's assembly.
            get { return this.Module != null ? this.Module.Assembly : null; }
        }

        internal override Domain GetDomain()
        {
            return this.domain;
        }

        IModuleElement IModuleElement.Translate(ModuleDeclaration module)
        {
            return Translate(module);
        }

        internal virtual IModuleElement Translate(ModuleDeclaration module)
        {
            // Any module other than the owning one throws NotSupportedException naming the runtime
            // type; when both are null the declaration is returned unchanged.
            if ( this.Module != module )
                throw new NotSupportedException( string.Format( "Translate not supported on {0}.", this.GetType().Name ) );

            return this;
        }

        internal override void InitializeFromElement(Element other, string affectationPath, bool keepOriginal)
        {
            Declaration otherDeclaration = other as Declaration;
            // Module is copied only when the source is also a Declaration, while the domain is
            // copied from any element through its Domain property.
            if (otherDeclaration != null)
            {
                this.Module = otherDeclaration.Module;
            }

            this.domain = other.Domain;
            base.InitializeFromElement(other, affectationPath, keepOriginal);
        }

        /// <summary>
        /// The compiler drops calls to this method unless the ASSERT symbol is defined.
        /// </summary>
        [Conditional( "ASSERT" )]
        internal void ValidateModuleElement( IModuleElement moduleDeclarationBase )
        {
        }
    }
}
