/*
 * Checks that a method carries an attribute allowed for the threading model of its declaring type,
 * and emits a PostSharp error message when it does not. The constructor builds two allowed sets,
 * one for reader-writer-synchronized types and one for other types, each extended by
 * caller-supplied attributes. It also precomputes their names joined with " or " for the error
 * text. Validate picks a set from the declaring type's attributes and writes an error under the
 * caller's code and format when the method has none of them.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Ensures that a method has one of the allowed entry-point attributes.
    /// Supports <see cref="ReaderWriterSynchronizedAttribute"/> semantics including <see cref="ReaderAttribute"/> and <see cref="WriterAttribute"/>.
    /// </summary>
    internal sealed class EntryPointValidator
    {
        private readonly IReadOnlyCollection<Type> readerWriterSynchronizedEntryPointAttributes;
        private readonly string readerWriterSynchronizedEntryPointAttributeNames;
        private readonly IReadOnlyCollection<Type> otherModelsEntryPointAttributes;
        private readonly string otherModelsEntryPointAttributesNames;
        private readonly string errorCode;
        private readonly string policyMessageFormat;


        public EntryPointValidator( string errorCode, string policyMessageFormat, params Type[] additionalAllowedAttributes )
        {
            // Names follow the hash set's enumeration order, which need not match the order of the
            // list literals below.
            string JoinTypeNames( IEnumerable<Type> types ) => string.Join( " or ", types.Select( t => t.Name ) );

            this.errorCode = errorCode;
            this.policyMessageFormat = policyMessageFormat;

            var readerWriterSynchronizedEntryPointAttributes = new List<Type>()
            {
                typeof(ReaderAttribute),
                typeof(WriterAttribute),
                typeof(UpgradeableReaderAttribute),
                typeof(YielderAttribute),
                typeof(ExplicitlySynchronizedAttribute),
            };
            readerWriterSynchronizedEntryPointAttributes.AddRange( additionalAllowedAttributes );

            // Converting to a set collapses duplicates, such as a caller-supplied attribute that
            // is already in the list.
            this.readerWriterSynchronizedEntryPointAttributes = readerWriterSynchronizedEntryPointAttributes.ToImmutableHashSet();
            this.readerWriterSynchronizedEntryPointAttributeNames = JoinTypeNames( this.readerWriterSynchronizedEntryPointAttributes );

            var otherModelsEntryPointAttributes = new List<Type>()
            {
                typeof(EntryPointAttribute),
                typeof(YielderAttribute),
                typeof(ExplicitlySynchronizedAttribute),
            };
            otherModelsEntryPointAttributes.AddRange( additionalAllowedAttributes );

            this.otherModelsEntryPointAttributes = otherModelsEntryPointAttributes.ToImmutableHashSet();
            this.otherModelsEntryPointAttributesNames = JoinTypeNames( this.otherModelsEntryPointAttributes );
        }

        public void Validate( MethodInfo targetMethod )
        {
            var container = targetMethod.DeclaringType;

            // A type marked ExplicitlySynchronized exempts all its methods, so nothing is required
            // of them.
            if ( container.GetCustomAttributesOnTarget<ExplicitlySynchronizedAttribute>().Any() ) return;

            IReadOnlyCollection<Type> requiredAttributes;
            string requiredAttributesNames;
            if ( container.GetCustomAttributesOnTarget<ReaderWriterSynchronizedAttribute>().Any() )
            {
                requiredAttributes = this.readerWriterSynchronizedEntryPointAttributes;
                requiredAttributesNames = this.readerWriterSynchronizedEntryPointAttributeNames;
            }
            else
            {
                requiredAttributes = this.otherModelsEntryPointAttributes;
                requiredAttributesNames = this.otherModelsEntryPointAttributesNames;
            }

            // Matches exact attribute types through a hash set lookup over the method's
            // CustomAttributes data, so a subclass of an allowed attribute does not count.
            if ( targetMethod.CustomAttributes.Any( a => requiredAttributes.Contains( a.AttributeType ) ) ) return;
            // Format argument {0} receives the method and {1} the joined names of the set chosen
            // above.
            Message.Write( targetMethod, SeverityType.Error, this.errorCode, this.policyMessageFormat, targetMethod, requiredAttributesNames );
        }
    }
}
