/*
 * Resolves a requested type to a concrete type named by its TypeMappingAttribute and wraps objects
 * in TypeForwardingProxy transparent proxies that present them as the requested type. MapType
 * caches each resolution, and GetType looks first in assemblies registered through AddAssembly,
 * matched by simple name ignoring case, then falls back to Type.GetType.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Collections;
using System.Reflection;
using System.Runtime.Remoting.Proxies;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TypeForwarding
{
  [Synchronized]
  class TypeForwardingService
  {
    [Child( ItemsRelationship = RelationshipKind.Reference )]
    AdvisableDictionary<Type, Type> typeCache = new AdvisableDictionary<Type, Type>();

    [Child( ItemsRelationship = RelationshipKind.Reference )]
    AdvisableDictionary<string, Assembly> assemblies = new AdvisableDictionary<string, Assembly>( StringComparer.OrdinalIgnoreCase );

    public void AddAssembly( Assembly assembly )
    {
      string name = assembly.GetName().Name;
      Assembly existingAssembly;
      // A later assembly with the same simple name replaces the earlier one.
      if (!assemblies.TryGetValue(name, out existingAssembly) || existingAssembly != assembly)
        assemblies[name] = assembly;
    }

    public T CreateInstance<T>( params object[] args )
    {
      Type mappedType = this.MapType( typeof(T) );
      object instance = Activator.CreateInstance( mappedType, args );

      // The proxy is typed as T, not the mapped type, so callers only see members of T.
      T proxy = (T) new TypeForwardingProxy( instance, typeof(T), this ).GetTransparentProxy();
      return proxy;
    }

    public DerivedType Cast<BaseType, DerivedType>( BaseType proxy )
      where DerivedType : BaseType
    {
      // Unwraps the proxy and rewraps the same object as DerivedType, with no type check here.
      object underlyingObject = TypeForwardingProxy.GetUnderlyingObject( proxy );

      var derivedProxy = this.GetInstanceProxy<DerivedType>( underlyingObject );
      return derivedProxy;
    }

    public T GetInstanceProxy<T>( object obj )
    {
      if (obj == null)
        return default(T);

      return (T) new TypeForwardingProxy( obj, typeof(T), this ).GetTransparentProxy();
    }

    public T GetStaticProxy<T>( )
    {
      // Passes a null target, so this proxy wraps no instance.
      return (T) new TypeForwardingProxy( null, typeof(T), this ).GetTransparentProxy();
    }

    internal Type MapType( Type sourceType )
    {
      Type targetType;
      if (!this.typeCache.TryGetValue( sourceType, out targetType ))
      {
        var attributes = sourceType.GetCustomAttributes( typeof(TypeMappingAttribute), false );
        foreach (TypeMappingAttribute attribute in attributes)
        {
          // The first attribute whose target resolves wins.
          targetType = this.GetType( attribute.Target );

          if (targetType != null)
            break;          
        }

        // The fallback is cached too, so a lookup that failed is not retried after more assemblies
        // are added.
        if (targetType == null)
          targetType = sourceType;

        this.typeCache.Add( sourceType, targetType );
      }

      return targetType;

    }

    public Type GetType( string typeQualifiedName )
    {
      Type type;

      string typeName;
      string assemblyName;

      // "Ns.Widget, Lib" gives typeName "Ns.Widget" and assemblyName "Lib"; any further comma
      // parts are ignored by the registered-assembly lookup.
      string[] typeParts = typeQualifiedName.Split( new char[] { ',' } );
      typeName = typeParts[0].Trim();
      assemblyName = typeParts[1].Trim();

      Assembly assembly;
      if (this.assemblies.TryGetValue( assemblyName, out assembly ))
      {
        type = assembly.GetType( typeName, false );
      }
      else
      {
        // Uses the full qualified string, including any version parts.
        type = Type.GetType( typeQualifiedName, false );
      }

      return type;
    }
  }




}
