/*
 * Resolves types by name against registered assemblies and wraps objects in TypeForwardingProxy
 * instances that present them as a requested type. Callers register assemblies with AddAssembly,
 * then build proxies through CreateInstance, GetInstanceProxy, Cast or GetStaticProxy. MapType
 * follows a type's TypeMappingAttribute targets through GetType and caches the outcome in
 * typeCache. The class carries the PostSharp Synchronized aspect over its two shared dictionaries.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Reflection;

namespace PostSharp.VisualStudio.Services.TypeForwarding
{
    [Synchronized]
    class TypeForwardingService
    {
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<Type, Type> typeCache = new AdvisableDictionary<Type, Type>();
        [ Child( ItemsRelationship = RelationshipKind.Reference ) ]
        private AdvisableDictionary<string, Assembly> assemblies = new AdvisableDictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        public void AddAssembly(Assembly assembly)
        {
            string assemblyName = assembly.GetName().Name;

            // Registering the very same Assembly object again is a no-op.
            if (this.assemblies.TryGetValue(assemblyName, out var prevAssembly) && prevAssembly == assembly)
            {
                return;
            }

            this.assemblies.Add(assemblyName, assembly);
        }

        public T CreateInstance<T>(params object[] args)
        {
            // The object is created from the mapped type, but the proxy still presents it as T.
            Type actualType = this.MapType(typeof(T));

            return
                (T)
                new TypeForwardingProxy(Activator.CreateInstance(actualType, args), typeof(T), this).GetTransparentProxy
                    ();
        }

        public DerivedType Cast<BaseType, DerivedType>(BaseType proxy) where DerivedType : BaseType
        {
            // Unwraps the proxy to its underlying object and rewraps that object as DerivedType.
            return this.GetInstanceProxy<DerivedType>(TypeForwardingProxy.GetUnderlyingObject(proxy));
        }

        public T GetInstanceProxy<T>(object obj)
        {
            if (obj == null)
                return
                    default( T);


            return
                (T)
                new TypeForwardingProxy(obj, typeof(T), this).GetTransparentProxy
                    ();
        }

        public T GetStaticProxy<T>()
        {
           // A null target gives a proxy with no instance behind it.
           return
                (T)
                new TypeForwardingProxy(null, typeof(T), this).GetTransparentProxy
                    ();
            
        }

        internal Type MapType(Type sourceType)
        {
            // Fallbacks are cached too, so each source type's attributes are read only once.
            if (!this.typeCache.TryGetValue(sourceType, out Type targetType))
            {
                foreach (TypeMappingAttribute attribute in sourceType.GetCustomAttributes(typeof(TypeMappingAttribute), false))
                {
		 // The first attribute whose Target resolves wins; targets that resolve to null are
		 // skipped.
		 targetType = this.GetType(attribute.Target);
                    if (targetType != null)
                        break;
                }

                if ( targetType == null )
                    targetType = sourceType;

                this.typeCache.Add(sourceType, targetType);
            }

            return targetType;
        }

        public Type GetType(string typeQualifiedName)
        {
            // Expects "TypeName, AssemblyName[, ...]": "Ns.Foo, Bar, Culture=neutral" gives type
            // "Ns.Foo" looked up in assembly "Bar".
            string[] parts = typeQualifiedName.Split(',');

            string typeName = parts[0].Trim();
            string assemblyName = parts[1].Trim();

            Type type;
            if (assemblies.TryGetValue(assemblyName, out var assembly))
            {
               type = assembly.GetType( typeName, false );
            }
            else
            {
                // Unregistered assemblies fall back to Type.GetType on the full string, which
                // yields null when the type is not found.
                type = Type.GetType( typeQualifiedName, false  );
            }

            return type;
        }
    }
}
