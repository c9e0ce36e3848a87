/*
 * Starts asynchronous initialization of each object that carries this aspect as soon as its
 * construction completes, and at build time rejects exposed types that can be created directly
 * through a constructor. OnInstanceConstructed casts the target to AsyncInitializedObject and
 * calls BeginInitialize. CompileTimeValidate uses HasPublicConstructor to report error MY013. The
 * nested Serializer rebuilds the aspect through the protected context constructor, since the
 * aspect has no fields to persist.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.Constraints;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Strict inheritance makes derived classes receive the aspect too, and the role dependency
    /// orders it before threading aspects.
    /// </summary>
    [MulticastAttributeUsage( Inheritance = MulticastInheritance.Strict )]
    [Serializer( typeof(Serializer) )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Threading )]
    public class AsyncInitializedObjectAspect : InstanceLevelAspect
    {
        public AsyncInitializedObjectAspect()
        {
        }

        /// <summary>
        /// The cast throws if the target type does not derive from AsyncInitializedObject.
        /// </summary>
        [OnInstanceConstructedAdvice( LinesOfCodeAvoided = 0 )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
        public void OnInstanceConstructed()
        {
            ( (AsyncInitializedObject) this.Instance ).BeginInitialize();
        }

        public override bool CompileTimeValidate( Type type )
        {
            // Types marked for export or as safe are created by something other than user code, so
            // they skip the constructor check.
            if ( (!type.IsDefined( typeof(ExportAttribute) )) &&
                 (!type.IsDefined( typeof(OwnExportAttribute) )) &&
                 (!type.IsDefined( typeof(SafeAsyncInitializedObjectAttribute) )) )
            {
                // Nested non-public types are also skipped. A private nested class with a public
                // constructor passes, because outside code cannot reach it.
                if ( !type.IsNested || type.IsNestedPublic )
                {
                    if ( HasPublicConstructor( type ) )
                    {
                        Message.Write(
                            type, SeverityType.Error, "MY013",
                            "{0} cannot contain a public or internal constructor because it is an AsyncInitializedObjectAspect. Use an async factory method.",
                            type );

                        // Returning false keeps the aspect off the type in addition to the
                        // reported error.
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Counts public and internal (assembly) instance constructors, ignoring any marked with
        /// ProtectedAttribute. For example, an internal constructor without that attribute makes
        /// this return true.
        /// </summary>
        private static bool HasPublicConstructor( Type type )
        {
            return type.GetConstructors( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic ).Any(
                c =>
                    ( c.IsPublic || c.IsAssembly ) &&
                    !c.IsDefined( typeof(ProtectedAttribute) ) );
        }

        /// <summary>
        /// Used only by the serializer, and the context argument is ignored.
        /// </summary>
        protected AsyncInitializedObjectAspect( PortableFormatterConstructorContext context ) { }


        // ReSharper disable once UnusedMember.Global
        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {
            }

            /// <summary>
            /// The aspect declares no fields, so serialization writes no arguments and
            /// deserialization reads none. The casts only check the object's type.
            /// </summary>
            public override void SerializeObject(
                object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                var typedObj = (AsyncInitializedObjectAspect) obj;
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var typedObj = (AsyncInitializedObjectAspect) obj;
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // A null context is enough because the constructor never reads it.
                return new AsyncInitializedObjectAspect( null );
            }
        }
    }
}
