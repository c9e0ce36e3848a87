/*
 * Keeps the older Laos aspect API compiling on top of PostSharp.Aspects. The boundary, invocation
 * and exception aspect classes seal the new framework's overrides and send each one to a
 * legacy-signature virtual method. Execution arguments are converted to MethodExecutionEventArgs
 * before the legacy handler runs and copied back afterwards, so changes the handler makes reach
 * the woven method. Each two-argument CompileTimeInitialize runs the base implementation first,
 * then the one-argument legacy hook. The utility, serializer, binder and state bag types keep
 * their public shape, but every member throws NotSupportedException. IObjectConstruction describes
 * an object by its type name, constructor arguments and named property values.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Reflection;
using System.Text;
using System.Runtime.Remoting;

using PostSharp.Aspects;
using PostSharp.Aspects.Serialization;
using PostSharp.Aspects.Configuration;

using PostSharp.Laos;
using PostSharp.Laos.Serializers;


#pragma warning disable 618,612,0419

namespace PostSharp.Laos {
    /// <summary>
    /// Boundary aspect for legacy code: subclasses override the MethodExecutionEventArgs overloads,
    /// because the MethodExecutionArgs overrides below are sealed.
    /// </summary>
    [Serializable]
    public abstract class OnMethodBoundaryAspect :
        PostSharp.Aspects.OnMethodBoundaryAspect {


        /// <summary>
        /// Legacy compile-time hook with an empty default; it only receives the method, never the
        /// AspectInfo.
        /// </summary>
        public virtual void CompileTimeInitialize( MethodBase method ) {
        }

        public sealed override void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo ) {
            // The base initialization runs before the legacy hook, so the framework's own setup is
            // done by the time the derived class sees the method.
            base.CompileTimeInitialize( method, aspectInfo );
            this.CompileTimeInitialize( method );
        }


        public virtual void OnEntry( MethodExecutionEventArgs eventArgs ) {
        }

        public virtual void OnExit( MethodExecutionEventArgs eventArgs ) {
        }

        public virtual void OnSuccess( MethodExecutionEventArgs eventArgs ) {
        }

        public virtual void OnException( MethodExecutionEventArgs eventArgs ) {
        }

        /// <summary>
        /// Requests no advice optimization, because the body always reads and writes the whole
        /// argument object through Convert and ConvertBack.
        /// </summary>
        [Aspects.Internals.MethodExecutionAdviceOptimization( Aspects.Internals.MethodExecutionAdviceOptimizations.None )]
        public sealed override void OnEntry( MethodExecutionArgs args ) {
            // Convert builds the legacy argument object, the virtual handler works on it, and
            // ConvertBack writes its state into args so that changes made in the handler take
            // effect. Without the last step those changes would be lost.
            MethodExecutionEventArgs newArgs = MethodExecutionEventArgs.Convert( args );
            this.OnEntry( newArgs );
            MethodExecutionEventArgs.ConvertBack( newArgs, args );
        }

        [Aspects.Internals.MethodExecutionAdviceOptimization( Aspects.Internals.MethodExecutionAdviceOptimizations.None )]
        public sealed override void OnException( MethodExecutionArgs args ) {
            MethodExecutionEventArgs newArgs = MethodExecutionEventArgs.Convert( args );
           // Same round trip as OnEntry; ConvertBack after the handler is what lets changes made
           // while handling the exception reach args.
           this.OnException( newArgs );
            MethodExecutionEventArgs.ConvertBack( newArgs, args );
        }

        [Aspects.Internals.MethodExecutionAdviceOptimization( Aspects.Internals.MethodExecutionAdviceOptimizations.None )]
        public sealed override void OnExit( MethodExecutionArgs args ) {
            MethodExecutionEventArgs newArgs = MethodExecutionEventArgs.Convert( args );
            this.OnExit( newArgs );
            MethodExecutionEventArgs.ConvertBack( newArgs, args );
        }

        [Aspects.Internals.MethodExecutionAdviceOptimization( Aspects.Internals.MethodExecutionAdviceOptimizations.None )]
        public sealed override void OnSuccess( MethodExecutionArgs args ) {
            MethodExecutionEventArgs newArgs = MethodExecutionEventArgs.Convert( args );
            this.OnSuccess( newArgs );
            MethodExecutionEventArgs.ConvertBack( newArgs, args );
        }

        /// <summary>
        /// Returns None by default; nothing in this class reads the result.
        /// </summary>
        public virtual OnMethodBoundaryAspectOptions GetOptions() {
            return OnMethodBoundaryAspectOptions.None;
        }
    }

    /// <summary>
    /// Interception aspect for legacy code: the sealed OnInvoke wraps the new arguments and hands
    /// them to OnInvocation.
    /// </summary>
    [Serializable]
    [Obsolete( "Replaced by PostSharp.Aspects.MethodInterceptionAspect." )]
    public abstract class OnMethodInvocationAspect : PostSharp.Aspects.MethodInterceptionAspect {


        /// <summary>
        /// Empty legacy compile-time hook, called by the sealed overload below after the base
        /// initialization.
        /// </summary>
        public virtual void CompileTimeInitialize( MethodBase method ) {

        }

        public sealed override void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo ) {
            base.CompileTimeInitialize( method, aspectInfo );
            this.CompileTimeInitialize( method );
        }


        /// <summary>
        /// Calling Proceed by default means a subclass that does not override this runs the
        /// intercepted method unchanged; an override that never calls Proceed skips the original
        /// call.
        /// </summary>
        public virtual void OnInvocation( MethodInvocationEventArgs eventArgs ) {
            eventArgs.Proceed();
        }



        [Aspects.Internals.MethodInterceptionAdviceOptimization( Aspects.Internals.MethodInterceptionAdviceOptimizations.None )]
        public sealed override void OnInvoke( MethodInterceptionArgs args ) {
            // The legacy arguments are built around args itself, with no ConvertBack step
            // afterwards.
            MethodInvocationEventArgs invocationEventArgs = new MethodInvocationEventArgs( args );
            this.OnInvocation( invocationEventArgs );
        }




        /// <summary>
        /// Marked obsolete with error set, so any code that calls it fails to compile; the body is
        /// never meant to run.
        /// </summary>
        [Obsolete( "This method is not available any more and cannot be emulated.", true )]
        public virtual OnMethodInvocationAspectOptions GetOptions() {
            return OnMethodInvocationAspectOptions.None;
        }

        /// <summary>
        /// Returns null by default; nothing in this class reads the result.
        /// </summary>
        public virtual InstanceTagRequest GetInstanceTagRequest() {
            return null;
        }
    }

    /// <summary>
    /// Exception aspect for legacy code; it has the same structure as the boundary aspect, but only
    /// for the exception advice.
    /// </summary>
    [Serializable]
    [Obsolete( "Replaced by PostSharp.Aspects.OnExceptionAspect." )]
    public abstract class OnExceptionAspect : 
        PostSharp.Aspects.OnExceptionAspect {

        /// <summary>
        /// Returns None by default; nothing in this class reads the result.
        /// </summary>
        public virtual OnExceptionAspectOptions GetOptions() {
            return OnExceptionAspectOptions.None;
        }


        public virtual void CompileTimeInitialize( MethodBase method ) {
        }

        /// <summary>
        /// Base initialization first, then the legacy hook, as in the other aspect classes.
        /// </summary>
        public sealed override void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo ) {
            base.CompileTimeInitialize( method, aspectInfo );
            this.CompileTimeInitialize( method );
        }



        public virtual void OnException( MethodExecutionEventArgs eventArgs ) {
        }

        [Aspects.Internals.MethodExecutionAdviceOptimization( Aspects.Internals.MethodExecutionAdviceOptimizations.None )]
        public sealed override void OnException( MethodExecutionArgs args ) {
            // The round trip through Convert and ConvertBack lets changes the legacy handler makes
            // to its arguments reach args.
            MethodExecutionEventArgs methodExecutionEventArgs = MethodExecutionEventArgs.Convert( args );
            this.OnException( methodExecutionEventArgs );
            MethodExecutionEventArgs.ConvertBack( methodExecutionEventArgs, args );
        }
    }

    /// <summary>
    /// Marked obsolete with error set, so references fail to compile; both members throw if they
    /// are still reached.
    /// </summary>
    [Obsolete("Replaced by PostSharp.Aspects.AspectUtilities.", true)]
    public sealed class LaosUtils {

        public static InstanceCredentials GetCurrentInstanceCredentials() {
            throw new NotSupportedException();
        }

        public static void InitializeCurrentAspects() {
            throw new NotSupportedException();
        }
    }
}



namespace PostSharp.Laos.Serializers {


    /// <summary>
    /// Unlike the other types here, this is only obsolete as a warning, so it still compiles, but
    /// both members throw NotSupportedException at run time.
    /// </summary>
    [Obsolete( "Replaced by PostSharp.Aspects.Serializers.AspectSerializationBindiner" )]
    public class BinaryLaosSerializationBinder : SerializationBinder {

        public void Retarget( string oldAssemblyName, string newAssemblyName ) {
            throw new NotSupportedException();
        }

        public override Type BindToType( string assemblyName, string typeName ) {
            throw new NotSupportedException();            
        }
    }

    [Obsolete("Replaced by PostSharp.Aspects.Serializers.BinaryAspectSerializer.", true)]
    public class BinaryLaosSerializer : LaosSerializer {

        /// <summary>
        /// The constructor throws, so no instance of this serializer can be created.
        /// </summary>
        public BinaryLaosSerializer() {
            throw new NotSupportedException();
        }


        public override void Serialize( ILaosAspect[] aspects, Stream stream ) {
            throw new NotSupportedException();
        }

        public override ILaosAspect[] Deserialize( Stream stream ) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Static property whose getter and setter both throw NotSupportedException.
        /// </summary>
        public static SerializationBinder Binder {
            get {
                throw new NotSupportedException();
            }
            set {
                throw new NotSupportedException();
            }
        }
    }

    [Obsolete( "Replaced by PostSharp.Aspects.Serializers.MsilAspectSerializer.", true )]
    public sealed class MsilLaosSerializer : LaosSerializer {

        public override void Serialize( ILaosAspect[] aspects, Stream stream ) {
            throw new NotSupportedException();
        }

        public override ILaosAspect[] Deserialize( Stream stream ) {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Keeps the legacy state bag members, named values, nested bags and binary read/write, but
    /// every one of them throws NotSupportedException, including the constructor.
    /// </summary>
    [Obsolete("Replaced by PostSharp.Aspects.Serializers.StateBag.", true)]
    public sealed class StateBag {

        public StateBag() {
            throw new NotSupportedException();
        }

        public void SetValue( string name, string value ) {
            throw new NotSupportedException();
        }

        public string GetValue( string name ) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The indexer throws NotSupportedException on both get and set, just as GetValue and
        /// SetValue do.
        /// </summary>
        public string this[string name] {
            get {
                throw new NotSupportedException();
            }
            set {
                throw new NotSupportedException();
            }
        }

        public StateBag CreateBag( string name ) {
            throw new NotSupportedException();
        }

        public void SetBag( string name, IStateBagSerializable obj ) {
            throw new NotSupportedException();
        }

        public StateBag GetBag( string name ) {
            throw new NotSupportedException();
        }

        public void Serialize( BinaryWriter writer ) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The static factory throws NotSupportedException as well, so no StateBag can be obtained
        /// by any of these members.
        /// </summary>
        public static StateBag Deserialize( BinaryReader reader ) {
            throw new NotSupportedException();
        }

    }

    /// <summary>
    /// Overrides both serializer members, and each of them throws NotSupportedException.
    /// </summary>
    [Obsolete( "Replaced by PostSharp.Aspects.Serializers.StateBagSerializer.", true )]
    public sealed class StateBagSerializer : LaosSerializer {


        public override void Serialize( ILaosAspect[] aspects, Stream stream ) {
            throw new NotSupportedException();
        }

        public override ILaosAspect[] Deserialize( Stream stream ) {
            throw new NotSupportedException();
        }
    }


    [Obsolete("Replaced by PostSharp.Aspects.Serializers.StateBagSerializerException.", true)]
    public class StateBagSerializerException : Exception {

        /// <summary>
        /// Each constructor throws NotSupportedException after the base constructor has run, so
        /// creating this exception always fails with that error instead.
        /// </summary>
        public StateBagSerializerException() {
            throw new NotSupportedException();
        }

        public StateBagSerializerException( string message )
            : base( message ) {
                throw new NotSupportedException();
        }

        public StateBagSerializerException( string message, Exception inner )
            : base( message, inner ) {
                throw new NotSupportedException();
        }

        protected StateBagSerializerException( SerializationInfo info, StreamingContext context )
            : base( info, context ) {
                throw new NotSupportedException();
        }
    }
}

namespace PostSharp.Reflection {

    /// <summary>
    /// Describes how to rebuild an object: the type to create, its constructor arguments by
    /// position, and property values looked up by name.
    /// </summary>
    public interface IObjectConstruction {
        string TypeName { get; }

        /// <summary>
        /// The count of constructor arguments that GetConstructorArgument can be asked for.
        /// </summary>
        int ConstructorArgumentCount { get; }

        object GetConstructorArgument( int index );

        /// <summary>
        /// The property names returned here are the names that GetPropertyValue accepts.
        /// </summary>
        string[] GetPropertyNames();

        object GetPropertyValue( string name );
    }

}
#pragma warning restore 618,612
