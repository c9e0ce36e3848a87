/*
 * Restricts imports to properties that can wait for asynchronous resolution, and adapts the
 * synchronous lookup entry points to the asynchronous ones. Validation accepts an AsyncRef<T>
 * property in any type. It accepts a plain property only when the declaring type derives from
 * AsyncInitializedObject, and then flags the aspect for auto-initialization. The synchronous
 * GetServiceCore and GetServicesCore start the asynchronous lookup and succeed only when it has
 * already completed by the time the call returns.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

using System;
using System.Collections;

namespace PostSharp.VisualStudio.Services.Locator
{
    [Serializer( typeof (Serializer) )]
    public abstract class AsyncImportAttribute : ImportBaseAttribute
    {
        protected AsyncImportAttribute( Type contractType ) : base( contractType )
        {
        }

        protected AsyncImportAttribute()
        {
        }

        public override bool CompileTimeValidate( LocationInfo locationInfo )
        {
            if ( !base.CompileTimeValidate( locationInfo ) )
            {
                return false;
            }

            if ( !this.IsAsyncRefLocationType )
            {
                if ( !this.IsAsyncInitializedDeclaringType )
                {
                    Message.Write( locationInfo, SeverityType.Error, "MY003",
                                   "{0} must be of type AsyncRef<T>, where T is the " +
                                   "service to import.", locationInfo );

                    return false;
                }

                // Sets the flag that makes RuntimeInitialize register this aspect with
                // AsyncInitializedObject. The serializer persists the flag, so this build-time
                // decision carries over to run time.
                this.AddAsyncAutoInitializedLocation();
            }

            return true;
        }

        protected override void GetServicesCore( IList list )
        {
            // GetServicesCoreAsync appends to the caller's list itself, so the list holds the
            // results only if that task has already completed. A pending task is left running and
            // the call throws instead of blocking on it.
            if ( !this.GetServicesCoreAsync( list ).IsCompleted )
            {
                throw new InvalidOperationException(
                                                    "Cannot access the service before it has been initialized." );
            }
        }

        protected sealed override object GetServiceCore()
        {
            var task = this.GetServiceCoreAsync();
            // A pending lookup is rejected rather than waited on. On a completed task, Result
            // rethrows a fault wrapped in AggregateException.
            if ( !task.IsCompleted )
            {
                throw new InvalidOperationException(
                                                    "Cannot access the service before it has been initialized." );
            }

            return task.Result;
        }

        #region Serialization

        protected AsyncImportAttribute( PortableFormatterConstructorContext context )
            : base( context )
        {
        }

        public class Serializer : ImportBaseAttribute.Serializer
        {
            public Serializer()
            {
            }

            public override void SerializeObject( object obj,
                                                  IArgumentsWriter constructorArguments,
                                                  IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
                AsyncImportAttribute castObj = (AsyncImportAttribute) obj;
            }

            public override void DeserializeFields( object obj,
                                                    IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
                AsyncImportAttribute castObj = (AsyncImportAttribute) obj;
            }

            public override object CreateInstance( Type type,
                                                   IArgumentsReader constructorArguments )
            {
                // The abstract type cannot be created here; a concrete subclass's serializer, such
                // as MefImportAttribute's, overrides CreateInstance.
                throw new InvalidOperationException();
            }
        }

        #endregion
    }
}
