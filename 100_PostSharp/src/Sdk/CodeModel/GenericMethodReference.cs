/*
 * Pairs a method definition with a generic map so the method can later be instantiated in a given
 * module. The constructor routes the map through GetGenericMap, which adds method-level generic
 * parameters when the method is generic and the map lacks them. GetInstance then translates both
 * the method and the map into the target module and combines them with the caller's map.
 */
using System;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class GenericMethodReference : GenericMemberReference
    {
        private readonly MethodDefDeclaration method;

        public GenericMethodReference( MethodDefDeclaration method, GenericMap genericMap ) : base( GetGenericMap(method, genericMap) )
        {
            this.method = method;
        }

        private static GenericMap GetGenericMap( MethodDefDeclaration method, GenericMap genericMap )
        {
            // The map is kept unchanged when it already carries method arguments or the method has
            // no generic parameters; for example, a method with two generic parameters and a map
            // with none gets two method-kind parameters from the module cache.
            if ( genericMap.GenericMethodParameterCount > 0 || method.GenericParameters.Count == 0 )
                return genericMap;

            var module = genericMap.Module ?? method.Module;
            return new GenericMap( module, genericMap, module.Cache.GetGenericParameterArray(method.GenericParameters.Count, GenericParameterKind.Method) );
        }

        public IMethod GetInstance( ITypeSignature type )
        {
            return this.GetInstance( type.Module, type.GetGenericContext( GenericContextOptions.None ) );
        }

        public IMethod GetInstance( ModuleDeclaration module, GenericMap genericMap )
        {
            // A non-generic method on a non-generic type needs no instantiation, so the else
            // branch only translates it.
            if ( this.method.IsGenericDefinition || this.method.DeclaringType.IsGenericDefinition )
            {
                var translatedMethod = (IGenericMethodDefinition) this.method.Translate( module );

                var thisGenericMap = this.GenericMap;
                thisGenericMap = thisGenericMap.Translate(module);

                GenericMap mergedGenericMap = thisGenericMap.Apply( genericMap );

                return translatedMethod.GetGenericInstance(mergedGenericMap);
            }
            else
                return this.method.Translate(module);
        }

        public MethodDefDeclaration Method
        {
            get { return this.method; }
        }

        public override IMember Member
        {
            get { return this.method; }
        }

        public override ITypeSignature MemberType
        {
            get { return this.method.ReturnParameter.ParameterType; }
        }

        public override TypeDefDeclaration DeclaringType
        {
            get { return this.method.DeclaringType; }
        }

        public new GenericMap GenericMap
        {
            get { return base.GenericMap; }
        }

        public GenericMethodReference Apply( GenericMap genericMap )
        {
            // The combined map goes through the constructor again, so GetGenericMap also runs on
            // it.
            return new GenericMethodReference( this.method, this.GenericMap.Apply(genericMap) );
        }
    }
}
