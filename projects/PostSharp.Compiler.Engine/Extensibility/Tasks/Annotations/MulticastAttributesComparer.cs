/*
 * Decides, one declaration kind at a time, whether a method, property, event, field, type or
 * parameter has the characteristics a multicast request accepts. It returns
 * MulticastMatch.Success, or a Failure whose message names the first group that did not match.
 * Each public method first completes the asked flags through
 * MulticastAttributeTask.CompleteAttributes. It then maps the declaration's metadata flags to one
 * bit per group and tests that bit against the accepted set. Methods, properties and events share
 * CompareMemberAttributes, while fields and types map their own visibility. Member, field and type
 * checks all end in CompareGeneration and IsCompilerGenerated; parameters are checked only for
 * direction, and the comparer keeps no state.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Tells whether a declaration has the characteristics (<see cref="MulticastAttributes"/>: visibility, scope,
    /// abstraction, virtuality, implementation, literality, generation, parameter direction) that a multicast attribute
    /// or a pointcut asks for. In each group of the asked characteristics, no bit set means "any", but for the
    /// generation: no bit set means the user's code (<see cref="MulticastAttributeTask.CompleteAttributes"/>).
    /// </summary>
    public sealed class MulticastAttributesComparer
    {
        /// <summary>
        /// Creates the comparer of a project (the characteristics are read from the declarations alone).
        /// </summary>
        public MulticastAttributesComparer( Project project )
        {
        }

        /// <summary>
        /// Creates the comparer of a module.
        /// </summary>
        public MulticastAttributesComparer( ModuleDeclaration module )
        {
        }

        public MulticastMatch CompareMethodAttributes( MulticastAttributes acceptableAttributes, MethodDefDeclaration candidateMethod )
        {
            // Passes false, so the generation group is judged only from the completed request.
            return this.CompareMethodAttributes( acceptableAttributes, candidateMethod, false );
        }

        /// <param name="includeAnyGeneration">Whether compiler-generated and user methods match alike, whatever the
        /// generation asked for.</param>
        public MulticastMatch CompareMethodAttributes( MulticastAttributes acceptableAttributes, MethodDefDeclaration candidateMethod, bool includeAnyGeneration )
        {
            MulticastAttributes acceptable = MulticastAttributeTask.CompleteAttributes( acceptableAttributes );
            // With includeAnyGeneration true, the AnyGeneration bits are added after completion,
            // so CompareGeneration passes for user and compiler-generated methods alike.
            if ( includeAnyGeneration )
                acceptable |= MulticastAttributes.AnyGeneration;

            // The method's own MethodAttributes drive every member check, and the method itself is
            // what the generation test looks at.
            return CompareMemberAttributes( acceptable, candidateMethod.Attributes, candidateMethod );
        }

        public MulticastMatch ComparePropertyAttributes( MulticastAttributes acceptableAttributes, PropertyDeclaration candidateProperty )
        {
            // The getter's flags stand for the whole property, and the setter is read only when
            // there is no getter. For example, a property with a public getter and a private
            // setter is judged public.
            MethodDefDeclaration accessor = candidateProperty.GetAccessor( MethodSemantics.Getter ) ?? candidateProperty.GetAccessor( MethodSemantics.Setter );
            if ( accessor == null )
                return MulticastMatch.Failure( "The property has no accessor." );

            // The accessor gives the flags, but the property is passed for the generation test, so
            // the property's name and its enclosing types decide it.
            return CompareMemberAttributes( MulticastAttributeTask.CompleteAttributes( acceptableAttributes ), accessor.Attributes, candidateProperty );
        }

        public MulticastMatch CompareEventAttributes( MulticastAttributes acceptableAttributes, EventDeclaration candidateEvent )
        {
            // Only the add accessor is read: the event's visibility, scope, abstraction,
            // virtuality and implementation all come from it.
            MethodDefDeclaration accessor = candidateEvent.GetAccessor( MethodSemantics.AddOn );
            if ( accessor == null )
                return MulticastMatch.Failure( "The event has no add accessor." );

            // As with properties, the event itself, not its accessor, goes to the generation test.
            return CompareMemberAttributes( MulticastAttributeTask.CompleteAttributes( acceptableAttributes ), accessor.Attributes, candidateEvent );
        }

        public MulticastMatch CompareFieldAttributes( MulticastAttributes acceptableAttributes, FieldDefDeclaration candidateField )
        {
            MulticastAttributes acceptable = MulticastAttributeTask.CompleteAttributes( acceptableAttributes );
            FieldAttributes attributes = candidateField.Attributes;

            MulticastAttributes visibility;
            // FieldAccessMask keeps only the access bits, and each CLI access value maps to
            // exactly one visibility bit.
            switch ( attributes & FieldAttributes.FieldAccessMask )
            {
                case FieldAttributes.Public:
                    visibility = MulticastAttributes.Public;
                    break;
                case FieldAttributes.Family:
                    visibility = MulticastAttributes.Protected;
                    break;
                case FieldAttributes.Assembly:
                    visibility = MulticastAttributes.Internal;
                    break;
                case FieldAttributes.FamANDAssem:
                    visibility = MulticastAttributes.InternalAndProtected;
                    break;
                case FieldAttributes.FamORAssem:
                    visibility = MulticastAttributes.InternalOrProtected;
                    break;
                default:
                    // The default covers Private and PrivateScope, the two remaining access
                    // values.
                    visibility = MulticastAttributes.Private;
                    break;
            }

            // A group fails when the accepted set lacks the mapped bit. For example, a protected
            // field checked against a request of Public only gives (Public & Protected) == 0 and
            // fails.
            if ( (acceptable & visibility) == 0 )
                return MulticastMatch.Failure( "The visibility of the field does not match." );

            // The Static flag selects Static or Instance, and only the selected bit has to be
            // accepted.
            if ( (acceptable & ((attributes & FieldAttributes.Static) != 0 ? MulticastAttributes.Static : MulticastAttributes.Instance)) == 0 )
                return MulticastMatch.Failure( "The scope of the field does not match." );

            // Literal marks a const field; every other field, including a static readonly one,
            // counts as NonLiteral.
            if ( (acceptable & ((attributes & FieldAttributes.Literal) != 0 ? MulticastAttributes.Literal : MulticastAttributes.NonLiteral)) == 0 )
                return MulticastMatch.Failure( "The literality of the field does not match." );

            // The generation is checked only after visibility, scope and literality have all
            // matched.
            return CompareGeneration( acceptable, candidateField );
        }

        public MulticastMatch CompareTypeAttributes( MulticastAttributes acceptableAttributes, TypeDefDeclaration candidateType )
        {
            MulticastAttributes acceptable = MulticastAttributeTask.CompleteAttributes( acceptableAttributes );

            MulticastAttributes visibility;
            // VisibilityMask holds both top-level and nested visibility, so a top-level public
            // type and a nested public type both map to Public.
            switch ( candidateType.Attributes & TypeAttributes.VisibilityMask )
            {
                case TypeAttributes.Public:
                case TypeAttributes.NestedPublic:
                    visibility = MulticastAttributes.Public;
                    break;
                case TypeAttributes.NestedFamily:
                    visibility = MulticastAttributes.Protected;
                    break;
                case TypeAttributes.NestedFamANDAssem:
                    visibility = MulticastAttributes.InternalAndProtected;
                    break;
                case TypeAttributes.NestedFamORAssem:
                    visibility = MulticastAttributes.InternalOrProtected;
                    break;
                case TypeAttributes.NestedPrivate:
                    visibility = MulticastAttributes.Private;
                    break;
                default:
                    // The default covers NotPublic top-level types and NestedAssembly types, both
                    // of which are internal.
                    visibility = MulticastAttributes.Internal;
                    break;
            }

            if ( (acceptable & visibility) == 0 )
                return MulticastMatch.Failure( "The visibility of the type does not match." );

            // Types are judged only by visibility and generation; no scope, abstraction or other
            // group is read.
            return CompareGeneration( acceptable, candidateType );
        }

        public MulticastMatch CompareParameterAttributes( MulticastAttributes acceptableAttributes, ParameterDeclaration candidateParameter )
        {
            MulticastAttributes acceptable = MulticastAttributeTask.CompleteAttributes( acceptableAttributes );

            // A parameter is by-ref when its type, with custom modifiers stripped, is a managed
            // pointer. An unmanaged pointer or any other type counts as an in parameter.
            bool isByRef = candidateParameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreCustomModifiers ) is PointerTypeSignature { IsManaged: true };

            MulticastAttributes direction;
            // A by-ref parameter is out only when Out is set and In is clear. With both flags or
            // with neither, it is ref; for example, [In, Out] ref maps to RefParameter.
            if ( !isByRef )
                direction = MulticastAttributes.InParameter;
            else if ( (candidateParameter.Attributes & ParameterAttributes.Out) != 0 && (candidateParameter.Attributes & ParameterAttributes.In) == 0 )
                direction = MulticastAttributes.OutParameter;
            else
                direction = MulticastAttributes.RefParameter;

            // Parameters skip the generation test.
            return (acceptable & direction) != 0 ? MulticastMatch.Success : MulticastMatch.Failure( "The direction of the parameter does not match." );
        }

        /// <summary>
        /// Checks visibility, scope, abstraction, virtuality, implementation and then generation,
        /// in that order, and returns at the first mismatch.
        /// </summary>
        private static MulticastMatch CompareMemberAttributes( MulticastAttributes acceptable, MethodAttributes attributes, MetadataDeclaration declaration )
        {
            MulticastAttributes visibility;
            switch ( attributes & MethodAttributes.MemberAccessMask )
            {
                case MethodAttributes.Public:
                    visibility = MulticastAttributes.Public;
                    break;
                case MethodAttributes.Family:
                    visibility = MulticastAttributes.Protected;
                    break;
                case MethodAttributes.Assembly:
                    visibility = MulticastAttributes.Internal;
                    break;
                case MethodAttributes.FamANDAssem:
                    visibility = MulticastAttributes.InternalAndProtected;
                    break;
                case MethodAttributes.FamORAssem:
                    visibility = MulticastAttributes.InternalOrProtected;
                    break;
                default:
                    // The default covers Private and the compiler-controlled access value.
                    visibility = MulticastAttributes.Private;
                    break;
            }

            if ( (acceptable & visibility) == 0 )
                return MulticastMatch.Failure( "The visibility of the member does not match." );

            if ( (acceptable & ((attributes & MethodAttributes.Static) != 0 ? MulticastAttributes.Static : MulticastAttributes.Instance)) == 0 )
                return MulticastMatch.Failure( "The scope of the member does not match." );

            // Abstract methods are also virtual in metadata, so a request accepting Abstract but
            // only NonVirtual rejects them at the next check.
            if ( (acceptable & ((attributes & MethodAttributes.Abstract) != 0 ? MulticastAttributes.Abstract : MulticastAttributes.NonAbstract)) == 0 )
                return MulticastMatch.Failure( "The abstraction of the member does not match." );

            if ( (acceptable & ((attributes & MethodAttributes.Virtual) != 0 ? MulticastAttributes.Virtual : MulticastAttributes.NonVirtual)) == 0 )
                return MulticastMatch.Failure( "The virtuality of the member does not match." );

            // A method is NonManaged when it is a P/Invoke (PinvokeImpl) or is exported to
            // unmanaged code (UnmanagedExport); otherwise it is Managed.
            bool isManaged = (attributes & (MethodAttributes.PinvokeImpl | MethodAttributes.UnmanagedExport)) == 0;
            if ( (acceptable & (isManaged ? MulticastAttributes.Managed : MulticastAttributes.NonManaged)) == 0 )
                return MulticastMatch.Failure( "The implementation of the member does not match." );

            return CompareGeneration( acceptable, declaration );
        }

        private static MulticastMatch CompareGeneration( MulticastAttributes acceptable, MetadataDeclaration declaration )
        {
            bool compilerGenerated = IsCompilerGenerated( declaration );

            // Only one of CompilerGenerated and UserGenerated is tested, chosen by
            // IsCompilerGenerated, and the failure message says which one the declaration is.
            if ( (acceptable & (compilerGenerated ? MulticastAttributes.CompilerGenerated : MulticastAttributes.UserGenerated)) == 0 )
                return MulticastMatch.Failure( compilerGenerated ? "The declaration is compiler-generated." : "The declaration is not compiler-generated." );

            return MulticastMatch.Success;
        }

        /// <summary>
        /// Determines whether a declaration was generated by the compiler: its name or the name of a type enclosing it
        /// is not a language identifier (<c>&lt;…&gt;</c>), or it is a type, or is enclosed in a type, that carries
        /// <see cref="CompilerGeneratedAttribute"/> (closures, state machines). The accessors that the compiler writes for
        /// auto-implemented properties and field-like events belong to the user's property or event.
        /// </summary>
        internal static bool IsCompilerGenerated( MetadataDeclaration declaration )
        {
            // Walks up the Parent chain from the declaration and stops at the module or at the
            // first element that is not a metadata declaration. A member is therefore judged by
            // itself and by every type that encloses it.
            for ( Element cursor = declaration; cursor is MetadataDeclaration current && !(cursor is ModuleDeclaration); cursor = cursor.Parent )
            {
                if ( current is INamedType || current is IMember )
                {
                    // Types are tested by their runtime name. A '<' anywhere in the name marks
                    // compiler output, as in a closure type <>c__DisplayClass0_0 or a lambda
                    // method <Main>b__0_0.
                    string name = current is INamedType namedType ? NamedTypeHelper.GetRuntimeName( namedType ) : ((IMember) current).Name;
                    if ( name != null && name.IndexOf( '<' ) >= 0 )
                        return true;
                }

                // The attribute is looked for only on type definitions: a member's own
                // CompilerGeneratedAttribute is never read, so its name and its enclosing types
                // decide.
                if ( !(current is TypeDefDeclaration) )
                    continue;

                foreach ( CustomAttributeDeclaration attribute in current.CustomAttributes )
                {
                    // The attribute type is matched by its runtime name; an attribute whose
                    // constructor has no resolvable declaring type is skipped.
                    if ( attribute.Constructor?.DeclaringType is INamedType attributeType &&
                         NamedTypeHelper.GetRuntimeName( attributeType ) == typeof(CompilerGeneratedAttribute).FullName )
                        return true;
                }
            }

            // Reached when no declaration on the way up to the module had a '<' in its name or
            // carried the attribute.
            return false;
        }
    }
}
