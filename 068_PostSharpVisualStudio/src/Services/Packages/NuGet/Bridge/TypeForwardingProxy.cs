/*
 * Exposes an object through an interface type T by way of a remoting transparent proxy, while the
 * calls are served by the type named in a TypeMappingAttribute on T, or by T itself when no named
 * type resolves. Invoke resolves each intercepted method once to a method on the mapped type and
 * caches the pair in methodMapping. The match uses the method name and parameter types mapped the
 * same way. Arguments that are such proxies are unwrapped before the call, and results that do not
 * fit the requested return type are wrapped again, so objects stay bridged in both directions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Reflection;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge
{
  class TypeForwardingProxy : RealProxy
  {
    private object obj;
    private Type targetInterfaceType;

    public static T CreateInstance<T>( params object[] args )
    {
      // The created object is of the mapped type, so args must fit one of that type's
      // constructors.
      Type type = MapType( typeof( T ) );
      var instance = Activator.CreateInstance( type, args );
      TypeForwardingProxy proxy = new TypeForwardingProxy( instance, typeof( T ) );
      return (T)proxy.GetTransparentProxy();
    }

    public static T GetInstanceProxy<T>( object obj )
    {      
      return (T)new TypeForwardingProxy( obj, typeof( T ) ).GetTransparentProxy();
    }

    public static T GetStaticProxy<T>()
    {
      // With a null target object, Invoke passes null as the instance, so only static members of
      // the mapped type can be called.
      return (T)new TypeForwardingProxy( null, typeof( T ) ).GetTransparentProxy();
    }

    Dictionary<MethodInfo, MethodInfo> methodMapping = new Dictionary<MethodInfo, MethodInfo>();

    private TypeForwardingProxy( object obj, Type targetInterfaceType )
      : base( targetInterfaceType )
    {
      this.obj = obj;
      // The base RealProxy keeps the requested interface, while Invoke looks up members on the
      // mapped type.
      this.targetInterfaceType = MapType( targetInterfaceType );
    }

    /// <summary>
    /// Type.GetProperty on an interface does not search inherited interfaces, hence the recursive
    /// walk, which returns the first match found depth-first.
    /// </summary>
    private static PropertyInfo FindProperty( string name, Type type )
    {
      var property = type.GetProperty( name );
      if ( property == null )
      {
        foreach ( var baseInterface in type.GetInterfaces() )
        {
          property = FindProperty( name, baseInterface );
          if ( property != null )
            return property;
        }
      }

      return property;
    }

    public override IMessage Invoke( IMessage msg )
    {
      IMethodCallMessage methodCall = (IMethodCallMessage)msg;
      MethodInfo requestedMethodInfo = (MethodInfo)methodCall.MethodBase;

      MethodInfo targetMethodInfo;
      if ( methodMapping.TryGetValue( requestedMethodInfo, out targetMethodInfo ) )
      {
        
      }
      else
      {
        var requestedParameters = requestedMethodInfo.GetParameters();
        var mappedParameterTypes = new Type[requestedParameters.Length];
        for ( int i = 0; i < requestedParameters.Length; i++ )
          mappedParameterTypes[i] = MapType( requestedParameters[i].ParameterType );

        // Property accessors are matched by property name rather than by signature, e.g. get_Count
        // becomes a lookup of Count whose getter is then used.
        if ( ( requestedMethodInfo.Attributes & MethodAttributes.SpecialName ) != 0 )
        {
          // Proprety
          if ( requestedMethodInfo.Name.StartsWith( "get_" ) )
          {
            var property = FindProperty( requestedMethodInfo.Name.Substring( 4 ), targetInterfaceType );
            targetMethodInfo = property?.GetGetMethod();
          }
          else if ( requestedMethodInfo.Name.StartsWith( "set_" ) )
          {
            var property = FindProperty( requestedMethodInfo.Name.Substring( 4 ), targetInterfaceType );
            targetMethodInfo = property?.GetSetMethod();
          }
        }
        else
        {
          // Method

          // Specialize by the method parameters to submit.
          targetMethodInfo = targetInterfaceType.GetMethod( methodCall.MethodBase.Name, mappedParameterTypes );

          // An open generic target is closed with the requested method's type arguments, each
          // mapped in turn, e.g. Foo<IBar> becomes Foo<Bar> when IBar maps to Bar.
          if ( targetMethodInfo != null && targetMethodInfo.ContainsGenericParameters )
          {
            if ( targetMethodInfo.GetGenericArguments().Length != requestedMethodInfo.GetGenericArguments().Length )
            {
              throw new InvalidOperationException( "Method signatures do not match" );
            }

            var requestedGenericArguments = requestedMethodInfo.GetGenericArguments();

            for ( int i = 0; i < requestedGenericArguments.Length; i++ )
            {
              requestedGenericArguments[i] = MapType( requestedGenericArguments[i] );
            }

            targetMethodInfo = targetMethodInfo.MakeGenericMethod( requestedGenericArguments );
          }
        }

        if ( targetMethodInfo == null )
        {
          throw new TypeForwarding.TypeForwardingException( $"Cannot find method '{requestedMethodInfo}' in type '{targetInterfaceType}'." );
        }

        methodMapping.Add( requestedMethodInfo, targetMethodInfo );
      }

      var outMsgArgs = new object[methodCall.ArgCount];
      for ( int i = 0; i < outMsgArgs.Length; i++ )
      {
        var arg = methodCall.GetArg( i );

        if ( arg != null )
        {
          arg = GetUnderlyingObject( arg );
          outMsgArgs[i] = arg;
        }
      }

      var result = targetMethodInfo.Invoke( this.obj, outMsgArgs );

      // A result that already fits the declared return type is passed back unchanged; otherwise it
      // is wrapped in a new proxy for that return type.
      if ( ( result != null ) && ( !requestedMethodInfo.ReturnType.IsInstanceOfType( result ) ) )
      {
        result = new TypeForwardingProxy( result, requestedMethodInfo.ReturnType ).GetTransparentProxy();
      }

      return new ReturnMessage( result, outMsgArgs, outMsgArgs.Length, methodCall.LogicalCallContext, methodCall );
    }

    public static object GetUnderlyingObject( object argument )
    {
      var oldProxy = RemotingServices.GetRealProxy( argument) as TypeForwardingProxy;
      
      if ( oldProxy != null )
      {
        argument = oldProxy.obj;
      }

      return argument;
    }

    /// <summary>
    /// Returns the first attribute target that Type.GetType can resolve, skipping names it cannot.
    /// </summary>
    private static Type MapType( Type sourceType )
    {
      var typeAttributes = (TypeMappingAttribute[])sourceType.GetCustomAttributes( typeof( TypeMappingAttribute ), false );

      foreach ( var typeAttribute in typeAttributes )
      {
        var targetType = System.Type.GetType( typeAttribute.Target );

        if ( targetType != null )
          return targetType;
      }

      return sourceType;
    }
  }
}
