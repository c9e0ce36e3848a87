/*
 * Models one logged operation as a mutable value type. It carries a logger, a context, verbosity
 * options, an operation name, and a typed payload with the delegate that renders it. Initialize
 * fills these fields, and Write later replays the payload and name into a record builder. Every
 * SetSuccess, SetFailure and SetException overload packages its extra name/value properties, then
 * hands the struct to the matching LoggingActivityExtensions helper with `ref this`, so that
 * helper updates the caller's own instance. Suspend and Resume bypass those helpers and forward
 * only the context to the logger.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Fluent
{
    /// <summary>
    /// T is the type of the payload captured by Initialize and rendered by WriteAction; it can be
    /// any type and is stored by value in Parameters. Because this is a struct, each assignment or
    /// by-value pass makes an independent copy, and closing or disposing one copy leaves the others
    /// as they were.
    /// </summary>
    public struct SemanticActivity<T> : ISemanticActivity, ILoggingActivity, IDisposable, ILoggingActivityInitialize<T>, IFluent<SemanticActivity<T>, LoggingPropertyValueCollection>
#pragma warning disable 420
    {
        /// <summary>
        /// Fills the fields in one step after the struct has been default-constructed; before this
        /// runs, Logger, Context, OperationName and WriteAction are null. As an explicit interface
        /// member on a struct it changes only the instance it runs on, so calling it through the
        /// interface on a boxed copy leaves the original variable unchanged. CloseProperties is not
        /// assigned here and keeps whatever value the instance already had.
        /// </summary>
        void ILoggingActivityInitialize<T>.Initialize(ILogger2 logger, ILoggingContext context, bool emitSuccessMessage, VerbosityOptions level, string text, [In] ref T parameters, WriteAction<T> writeAction)
        {
            // Kept exactly as passed; nothing in this struct reads it again except through the
            // IsSuccessMessageEnabled getter.
            this.IsSuccessMessageEnabled = emitSuccessMessage;
            // Null here makes Suspend and Resume silent no-ops, because both call the logger
            // through a null-conditional operator.
            this.Logger = logger;
            this.Context = context;
            // The verbosity options are stored once and read on every access of SuccessLevel and
            // ExceptionLevel, so nothing is cached separately from this field.
            this.level = level;
            this.OperationName = text;
            // WriteAction and Parameters must be set together, since Write hands exactly this
            // field to exactly this delegate.
            this.WriteAction = writeAction;
            // The payload is assigned out of the reference argument, so for a value type T later
            // changes to the caller's variable do not reach this field; for a reference type only
            // the reference is copied.
            this.Parameters = parameters;
        }

        /// <summary>
        /// Always answers true through ILoggingActivity, whether or not Initialize has run.
        /// </summary>
        bool ILoggingActivity.IsSemantic => true;
        /// <summary>
        /// The setter is private and only Initialize assigns it, so the value stays fixed for the
        /// life of an initialized instance unless Initialize is called again.
        /// </summary>
        public bool IsSuccessMessageEnabled { get; private set; }
 
        
        /// <summary>
        /// Recomputed from the stored options on every read; both levels therefore always follow
        /// the VerbosityOptions given to Initialize.
        /// </summary>
        public LogLevel SuccessLevel => this.level.Default.Value;
        public LogLevel ExceptionLevel => this.level.Exception.Value;
 
        /// <summary>
        /// Null on a default instance. Suspend and Resume guard against that, while Write never
        /// looks at the logger at all.
        /// </summary>
        public ILogger2 Logger { get; private set; }
        
        /// <summary>
        /// Passed unchanged to the logger by Suspend and Resume. The closing helpers receive it
        /// through the struct reference rather than as a separate argument.
        /// </summary>
        public ILoggingContext Context { get; private set; }

        /// <summary>
        /// Private and only surfaced through SuccessLevel and ExceptionLevel; no method here
        /// modifies it after Initialize.
        /// </summary>
        private VerbosityOptions level;

        /// <summary>
        /// A field rather than a property so Write can pass it by reference to WriteAction, because
        /// C# does not allow a property to be used as a ref argument.
        /// </summary>
        internal T Parameters;

        /// <summary>
        /// The text given to Initialize; Write passes it to WriteAction together with the payload.
        /// </summary>
        public string OperationName { get; private set; }
        /// <summary>
        /// Renders Parameters into a record builder. Write calls it without a null check, so Write
        /// requires Initialize to have supplied a delegate first.
        /// </summary>
        internal WriteAction<T> WriteAction { get; private set; }

        /// <summary>
        /// Assigned in this struct only by WithOptions. An instance that was default-constructed
        /// and then initialized still has null here.
        /// </summary>
        public LoggingPropertyValueCollection CloseProperties { get; private set; }

        /// <summary>
        /// Exposes CloseProperties as the options value read through the IFluent contract.
        /// </summary>
        LoggingPropertyValueCollection IFluent<SemanticActivity<T>, LoggingPropertyValueCollection>.Options => this.CloseProperties;
        
        /// <summary>
        /// Returns a modified copy instead of changing the receiver: the receiver keeps its old
        /// CloseProperties, while the returned struct carries the new collection.
        /// </summary>
        SemanticActivity<T> IFluent<SemanticActivity<T>, LoggingPropertyValueCollection>.WithOptions(LoggingPropertyValueCollection properties)
        {
            // Assigning `this` to a local copies every field of the struct, including the stored
            // payload. Both copies then point at the same Logger, Context and WriteAction objects
            // but are closed independently.
            SemanticActivity<T> clone = this;
            clone.CloseProperties = properties;
            return clone;
        }
        
        public bool IsSemantic { get; }

        /// <summary>
        /// Passes the struct by reference so DisposeImpl can update this very instance; disposing a
        /// copy would update only that copy. The explicit IDisposable.Dispose below runs the same
        /// helper, so either binding disposes the same way.
        /// </summary>
        public void Dispose() => LoggingActivityExtensions.DisposeImpl(ref this);
        

        /// <summary>
        /// Replays the captured operation into the given builder. The delegate receives the
        /// builder, the operation name and a reference to the payload field, so a delegate that
        /// assigns through that reference changes the stored payload.
        /// </summary>
        void ILoggingActivity.Write(ILogRecordBuilder recordBuilder)
        {
            // Dereferenced without a null check; on a default instance whose Initialize never ran
            // this call throws instead of writing anything.
            this.WriteAction(recordBuilder, this.OperationName, ref Parameters);
        }

        /// <summary>
        /// Implements <see cref="IDisposable"/>.
        /// </summary>
        void IDisposable.Dispose()
            => LoggingActivityExtensions.DisposeImpl(ref this);
        
        
        /// <summary>
        /// Property-less failure: a default CallerInfo is created here and the hidden caller-aware
        /// overload does the actual work.
        /// </summary>
        public void SetFailure()
        {
            // A default CallerInfo; the overloads that take it by reference let a caller pass its
            // own filled-in value instead of this one.
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(ref callerInfo);
        }
        
        /// <summary>
        /// Hidden from IntelliSense by EditorBrowsableState.Never but still callable. Forwards with
        /// the text "Failed", null for the argument after the text, SemanticLogger.NullParameter as
        /// the payload and a null exception. NullParameter goes by reference, which is why a shared
        /// field is named here rather than a literal.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetFailure(ref CallerInfo callerInfo)
             => LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failed", null, ref SemanticLogger.NullParameter, SemanticLogger.WriteToRecordBuilder, null);
             
    
        /// <summary>
        /// Accepts name/value pairs whose values are typed as object, so value types are boxed
        /// while the array is built, unlike the typed overloads further down. A call with no
        /// arguments binds to the parameterless SetFailure instead, because C# prefers a candidate
        /// applicable in its normal form.
        /// </summary>
        public void SetFailure(params (string Propery, object Value)[] parameters)
        {
            // Same wrapping pattern as every public convenience overload here: a fresh default
            // CallerInfo, then a call to the form that takes it by reference.
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameters, ref callerInfo);
        }
        
        /// <summary>
        /// Hidden caller-aware form that passes the array variable itself by reference as the
        /// payload, with the text "Failure" and no exception. SemanticLogger.WriteToRecordBuilder
        /// is the renderer, as in every closing overload of this struct; an explicit null array is
        /// passed through unchanged.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetFailure((string Propery, object Value)[] parameters, ref CallerInfo callerInfo)
             => LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref parameters, SemanticLogger.WriteToRecordBuilder, null);
 
    
        /// <summary>
        /// Records an exception without extra properties by delegating to the hidden overload with
        /// a default CallerInfo.
        /// </summary>
        public void SetException(Exception exception)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, ref callerInfo);
        }
        
        /// <summary>
        /// Same argument shape as the property-less failure path, except that the text is
        /// "Exception" and the exception object takes the final slot instead of null; a null
        /// exception is forwarded as is.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetException(Exception exception, ref CallerInfo callerInfo)
             => LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref SemanticLogger.NullParameter, SemanticLogger.WriteToRecordBuilder, exception);
             
    
        /// <summary>
        /// Combines an exception with boxed name/value pairs. A call that supplies only the
        /// exception binds to SetException(Exception) rather than to this overload with an empty
        /// array.
        /// </summary>
        public void SetException(Exception exception, params (string Propery, object Value)[] parameters)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameters, ref callerInfo);
        }
        
        /// <summary>
        /// The array is passed by reference as the payload and the exception as the last argument,
        /// again with the text "Exception".
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetException(Exception exception, (string Propery, object Value)[] parameters, ref CallerInfo callerInfo)
             => LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref parameters, SemanticLogger.WriteToRecordBuilder, exception);
 
    
        /// <summary>
        /// Marks success with no extra properties through the hidden caller-aware overload.
        /// </summary>
        public void SetSuccess()
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(ref callerInfo);
        }
        
        /// <summary>
        /// SetSuccessImpl takes fewer arguments than the failure and exception helpers: no text and
        /// no exception, only null, the payload reference and the renderer. Here the payload is
        /// SemanticLogger.NullParameter.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetSuccess(ref CallerInfo callerInfo)
             => LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref SemanticLogger.NullParameter, SemanticLogger.WriteToRecordBuilder);
             
    
        /// <summary>
        /// Boxed name/value variant of success; a bare SetSuccess() call resolves to the
        /// parameterless overload, not to this one.
        /// </summary>
        public void SetSuccess(params (string Propery, object Value)[] parameters)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameters, ref callerInfo);
        }
        
        /// <summary>
        /// Passes the array by reference to the same success helper that the typed overloads below
        /// call with a tuple payload.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetSuccess((string Propery, object Value)[] parameters, ref CallerInfo callerInfo)
             => LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref parameters, SemanticLogger.WriteToRecordBuilder);
 
    
        /// <summary>
        /// Suspend and Resume read only Logger and Context and change no field of the struct, so
        /// calling them on any copy of the activity has the same effect.
        /// </summary>
        public void Suspend()
        {
            CallerInfo callerInfo = new CallerInfo();
            this.Suspend(ref callerInfo);
        }

        /// <summary>
        /// The null-conditional call makes this a no-op on a default instance, where Logger is
        /// null; otherwise the logger receives the stored context and the caller information.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Suspend(ref CallerInfo callerInfo)
            => this.Logger?.SuspendActivity(this.Context, ref callerInfo);
            
        /// <summary>
        /// Counterpart of Suspend, built the same way with a default CallerInfo.
        /// </summary>
        public void Resume()
        {
            CallerInfo callerInfo = new CallerInfo();
            this.Resume(ref callerInfo);
        }
        /// <summary>
        /// Like Suspend, does nothing when Logger is null and otherwise forwards the context and
        /// caller information to the logger.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Resume(ref CallerInfo callerInfo)
            => this.Logger?.ResumeActivity(this.Context, ref callerInfo);

 
    
        /// <summary>
        /// Typed overloads start here: each property is a (name, value) ValueTuple whose value
        /// keeps its static type instead of being converted to object. SetException(ex, ("Count",
        /// 3)) binds here with T1 = int rather than to the params overload, so no params array is
        /// built for the call.
        /// </summary>
        public void SetException<T1>(Exception exception, ValueTuple<string, T1> parameter1)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, ref callerInfo);
        }
        
        /// <summary>
        /// With a single pair, the pair itself is the payload and no wrapping tuple is created.
        /// </summary>
        public void SetException<T1>(Exception exception, ValueTuple<string, T1> parameter1, ref CallerInfo callerInfo)
        {
            ValueTuple<string, T1> tuple = parameter1;
            // The local copy of the pair is passed by reference, together with the exception and
            // the text "Exception".
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// One typed property on failure; binds ahead of the params overload just as the
        /// single-pair SetException does.
        /// </summary>
        public void SetFailure<T1>(ValueTuple<string, T1> parameter1)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, ref callerInfo);
        }
        
        /// <summary>
        /// Passes the text "Failure", null for the argument after it, the pair by reference and a
        /// null exception.
        /// </summary>
        public void SetFailure<T1>(ValueTuple<string, T1> parameter1, ref CallerInfo callerInfo)
        {
            ValueTuple<string, T1> tuple = parameter1;
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// One typed property on success, through a default CallerInfo.
        /// </summary>
        public void SetSuccess<T1>(ValueTuple<string, T1> parameter1)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, ref callerInfo);
        }
        
        /// <summary>
        /// The success helper receives null, the single pair by reference and the renderer, with no
        /// text and no exception.
        /// </summary>
        public void SetSuccess<T1>(ValueTuple<string, T1> parameter1, ref CallerInfo callerInfo)
        {
            ValueTuple<string, T1> tuple = parameter1;
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Two typed pairs: SetException(ex, ("Id", 7), ("Name", "x")) infers T1 = int and T2 =
        /// string.
        /// </summary>
        public void SetException<T1, T2>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, ref callerInfo);
        }
        
        /// <summary>
        /// Both pairs are wrapped in one ValueTuple so a single generic payload of type ((string,
        /// T1), (string, T2)) reaches the helper. Item1 is the first pair and Item2 the second,
        /// keeping the argument order.
        /// </summary>
        public void SetException<T1, T2>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>>(parameter1, parameter2);
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Two typed properties on failure, forwarded with a default CallerInfo.
        /// </summary>
        public void SetFailure<T1, T2>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, ref callerInfo);
        }
        
        /// <summary>
        /// Builds the same two-pair payload shape as SetException and passes null for the
        /// exception.
        /// </summary>
        public void SetFailure<T1, T2>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>>(parameter1, parameter2);
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Two typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, ref callerInfo);
        }
        
        /// <summary>
        /// Same two-pair payload as the failure and exception forms, handed to SetSuccessImpl.
        /// </summary>
        public void SetSuccess<T1, T2>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>>(parameter1, parameter2);
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Three typed pairs, forwarded with a default CallerInfo.
        /// </summary>
        public void SetException<T1, T2, T3>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, ref callerInfo);
        }
        
        /// <summary>
        /// A flat three-element tuple of pairs. ValueTuple holds up to seven ordinary items, so
        /// counts up to seven need no nesting.
        /// </summary>
        public void SetException<T1, T2, T3>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>>(parameter1, parameter2, parameter3);
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Three typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, ref callerInfo);
        }
        
        /// <summary>
        /// Flat three-pair payload with the text "Failure" and a null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>>(parameter1, parameter2, parameter3);
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Three typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2, T3>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, ref callerInfo);
        }
        
        /// <summary>
        /// Flat three-pair payload passed to the success helper.
        /// </summary>
        public void SetSuccess<T1, T2, T3>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>>(parameter1, parameter2, parameter3);
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Four typed pairs with an exception.
        /// </summary>
        public void SetException<T1, T2, T3, T4>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, parameter4, ref callerInfo);
        }
        
        /// <summary>
        /// Item1 to Item4 of the flat tuple hold parameter1 to parameter4 in order.
        /// </summary>
        public void SetException<T1, T2, T3, T4>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>>(parameter1, parameter2, parameter3, parameter4);
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Four typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, parameter4, ref callerInfo);
        }
        
        /// <summary>
        /// Same four-item shape, with the text "Failure" and a null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>>(parameter1, parameter2, parameter3, parameter4);
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Four typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, parameter4, ref callerInfo);
        }
        
        /// <summary>
        /// Four-item payload passed to SetSuccessImpl.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>>(parameter1, parameter2, parameter3, parameter4);
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Five typed pairs with an exception.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, parameter4, parameter5, ref callerInfo);
        }
        
        /// <summary>
        /// Flat five-item payload; the exception goes separately as the last argument.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>>(parameter1, parameter2, parameter3, parameter4, parameter5);
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Five typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, parameter4, parameter5, ref callerInfo);
        }
        
        /// <summary>
        /// Same five-item shape with a null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>>(parameter1, parameter2, parameter3, parameter4, parameter5);
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Five typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, parameter4, parameter5, ref callerInfo);
        }
        
        /// <summary>
        /// Five-item payload passed to the success helper.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>>(parameter1, parameter2, parameter3, parameter4, parameter5);
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Six typed pairs with an exception.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, ref callerInfo);
        }
        
        /// <summary>
        /// Flat six-item payload, still within ValueTuple's seven plain items.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6);
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Six typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, ref callerInfo);
        }
        
        /// <summary>
        /// Six-item payload with the text "Failure" and a null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6);
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Six typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, ref callerInfo);
        }
        
        /// <summary>
        /// Six-item payload passed to SetSuccessImpl.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6);
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Seven typed pairs, the last count that fits a flat ValueTuple.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, ref callerInfo);
        }
        
        /// <summary>
        /// Item7 holds parameter7. Beyond this count the eighth tuple slot can no longer hold a
        /// plain pair.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7);
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Seven typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, ref callerInfo);
        }
        
        /// <summary>
        /// Flat seven-item payload with a null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7);
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Seven typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, ref callerInfo);
        }
        
        /// <summary>
        /// Flat seven-item payload passed to the success helper.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7);
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Eight typed pairs with an exception.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7, T8>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, ref callerInfo);
        }
        
        /// <summary>
        /// ValueTuple's eighth type parameter is TRest and must itself be a tuple, so parameter8
        /// goes into a one-element ValueTuple as Rest. The payload reaches parameter8 as
        /// tuple.Rest.Item1, while Item1 to Item7 stay flat.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7, T8>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>>(parameter8));
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Eight typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, ref callerInfo);
        }
        
        /// <summary>
        /// Same nested shape, with the first seven pairs flat and parameter8 inside Rest, plus a
        /// null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>>(parameter8));
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Eight typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, ref callerInfo);
        }
        
        /// <summary>
        /// Eight-pair nested payload passed to SetSuccessImpl.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>>(parameter8));
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Nine typed pairs with an exception.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9, ref callerInfo);
        }
        
        /// <summary>
        /// Rest now holds the two-element tuple (parameter8, parameter9), so parameter9 is reached
        /// as tuple.Rest.Item2.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>(parameter8, parameter9));
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Nine typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9, ref callerInfo);
        }
        
        /// <summary>
        /// Nested nine-pair payload with the text "Failure" and a null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>(parameter8, parameter9));
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Nine typed properties on success.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9, ref callerInfo);
        }
        
        /// <summary>
        /// Nine-pair payload whose Rest carries pairs eight and nine, passed to the success helper.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>>(parameter8, parameter9));
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    
        /// <summary>
        /// Ten typed pairs, the largest typed overload in this struct. Calls with more pairs must
        /// use the params array overload, which boxes the values.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ValueTuple<string, T10> parameter10)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetException(exception, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9, parameter10, ref callerInfo);
        }
        
        /// <summary>
        /// Rest holds the three-element tuple (parameter8, parameter9, parameter10); for example
        /// parameter10 is tuple.Rest.Item3.
        /// </summary>
        public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(Exception exception, ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ValueTuple<string, T10> parameter10, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>(parameter8, parameter9, parameter10));
            LoggingActivityExtensions.SetExceptionImpl(ref this, ref callerInfo, "Exception", null, ref tuple, SemanticLogger.WriteToRecordBuilder, exception);
        }
    
        /// <summary>
        /// Ten typed properties on failure.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ValueTuple<string, T10> parameter10)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetFailure(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9, parameter10, ref callerInfo);
        }
        
        /// <summary>
        /// Nested ten-pair payload with the text "Failure" and a null exception.
        /// </summary>
        public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ValueTuple<string, T10> parameter10, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>(parameter8, parameter9, parameter10));
            LoggingActivityExtensions.SetFailureImpl(ref this, ref callerInfo, "Failure", null, ref tuple, SemanticLogger.WriteToRecordBuilder, null);
        }
    
        /// <summary>
        /// Ten typed properties on success, forwarded with a default CallerInfo.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ValueTuple<string, T10> parameter10)
        {
            CallerInfo callerInfo = new CallerInfo();
            this.SetSuccess(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, parameter9, parameter10, ref callerInfo);
        }
        
        /// <summary>
        /// Ten-pair payload passed to SetSuccessImpl with the shared WriteToRecordBuilder renderer.
        /// </summary>
        public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(ValueTuple<string, T1> parameter1, ValueTuple<string, T2> parameter2, ValueTuple<string, T3> parameter3, ValueTuple<string, T4> parameter4, ValueTuple<string, T5> parameter5, ValueTuple<string, T6> parameter6, ValueTuple<string, T7> parameter7, ValueTuple<string, T8> parameter8, ValueTuple<string, T9> parameter9, ValueTuple<string, T10> parameter10, ref CallerInfo callerInfo)
        {
            ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>> tuple = new ValueTuple<ValueTuple<string, T1>, ValueTuple<string, T2>, ValueTuple<string, T3>, ValueTuple<string, T4>, ValueTuple<string, T5>, ValueTuple<string, T6>, ValueTuple<string, T7>, ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>>(parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, new ValueTuple<ValueTuple<string, T8>, ValueTuple<string, T9>, ValueTuple<string, T10>>(parameter8, parameter9, parameter10));
            LoggingActivityExtensions.SetSuccessImpl(ref this, ref callerInfo, null, ref tuple, SemanticLogger.WriteToRecordBuilder);
        }
    }
#pragma warning restore 420
}
