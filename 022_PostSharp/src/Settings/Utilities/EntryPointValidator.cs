/*
 * Checks that a method carries an attribute accepted as an entry point for its declaring type's
 * threading model, and writes an error message otherwise. The constructor builds two fixed sets.
 * Reader-writer-synchronized types accept Reader, Writer, UpgradeableReader, Yielder or
 * ExplicitlySynchronized. Other types accept EntryPoint, Yielder or ExplicitlySynchronized. Both
 * sets are extended with the caller's extra types. Validate picks a set from the declaring type's
 * attributes and reports with the caller's error code and message format.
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
    internal sealed class EntryPointValidator
    {
        /// <summary>
        /// An immutable hash set, so Validate can test membership with Contains for each attribute
        /// on the method.
        /// </summary>
        private readonly IReadOnlyCollection<Type> readerWriterSynchronizedEntryPointAttributes;
        private readonly string readerWriterSynchronizedEntryPointAttributeNames;
        private readonly IReadOnlyCollection<Type> otherModelsEntryPointAttributes;
        private readonly string otherModelsEntryPointAttributesNames;
        private readonly string errorCode;
        private readonly string policyMessageFormat;

        /// <summary>
        /// additionalAllowedAttributes is added to both sets, and passing none leaves the defaults.
        /// A type that is already present is only kept once, because the list becomes a hash set.
        /// </summary>
        public EntryPointValidator(string errorCode, string policyMessageFormat, params Type[] additionalAllowedAttributes)
        {
            this.errorCode = errorCode;
            this.policyMessageFormat = policyMessageFormat;

            var readerWriterSynchronizedEntryPointAttributes = new List<Type>
            {
                typeof(ReaderAttribute),
                typeof(WriterAttribute),
                typeof(UpgradeableReaderAttribute),
                typeof(YielderAttribute),
                typeof(ExplicitlySynchronizedAttribute),
            };

            readerWriterSynchronizedEntryPointAttributes.AddRange(additionalAllowedAttributes);
                
            this.readerWriterSynchronizedEntryPointAttributes = readerWriterSynchronizedEntryPointAttributes.ToImmutableHashSet();
            // The names are taken from the hash set, so their order in the message follows its
            // enumeration, not the list order above.
            this.readerWriterSynchronizedEntryPointAttributeNames = JoinTypeNames(this.readerWriterSynchronizedEntryPointAttributes);
           
            var otherModelsEntryPointAttributes = new List<Type>
            {
                typeof(EntryPointAttribute),
                typeof(YielderAttribute),
                typeof(ExplicitlySynchronizedAttribute),
            };

            otherModelsEntryPointAttributes.AddRange(additionalAllowedAttributes);

            this.otherModelsEntryPointAttributes = otherModelsEntryPointAttributes.ToImmutableHashSet();
            this.otherModelsEntryPointAttributesNames = JoinTypeNames(this.otherModelsEntryPointAttributes);
        }

        private static string JoinTypeNames(IEnumerable<Type> types)
        {
            // Uses Type.Name, so the set {ReaderAttribute, WriterAttribute} gives "ReaderAttribute
            // or WriterAttribute".
            return string.Join(" or ", types.Select(t => t.Name));
        }

        public void Validate(MemberInfo targetMethod)
        {
            var declaringType = targetMethod.DeclaringType;

            var explicitSynchronizationAttributes = declaringType.GetCustomAttributesOnTarget<ExplicitlySynchronizedAttribute>(ReflectionSearchOptions.IncludeDerivedTypes);
            // An ExplicitlySynchronized attribute found on the declaring type exempts every method
            // of that type, and no message is written.
            if (explicitSynchronizationAttributes.Any())
            {
                return;
            }

            IReadOnlyCollection<Type> requiredAttributes = null;
            string requiredAttributeNames = null;

            var readerWriterSynchronizedAttributes = declaringType.GetCustomAttributesOnTarget<ReaderWriterSynchronizedAttribute>(ReflectionSearchOptions.IncludeDerivedTypes);
            // A reader-writer-synchronized type gets the Reader/Writer set. Every other type falls
            // back to the EntryPoint set, including types with no threading attribute.
            if (readerWriterSynchronizedAttributes.Any())
            {
                requiredAttributes = readerWriterSynchronizedEntryPointAttributes;
                requiredAttributeNames = readerWriterSynchronizedEntryPointAttributeNames;
            }
            else
            {
                requiredAttributes = otherModelsEntryPointAttributes;
                requiredAttributeNames = otherModelsEntryPointAttributesNames;
            }

            // If any of the required attributes is used, that's OK.
            if (targetMethod.CustomAttributes.Any(a => requiredAttributes.Contains(a.AttributeType)))
            {
                return;
            }

            // The {0} in policyMessageFormat receives the joined names, so the error lists every
            // accepted attribute.
            Message.Write(targetMethod, SeverityType.Error, errorCode, policyMessageFormat, requiredAttributeNames);
        }
    }
}
