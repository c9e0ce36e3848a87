/*
 * Serves as the base for code-model declarations, which find their module and domain either from
 * values cached when attached to a parent or by walking up the parent chain. OnAttaching copies
 * the parent's module and domain before running the base attach logic. Translation to another
 * module is refused unless the target is the current module.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace PostSharp.Sdk.CodeModel
{
    public abstract class Declaration : Element, IDeclaration, ICustomDebuggingInformationOwner
    {
        private Domain domain;
        /// <summary>
        /// Without a set module, asks the parent recursively; a parent that is not a Declaration
        /// yields null.
        /// </summary>
        [Browsable(false)]
        public ModuleDeclaration Module { get => this.module ?? (this.Parent as Declaration)?.Module; protected set => this.module = value; }

        private ModuleDeclaration module;

        [Browsable(false)]
        public virtual IAssembly DeclaringAssembly => Module?.Assembly;

        internal override Domain GetDomain()
        {
            return this.domain ?? this.Parent?.Domain;
        }

        IModuleElement IModuleElement.Translate(ModuleDeclaration targetModule)
        {
            return this.TranslateImpl(targetModule);
        }

        internal virtual IModuleElement TranslateImpl(ModuleDeclaration targetModule)
        {
            // Only identity translation works: the same module returns this, any other throws.
            if (this.Module != targetModule)
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                    "Translate not supported on {0}.", GetType().Name));
            }

            return this;
        }

        internal override void OnAttaching(Element parent, string role, bool moving)
        {
            Declaration declaration = parent as Declaration;
            if (declaration != null)
            {
                this.Module = declaration.Module;
            }

            // Cached so GetDomain needn't consult the parent.
            this.domain = parent.Domain;

            base.OnAttaching(parent, role, moving);
        }

        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

        [Conditional("ASSERT")]
        internal void CheckSameModule(IModuleElement moduleElement)
        {
        }
    }
}
