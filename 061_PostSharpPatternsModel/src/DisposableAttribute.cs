using PostSharp.Aspects;
using System;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising.Internals;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using System.Diagnostics;
using System.ComponentModel;
using PostSharp.Patterns.Model.Implementation;
using PostSharp.Constraints;
using PostSharp.Serialization;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.DynamicAdvising;
using Expression = System.Linq.Expressions.Expression;
using PostSharp.Patterns.Collections;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// An object level aspect that implements the <see cref="IDisposable"/>. If a reference property contain an aggregatable object
    /// that implements <see cref="IDisposable"/>, then it is also disposed.
    /// </summary>
    [IntroduceInterface(typeof(IDisposable), OverrideAction = InterfaceOverrideAction.Ignore)]
    [MulticastAttributeUsage(Inheritance = MulticastInheritance.Strict)]
    [Serializer(typeof(Serializer))]
    public sealed class DisposableAttribute : AggregatableClientAttribute, IDisposable
    {
        [PNonSerialized]
        private bool isDisposed;

        bool dt;

        /// <summary>
        /// Indicates whether the public methods of the object should throw an <see cref="ObjectDisposedException"/>
        /// when they are called after the <see cref="IDisposable.Dispose"/> method has been called.
        /// The default setting is <c>false</c>.
        /// </summary>
        public bool ThrowObjectDisposedException { get { return dt; } set { dt = value; } }

        public DisposableAttribute()
        {
        }

        protected DisposableAttribute( PortableFormatterConstructorContext context ) : base( context )
        {
        }

        /// <summary>
        /// Introduced member. For internal use only.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        [IntroduceMember( OverrideAction = MemberOverrideAction.OverrideOrFail,
            Visibility = Visibility.Family, IsVirtual = true )]
        [Internal]
        [DebuggerStepThrough]
        public void Dispose( bool disposing )
        {
            if ( this.isDisposed )
                return;

            if (this.AppliedToCurrentType)
            {
                this.Instance.QueryInterface<IAggregatable>()
                    .VisitChildren( ( child, childInfo, state ) =>
                    {
                        IDisposable disposed = child.QueryInterface<IDisposable>( false );
                        disposed?.Dispose();
                        return true;
                    } );
            }

            try
            {
                this.BaseDisposeMethod?.Invoke( disposing );
            }
            finally { this.isDisposed = true; }
        }

        /// <summary>
        /// Introduced member. For internal use only.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        [DebuggerStepThrough]
        [IntroduceMember( OverrideAction = MemberOverrideAction.Ignore )]
        [Internal]
        public void Dispose()
        {
            this.DisposeMethod( true );
            GC.SuppressFinalize( this.Instance );
        }

        private IEnumerable<MethodInfo> GetMethods( Type type )
        {
            if ( !ThrowObjectDisposedException )
                return null;

            return type.GetMethods( BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public );
        }

        /// <summary>
        /// Introduction member. For internal use only.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        [DebuggerStepThrough]
        [OnMethodEntryAdvice( SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
        [MethodPointcut( "GetMethods" )]
        [Internal]
        public void OnMethodEntry( MethodExecutionArgs args )
        {
            if ( this.isDisposed )
            {
                throw new ObjectDisposedException( this.Instance.GetType().Name );
            }
        }

        /// <summary>
        /// A method (actually jus a pointer to a compiler generated method). Internal use only.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        [ImportMember( "Dispose", Order = ImportMemberOrder.BeforeIntroductions ), Internal]
        public Action<bool> BaseDisposeMethod;

        /// <summary>
        /// A method (actually jus a pointer to a compiler generated method). Internal use only.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        [ImportMember( "Dispose", Order = ImportMemberOrder.AfterIntroductions )]
        [Internal]
        public Action<bool> DisposeMethod;

        // Manual implementation of Serialize because `isDisposed` is excluded in groste by [PNonSerialized]
        public class Serializer : AggregatableClientAttribute.Serializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                base.SerializeObject(obj, constructorArguments, initializationArguments);
                var instance = (DisposableAttribute) obj;
                initializationArguments.SetValue("<ThrowObjectDisposedException>k__BackingField", instance.dt, typeof(DisposableAttribute).FullName);
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                base.DeserializeFields(obj, initializationArguments);
                var instance = (DisposableAttribute) obj;
                instance.dt = initializationArguments.GetValue<bool>("<ThrowObjectDisposedException>k__BackingField", typeof(DisposableAttribute).FullName);
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new DisposableAttribute((PortableFormatterConstructorContext) null);
            }
        }

        protected override bool Advise(object obj)
        {
            DisposableServices.Advice(obj, this.ThrowObjectDisposedException);
            return false;
        }

        protected override bool IsEligibleChild(object child, ChildInfo childInfo)
        {
            return child.QueryInterface<IDisposable>( false ) != null;
        }

        protected override void OnAdviseChildFailed(object child)
        {
        }
    }
}
