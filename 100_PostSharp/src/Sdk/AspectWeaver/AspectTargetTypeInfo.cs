/*
 * Pairs a target type definition with a ReflectionObjectCache and an implementation type, both
 * created lazily on first read. The implementation type comes from passing the cache to the
 * supplied factory. Both values are cached in fields after creation, without locking.
 */
using System;
using PostSharp.Sdk.AspectWeaver.Serialization;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    internal sealed class AspectTargetTypeInfo
    {
        private TypeDefDeclaration implementationType;
        private readonly Func<ReflectionObjectCache, TypeDefDeclaration> getImplementationType;
        private ReflectionObjectCache reflectionObjectCache;

        public readonly TypeDefDeclaration TargetTypeDef;

        public AspectTargetTypeInfo(TypeDefDeclaration targetTypeDef, Func<ReflectionObjectCache, TypeDefDeclaration> getImplementationType)
        {
            this.TargetTypeDef = targetTypeDef;
            this.getImplementationType = getImplementationType;
        }


        public ReflectionObjectCache ReflectionObjectCache => this.reflectionObjectCache ?? (this.reflectionObjectCache = new ReflectionObjectCache());


        public TypeDefDeclaration ImplementationType => this.implementationType ?? (this.implementationType = this.getImplementationType(this.ReflectionObjectCache));
    }
}
