using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

// Copies of declarations and values that the weaving layer makes when it introduces members, moves method bodies or
// builds methods after a template (written from 100's callers: the introduction transformations, the transformation
// pipelines, the state-machine generators).
namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class ParameterDeclaration : ICloneable, ICloneableModuleElement
    {
        /// <summary>
        /// Copies the parameter (name, ordinal, attributes, type, default value, marshalling) for a method of the same
        /// module; the copy has no parent.
        /// </summary>
        public ParameterDeclaration Clone() => this.Clone( this.Module, this.ParameterType );

        /// <summary>
        /// Copies the parameter for a method of <paramref name="module"/>, its type and default value translated.
        /// </summary>
        public ParameterDeclaration Clone( ModuleDeclaration module ) => this.Clone( module, this.ParameterType?.TranslateType( module ) );

        /// <summary>
        /// Copies the parameter for a method of <paramref name="module"/> with another type (the caller's, already in
        /// that module).
        /// </summary>
        public ParameterDeclaration Clone( ModuleDeclaration module, ITypeSignature parameterType )
        {
            return new ParameterDeclaration( this.Ordinal, this.Name, parameterType )
            {
                Attributes = this.Attributes,
                DefaultValue = this.DefaultValue == null || module == null ? this.DefaultValue : this.DefaultValue.Clone( module ),
                MarshalType = this.MarshalType
            };
        }

        object ICloneable.Clone() => this.Clone();

        ICloneableModuleElement ICloneableModuleElement.Clone( ModuleDeclaration targetModule ) => this.Clone( targetModule );
    }

    public sealed partial class SerializedValue
    {
        /// <summary>
        /// Gets a new value equal to the current one, with its type (and the types it holds) in <paramref name="module"/>.
        /// </summary>
        public SerializedValue Clone( ModuleDeclaration module ) => new SerializedValue( this.Type.Translate( module ), TranslateValue( this.Value, module ) );
    }

    public sealed partial class MemberValuePair
    {
        /// <summary>
        /// Gets the argument with its value in <paramref name="module"/>.
        /// </summary>
        public MemberValuePair Translate( ModuleDeclaration module ) => this.Clone( module );
    }

    public sealed partial class GenericParameterDeclaration
    {
        /// <summary>
        /// Determines whether two generic parameters have the same kind, position and attributes and, when
        /// <paramref name="compareConstraints"/> is set, the same constraint types in the same order.
        /// </summary>
        public bool Equals( GenericParameterDeclaration other, bool compareConstraints )
        {
            if ( other == null || other.Kind != this.Kind || other.Ordinal != this.Ordinal || other.Attributes != this.Attributes )
                return false;

            if ( !compareConstraints )
                return true;

            if ( other.Constraints.Count != this.Constraints.Count )
                return false;

            TypeComparer comparer = TypeComparer.GetInstance();
            using ( IEnumerator<GenericParameterConstraintDeclaration> mine = this.Constraints.GetEnumerator() )
            using ( IEnumerator<GenericParameterConstraintDeclaration> theirs = other.Constraints.GetEnumerator() )
            {
                while ( mine.MoveNext() && theirs.MoveNext() )
                {
                    if ( !comparer.Equals( mine.Current.ConstraintType, theirs.Current.ConstraintType ) )
                        return false;
                }
            }

            return true;
        }
    }
}

namespace PostSharp.Sdk.CodeModel.Collections
{
    public sealed partial class GenericParameterConstraintDeclarationCollection
    {
        /// <summary>
        /// Adds a constraint of a type (of the module of the generic parameter).
        /// </summary>
        public void Add( ITypeSignature constraintType ) => this.Add( new GenericParameterConstraintDeclaration { ConstraintType = constraintType } );

        /// <summary>
        /// Adds copies of constraints of another generic parameter, their types translated into the module of the
        /// generic parameter of this collection (of the map, while the parameter has no parent yet) and mapped by
        /// <paramref name="genericMap"/>.
        /// </summary>
        public void AddRangeCloned( ICollection<GenericParameterConstraintDeclaration> constraints, GenericMap genericMap )
        {
            ModuleDeclaration module = ((Declaration) this.Owner).Module ?? genericMap.Module;
            foreach ( GenericParameterConstraintDeclaration constraint in constraints )
            {
                this.Add( constraint.ConstraintType.TranslateType( module ).MapGenericArguments( genericMap ) );
            }
        }
    }
}
