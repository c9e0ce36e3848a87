using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A custom attribute on a declaration: its constructor and its arguments. An attribute read from a file keeps its
    /// value blob; the arguments are decoded from it when first asked for.
    /// </summary>
    public sealed partial class CustomAttributeDeclaration : MetadataDeclaration, IAnnotationValue, IAnnotationInstance, ICloneableModuleElement
    {
        private MemberValuePairCollection constructorArguments;
        private MemberValuePairCollection namedArguments;

        public CustomAttributeDeclaration()
        {
        }

        public CustomAttributeDeclaration( IMethod constructor )
        {
            this.Constructor = constructor;
            this.constructorArguments = new MemberValuePairCollection();
            this.namedArguments = new MemberValuePairCollection();
        }

        /// <summary>
        /// Gets or sets the constructor of the attribute (a method definition or reference).
        /// </summary>
        public IMethod Constructor { get; set; }

        /// <summary>
        /// Gets the value blob the attribute was read with (<c>null</c> for an attribute made in the code model).
        /// </summary>
        public byte[] Blob { get; internal set; }

        /// <summary>
        /// Gets the arguments of the constructor, in order.
        /// </summary>
        public MemberValuePairCollection ConstructorArguments
        {
            get
            {
                this.EnsureArguments();
                return this.constructorArguments;
            }
        }

        /// <summary>
        /// Gets the fields and properties set by the attribute.
        /// </summary>
        public MemberValuePairCollection NamedArguments
        {
            get
            {
                this.EnsureArguments();
                return this.namedArguments;
            }
        }

        private void EnsureArguments()
        {
            if ( this.constructorArguments != null )
                return;

            MemberValuePairCollection ctorArguments = new MemberValuePairCollection();
            MemberValuePairCollection named = new MemberValuePairCollection();
            if ( this.Blob != null )
                this.Module.ModuleReader.DecodeCustomAttribute( this, ctorArguments, named );

            this.namedArguments = named;
            this.constructorArguments = ctorArguments;
        }

        IAnnotationValue IAnnotationInstance.Value => this;

        MetadataDeclaration IAnnotationInstance.TargetElement => this.Parent;

        /// <summary>
        /// Gets the declaration the attribute is applied to.
        /// </summary>
        public MetadataDeclaration TargetElement => this.Parent;

        public CustomAttributeDeclaration Translate( ModuleDeclaration module ) => module == this.Module ? this : this.Clone( module );

        IAnnotationValue IAnnotationValue.Translate( ModuleDeclaration module ) => this.Translate( module );

        /// <summary>
        /// Copies the attribute (constructor and arguments) for a declaration of a module.
        /// </summary>
        public CustomAttributeDeclaration Clone( ModuleDeclaration module )
        {
            CustomAttributeDeclaration clone = new CustomAttributeDeclaration( this.Constructor.TranslateMethod( module ) );
            foreach ( MemberValuePair pair in this.ConstructorArguments )
                clone.ConstructorArguments.Add( pair.Clone( module ) );
            foreach ( MemberValuePair pair in this.NamedArguments )
                clone.NamedArguments.Add( pair.Clone( module ) );
            return clone;
        }

        ICloneableModuleElement ICloneableModuleElement.Clone( ModuleDeclaration targetModule ) => this.Clone( targetModule );

        /// <summary>
        /// Drops the value blob the attribute was read with, after its arguments changed (the writer serializes them
        /// anew).
        /// </summary>
        public void InvalidateSerialization()
        {
            this.EnsureArguments();
            this.Blob = null;
        }

        public override IType ParentType => this.Parent as IType ?? (this.Parent as IMember)?.DeclaringType;

        public override IMember ParentMember => this.Parent as IMember;

        public override TokenType GetTokenType() => TokenType.CustomAttribute;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions ) => null;
    }

    /// <summary>
    /// An argument of a custom attribute: a constructor parameter (by position) or a field or property (by name).
    /// </summary>
    public sealed partial class MemberValuePair
    {
        public MemberValuePair( MemberKind memberKind, int ordinal, string memberName, SerializedValue value )
        {
            this.MemberKind = memberKind;
            this.Ordinal = ordinal;
            this.MemberName = memberName;
            this.Value = value;
        }

        public MemberKind MemberKind { get; }

        public int Ordinal { get; }

        public string MemberName { get; }

        public SerializedValue Value { get; set; }

        public MemberValuePair Clone( ModuleDeclaration module ) => this.Clone( module, this.Ordinal );

        /// <summary>
        /// Copies the argument for a module, at another position.
        /// </summary>
        public MemberValuePair Clone( ModuleDeclaration module, int ordinal )
            => new MemberValuePair( this.MemberKind, ordinal, this.MemberName, DeclarationSignatures.TranslateValue( this.Value, module ) );

        public override string ToString() => this.MemberName == null ? this.Ordinal + ": " + this.Value : this.MemberName + " = " + this.Value;
    }

}

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// The arguments of a custom attribute.
    /// </summary>
    public sealed partial class MemberValuePairCollection : List<MemberValuePair>
    {
        public MemberValuePairCollection()
        {
        }

        /// <summary>
        /// Gets the argument of a member name, or <c>null</c>.
        /// </summary>
        public MemberValuePair this[ string memberName ] => this.FirstOrDefault( p => p.MemberName == memberName );

        /// <summary>
        /// Gets the value of the argument of a member name in its serialized form (an <see cref="ITypeSignature"/> for a
        /// type), or the default value of <typeparamref name="T"/> when the argument is not given.
        /// </summary>
        public T GetValue<T>( string memberName )
        {
            MemberValuePair pair = this[memberName];
            return pair?.Value == null ? default : (T) pair.Value.Value;
        }

        /// <summary>
        /// Gets the value of the argument of a member name as the runtime object it stands for, or the default value of
        /// <typeparamref name="T"/> when the argument is not given.
        /// </summary>
        public T GetRuntimeValue<T>( string memberName )
        {
            MemberValuePair pair = this[memberName];
            if ( pair?.Value == null )
                return default;

            object value = pair.Value.GetRuntimeValue();
            if ( value != null && !(value is T) && typeof(T).IsEnum )
                value = Enum.ToObject( typeof(T), value );

            return (T) value;
        }
    }
}
