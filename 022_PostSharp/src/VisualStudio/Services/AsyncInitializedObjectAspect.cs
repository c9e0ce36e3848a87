/*
 * Makes each instance of a target type start its asynchronous initialization as soon as
 * construction completes. It also checks at build time that such types cannot be built directly
 * through a public or internal constructor unless they carry an export or safe attribute. The
 * aspect holds no state, so its serializer writes nothing and rebuilds it through the protected
 * constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.ComponentModel.Composition;

using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Ordered before threading aspects, and strict multicast inheritance applies the aspect to
    /// derived types too.
    /// </summary>
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Threading )]
    [MulticastAttributeUsage( Inheritance = MulticastInheritance.Strict )]
    [Serializer( typeof(Serializer) )]
    public class AsyncInitializedObjectAspect : InstanceLevelAspect
    {
        public AsyncInitializedObjectAspect()
        {
        }

        /// <summary>
        /// The cast assumes the target derives from AsyncInitializedObject; the application-closing
        /// token lets initialization be cancelled on shutdown.
        /// </summary>
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
        [OnInstanceConstructedAdvice( LinesOfCodeAvoided = 0 )]
        public void OnInstanceConstructed()
        {
            ((AsyncInitializedObject)this.Instance).BeginInitialize( ApplicationClosingCancellation.Token );
        }

        /// <summary>
        /// Fails with error MY013 only when all three conditions hold: the type has no Export,
        /// OwnExport or SafeAsyncInitializedObject attribute, it is top-level or nested public, and
        /// it has a public or internal constructor. A private nested class with a public
        /// constructor therefore passes.
        /// </summary>
        public override bool CompileTimeValidate( Type type )
        {
            bool decorated = type.IsDefined( typeof(ExportAttribute) )
                             || type.IsDefined( typeof(OwnExportAttribute) )
                             || type.IsDefined( typeof(SafeAsyncInitializedObjectAttribute) );

            if (!decorated 
                && (!type.IsNested || type.IsNestedPublic)
                && HasPublicConstructor(type))
            {
                Message.Write(
                    type,
                    SeverityType.Error,
                    "MY013",
                    "{0} cannot contain a public or internal constructor because it is an AsyncInitializedObjectAspect. Use an async factory method.",
                    type );

                return false;
            }

            return true;
        }

        /// <summary>
        /// NonPublic is included so that internal (IsAssembly) constructors are found, while
        /// constructors marked [Protected] are not counted.
        /// </summary>
        private static bool HasPublicConstructor(Type type)
        {
            return type.GetConstructors( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )
                .Any(
                    c => (c.IsPublic || c.IsAssembly) && !c.IsDefined( typeof(ProtectedAttribute) ) );
        }

        [SuppressMessage( "ReSharper", "UnusedParameter.Local" )]
        protected AsyncInitializedObjectAspect( PortableFormatterConstructorContext context )
        {
        }

        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {
            }

            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var instance = (AsyncInitializedObjectAspect) obj;
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var instance = (AsyncInitializedObjectAspect) obj;
            }

            /// <summary>
            /// Builds the aspect through the serialization constructor, passing a null context,
            /// which that constructor ignores.
            /// </summary>
            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new AsyncInitializedObjectAspect( null );
            }
        }
    }
}
