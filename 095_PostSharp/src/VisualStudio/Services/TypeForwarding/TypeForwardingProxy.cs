/*
 * Presents an object under a caller-facing interface type and forwards each call made through the
 * transparent proxy to a matching member of the type that the service maps that interface to.
 * Invoke resolves the target method the first time each intercepted method is seen and caches it
 * in methodMapping. Before the reflective call it swaps proxied arguments for the objects they
 * wrap. Afterwards it converts primitive and enum results, or wraps other mismatched results in a
 * new proxy of this class, so chained calls stay forwarded.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Permissions;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TypeForwarding
{
    [Synchronized]
    internal class TypeForwardingProxy : RealProxy
    {
        /// <summary>
        /// Receiver of every forwarded call; it can be null.
        /// </summary>
        [Reference] private readonly object obj;
        /// <summary>
        /// Cache from intercepted method to resolved target method; entries are only added, once
        /// per method, and never removed.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<MethodInfo, MethodInfo> methodMapping = new AdvisableDictionary<MethodInfo, MethodInfo>();
        /// <summary>
        /// Holds the mapped type returned by service.MapType, not the type given to the base
        /// constructor.
        /// </summary>
        [Reference] private readonly Type targetInterfaceType;
        [Reference] private readonly TypeForwardingService service;

        /// <summary>
        /// Used only by the constructor's cast; its property yields a pointer that is turned into a
        /// GCHandle.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
         Guid("81DF29E8-023F-4E1F-AFBF-4A9D4A020E84")]
        interface IComWrapper
        {
            [DispId(0x60010000)]
            IntPtr GCHandlePtr { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        }
        /// <summary>
        /// Looks on the type first, then recurses depth-first through its interfaces and returns
        /// the first match, or null. Interface properties inherited from base interfaces are not
        /// found by GetProperty alone.
        /// </summary>
        private static PropertyInfo FindProperty(string name, Type type)
        {
            var prop = type.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop == null)
            {
                foreach (var iface in type.GetInterfaces())
                {
                    prop = FindProperty(name, iface);
                    if (prop != null)
                    {
                        break;
                    }
                }
            }
            return prop;
        }
        /// <summary>
        /// Null stays null; a transparent proxy of this class yields its wrapped object, and any
        /// other value is returned unchanged.
        /// </summary>
        public static object GetUnderlyingObject(object argument)
        {
            if (argument == null)
            {
                return null;
            }

            var proxy = RemotingServices.GetRealProxy(argument) as TypeForwardingProxy;
            if (proxy != null)
            {
                argument = proxy.obj;
            }

            return argument;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo) call.MethodBase;

            MethodInfo tgtMethod;
            // Resolution work below runs only on a cache miss.
            if (!methodMapping.TryGetValue(method, out tgtMethod))
            {
                // Find appropriate method
                var parameters = method.GetParameters();
                var transformedTypes = new Type[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Maps each parameter type so the lookup matches the target's signature rather
                    // than the caller's.
                    transformedTypes[i] = service.MapType(parameters[i].ParameterType);
                }

                // Accessors are resolved by property name: get_Count looks up property "Count" and
                // takes its getter. Other special names leave tgtMethod null and end in the
                // exception below.
                if ((method.Attributes & MethodAttributes.SpecialName) != 0)
                {
                    // Handle property getters and setters
                    if (method.Name.StartsWith("get_"))
                    {
                        tgtMethod = FindProperty(method.Name.Substring(4), targetInterfaceType)?.GetGetMethod(true);
                    }
                    else if (method.Name.StartsWith("set_"))
                    {
                        tgtMethod = FindProperty(method.Name.Substring(4), targetInterfaceType)?.GetSetMethod(true);
                    }
                }
                else
                {
                    // Find method with identical signature
                    tgtMethod = targetInterfaceType.GetMethod(
                        call.MethodBase.Name,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, transformedTypes, null);

                    // An open generic target is closed with the intercepted method's generic
                    // arguments, each mapped first, after checking that both have the same arity.
                    if (tgtMethod != null && tgtMethod.ContainsGenericParameters)
                    {
                        // Specialize generic method
                        if (tgtMethod.GetGenericArguments().Length != method.GetGenericArguments().Length)
                        {
                            throw new InvalidOperationException("Method signatures do not match");
                        }
                        var types = method.GetGenericArguments();
                        for (int i = 0; i < types.Length; i++)
                        {
                            types[i] = service.MapType(types[i]);
                        }
                        tgtMethod = tgtMethod.MakeGenericMethod(types);
                    }
                }

                // Reached when no method, property or accessor matched.
                if (tgtMethod == null)
                {
                    throw new TypeForwardingException($"Cannot find method '{method}' in type '{targetInterfaceType}'.");
                }

                methodMapping.Add(method, tgtMethod);
            }

            // Unwrap function arguments
            var args = new object[call.ArgCount];
            // Null arguments keep the array default; proxied ones are replaced by the underlying
            // object.
            for (int i = 0; i < args.Length; i++)
            {
                object arg = call.GetArg(i);
                if (arg != null)
                {
                    arg = GetUnderlyingObject(arg);
                    args[i] = arg;
                }
            }

            // Invoke target method
            var result = tgtMethod.Invoke(obj, args);

            // Process result
            if (method.ReturnType != typeof(void) && result != null && !method.ReturnType.IsInstanceOfType(result))
            {
                // Conversion runs only for a non-void, non-null result that the caller's return
                // type cannot already hold. For example, a long 5 returned for an int method
                // becomes int 5.
                if (method.ReturnType.IsPrimitive)
                {
                    // Convert result to target primitive type
                    result = Convert.ChangeType(result, method.ReturnType);
                }
                else if (tgtMethod.ReturnType.IsEnum)
                {
                    // Convert result to target enum
                    result = Enum.ToObject(method.ReturnType, 
                        Convert.ChangeType(result, Enum.GetUnderlyingType(tgtMethod.ReturnType)));
                }
                else
                {
                    // Wrap result
                    result = new TypeForwardingProxy(result, method.ReturnType, service).GetTransparentProxy();
                }
            }
            // The unwrapped arguments are also handed back as the out-argument array.
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }

        /// <summary>
        /// The base receives the unmapped type, so the transparent proxy implements the
        /// caller-facing interface.
        /// </summary>
        internal TypeForwardingProxy(object obj, Type targetInterfaceType, TypeForwardingService service) : base(targetInterfaceType)
        {
            this.obj = obj;
            this.service = service;
            this.targetInterfaceType = service.MapType(targetInterfaceType);

            // A COM-visible object that implements IComWrapper is replaced by the target of its
            // GCHandle.
            if (this.obj != null && Marshal.IsComObject(this.obj))
            {
                var comObj = obj as IComWrapper;
                if (comObj != null)
                {
                    // De-wrap proxies if referenced object is actually REAL COM object
                    this.obj = ((GCHandle) comObj.GCHandlePtr).Target;
                }
            }
        }
    }
}
