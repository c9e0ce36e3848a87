/*
 * Recognizes C# compiler-generated iterator state machines and describes where their fields live.
 * ExtractStateMachineKind first classifies a method by its return type. It then scans the method
 * body for the nested class that the body instantiates and hands that class back through its ref
 * parameter. CreateStateMachineInfo wraps a kind and a state machine type in an info object whose
 * members find fields by the C# compiler's naming pattern, such as "<>1__state". IteratorTypeCache
 * supplies the four collection interface types that return types are compared against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;

/// <summary>
/// Supplies the C# side of StateMachineInfoFactoryBase: kind detection, creation of the info
/// object, and lookup of auto-property backing fields.
/// </summary>
internal class CSharpStateMachineProvider : StateMachineInfoFactoryBase
{
    /// <summary>
    /// Enumerator and Enumerable share one info class because both iterator forms use the same
    /// field names. Any other kind, None included, fails an assertion instead of returning null.
    /// </summary>
    protected override StateMachineInfo CreateStateMachineInfo(StateMachineKind kind,
                                                               MethodDefDeclaration publicMethod,
                                                               TypeDefDeclaration stateMachineTypeDef)
    {
        switch ( kind )
        {
            case StateMachineKind.Enumerator:
            case StateMachineKind.Enumerable:
                return new IteratorStateMachineInfo( kind, publicMethod, stateMachineTypeDef );

            case StateMachineKind.Async:
                return new AsyncStateMachineInfo( kind, publicMethod, stateMachineTypeDef );

            default:
                throw new AssertionFailedException( String.Format( "Unknown state machine kind '{0}'.", kind ) );
        }
    }

    /// <summary>
    /// Returns only Enumerable, Enumerator or None. stateMachineTypeDef is written only when a kind
    /// other than None is returned.
    /// </summary>
    protected override StateMachineKind ExtractStateMachineKind( MethodDefDeclaration publicMethod,
                                                                 ref TypeDefDeclaration stateMachineTypeDef )
    {
        StateMachineKind kind;
        {
            // The interface types to compare with are taken from the module's cache as an
            // IteratorTypeCache.
            var lazyValues = publicMethod.Module.Cache.GetItem( () => new IteratorTypeCache( publicMethod.Module ) );
            var returnType = publicMethod.ReturnParameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreAll );
            // A generic return type is matched on its definition: IEnumerable<int> has the
            // definition IEnumerable<>, which gives Enumerable. Any other generic type, such as
            // List<int>, ends the check with None.
            if ( returnType is GenericTypeInstanceTypeSignature )
            {
                var signature = (GenericTypeInstanceTypeSignature)returnType;
                if ( signature.GenericDefinition.Equals( lazyValues.EnumerableGenericType ) )
                {
                    kind = StateMachineKind.Enumerable;
                }
                else if ( signature.GenericDefinition.Equals( lazyValues.EnumeratorGenericType ) )
                {
                    kind = StateMachineKind.Enumerator;
                }
                else
                {
                    return StateMachineKind.None;
                }
            }
            else if ( returnType.Equals( lazyValues.EnumerableType ) )
            {
                kind = StateMachineKind.Enumerable;
            }
            else if ( returnType.Equals( lazyValues.EnumeratorType ) )
            {
                kind = StateMachineKind.Enumerator;
            }
            else
            {
                return StateMachineKind.None;
            }
        }


        // The original instructions are scanned in order, and only the first newobj decides the
        // result; any later newobj is never examined.
        using ( InstructionReader reader = publicMethod.MethodBody.CreateOriginalInstructionReader() )
        {
            while ( reader.ReadInstruction() )
            {
                OpCodeNumber opCode = reader.CurrentInstruction.OpCodeNumber;
                if ( opCode == OpCodeNumber.Newobj )
                {
                    IMethod ctor = reader.CurrentInstruction.MethodOperand;
                    TypeDefDeclaration declaringType = ctor.DeclaringType.GetTypeDefinition();
                    // The created class must be nested directly in the method's own type and have
                    // ">d__" in its name, as in <GetItems>d__0 for an iterator named GetItems. If
                    // the first newobj creates any other type, the method is not treated as a
                    // state machine.
                    if ( declaringType.DeclaringType == publicMethod.DeclaringType && declaringType.Name.Contains( ">d__" ) )
                    {
                        stateMachineTypeDef = declaringType;
                        return kind;
                    }
                    else
                    {
                        return StateMachineKind.None;
                    }
                }
            }
        }

        // A body with no newobj at all is not a state machine, even when its return type matched.
        return StateMachineKind.None;
    }

    /// <summary>
    /// Builds the name C# gives an auto-property's hidden field, so property Count looks for
    /// "&lt;Count&gt;k__BackingField". Both instance and static non-public fields are searched, and
    /// GetField returns null when no such field exists.
    /// </summary>
    public override FieldInfo GetBackingField(PropertyInfo property)
    {
        return property.DeclaringType.GetField(
            "<" + property.Name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static );
    }
    /// <summary>
    /// Field names for async state machines: unlike iterators they have a builder field but no
    /// current value, so CurrentValueField throws NotSupportedException.
    /// </summary>
    private class AsyncStateMachineInfo : StateMachineInfo
    {
        internal AsyncStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod,
                                        TypeDefDeclaration stateMachineTypeDef )
            : base( kind, publicMethod, stateMachineTypeDef )
        {
        }

        public override FieldDefDeclaration StateField
        {
            get { return this.StateMachineType.Fields.GetByName( @"<>1__state" ); }
        }

        /// <summary>
        /// Takes the first field in declaration order whose name ends with "__this", such as
        /// "&lt;&gt;4__this", and returns null when no field has that ending.
        /// </summary>
        public override FieldDefDeclaration InstanceField
        {
            get
            {
                foreach ( FieldDefDeclaration field in this.StateMachineType.Fields )
                {
                    if ( field.Name.EndsWith( "__this" ) )
                    {
                        return field;
                    }
                }

                return null;
            }
        }

        public override FieldDefDeclaration AsyncMethodBuilderField
        {
            get { return this.StateMachineType.Fields.GetByName( @"<>t__builder" ); }
        }

        public override FieldDefDeclaration CurrentValueField
        {
            get { throw new NotSupportedException(); }
        }

        [SpecialName]
        internal override string GetThisFieldName()
        {
            return "<>4__this";
        }

        /// <summary>
        /// Async state machines keep each parameter in a field named after the parameter itself.
        /// </summary>
        internal override string GetParameterFieldNameInTheClosure( ParameterDeclaration parameter )
        {
            return parameter.Name;
        }
    }

    /// <summary>
    /// Field names for C# iterators. AsyncMethodBuilderField throws NotSupportedException because
    /// iterators have no builder field.
    /// </summary>
    private class IteratorStateMachineInfo : StateMachineInfo
    {
        internal IteratorStateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod,
                                           TypeDefDeclaration stateMachineTypeDef )
            : base( kind, publicMethod, stateMachineTypeDef )
        {
        }

        public override FieldDefDeclaration StateField
        {
            get { return this.StateMachineType.Fields.GetByName( @"<>1__state" ); }
        }

        public override FieldDefDeclaration InstanceField
        {
            get
            {
                foreach ( FieldDefDeclaration field in this.StateMachineType.Fields )
                {
                    if ( field.Name.EndsWith( "__this" ) )
                    {
                        return field;
                    }
                }

                return null;
            }
        }

        public override FieldDefDeclaration AsyncMethodBuilderField
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override FieldDefDeclaration CurrentValueField
        {
            get { return this.StateMachineType.Fields.GetByName( @"<>2__current" ); }
        }

        [SpecialName]
        internal override string GetThisFieldName()
        {
            return "<>4__this";
        }

        /// <summary>
        /// Parameter x maps to "&lt;&gt;3__x" here, while the async info above uses plain x.
        /// </summary>
        internal override string GetParameterFieldNameInTheClosure( ParameterDeclaration parameter )
        {
            return string.Format( @"<>3__{0}", parameter.Name );
        }

        /// <summary>
        /// Returns the first field whose name ends with two underscores followed by the parameter
        /// name, so parameter count matches "&lt;&gt;3__count". Returns null when no field matches.
        /// </summary>
        public override FieldDefDeclaration GetParameterField( ParameterDeclaration parameter )
        {
            foreach ( FieldDefDeclaration field in this.StateMachineType.Fields )
            {
                if ( field.Name.EndsWith( "__" + parameter.Name ) )
                {
                    return field;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Holds the generic definitions IEnumerable&lt;&gt; and IEnumerator&lt;&gt; and the
    /// non-generic IEnumerable and IEnumerator, all taken from the module's cache, for the return
    /// type checks in ExtractStateMachineKind.
    /// </summary>
    private class IteratorTypeCache
    {
        public readonly IType EnumerableGenericType;
        public readonly IType EnumeratorGenericType;
        public readonly IType EnumerableType;
        public readonly IType EnumeratorType;

        public IteratorTypeCache( ModuleDeclaration module )
        {
            this.EnumerableGenericType = (IType) module.Cache.GetType( typeof( System.Collections.Generic.IEnumerable<> ) );
            this.EnumeratorGenericType = (IType) module.Cache.GetType( typeof( System.Collections.Generic.IEnumerator<> ) );
            this.EnumerableType = (IType) module.Cache.GetType( typeof( System.Collections.IEnumerable ) );
            this.EnumeratorType = (IType) module.Cache.GetType( typeof( System.Collections.IEnumerator ) );
        }
    }
}
