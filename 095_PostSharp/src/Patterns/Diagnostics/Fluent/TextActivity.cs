using System;
using System.ComponentModel;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
namespace PostSharp.Patterns.Diagnostics.Fluent
{
	/// <summary>
	/// A Fluent API for <see cref="T:M:PostSharp.Patterns.Diagnostics.TextLogger.OpenActivity(PostSharp.Patterns.Diagnostics.Contexts.ILoggingContext,System.String,PostSharp.Patterns.Diagnostics.LogActivity@)"></see>
	/// </summary>
	public struct TextActivity<T> : ITextActivity, ILoggingActivity, IDisposable, ILoggingActivityInitialize<T>, IFluent<TextActivity<T>, LoggingPropertyValueCollection>
	{
		public bool IsSuccessMessageEnabled { get; private set; }

		public LogLevel SuccessLevel => this.level.Default.Value;

		public LogLevel ExceptionLevel => this.level.Exception.Value;

		public ILogger2 Logger { get; private set; }

		public ILoggingContext Context { get; private set; }

		public string OperationName { get; private set; }

		bool ILoggingActivity.IsSemantic => false;

		VerbosityOptions level;

		internal WriteAction<T> WriteAction => this.writeAction;

		WriteAction<T> writeAction;

		internal T Parameters;

		void ILoggingActivityInitialize<T>.Initialize( ILogger2 logger, ILoggingContext context, bool emitSuccessMessage, VerbosityOptions level, string text, in T parameters, WriteAction<T> writeAction )
		{
			this.Logger = logger;
			this.Context = context;
			this.level = level;
			this.IsSuccessMessageEnabled = emitSuccessMessage;
			this.OperationName = text;
			this.writeAction = writeAction;
			this.Parameters = parameters;
		}

		public bool IsSemantic { get; }

		/// <summary>
		/// Gets a collection that will be added to the activity when it is closed and written to the log.
		/// </summary>
		public LoggingPropertyValueCollection CloseProperties { get; private set; }

		LoggingPropertyValueCollection IFluent<TextActivity<T>, LoggingPropertyValueCollection>.Options => this.CloseProperties;

		TextActivity<T> IFluent<TextActivity<T>, LoggingPropertyValueCollection>.WithOptions( LoggingPropertyValueCollection properties )
		{
			TextActivity<T> result = this;
			result.CloseProperties = properties;
			return result;
		}

		/// <summary>
		/// Determines whether the current thread is the owner of the context. If this is the case, and the context has an open
		/// activity, then the activity is disposed. Otherwise, the method does nothing.
		/// </summary>
		public void Dispose()
		{
			LoggingActivityExtensions.DisposeImpl<TextActivity<T>>( ref this );
		}

		void ILoggingActivity.Write( ILogRecordBuilder recordBuilder )
		{
			this.WriteAction( recordBuilder, this.OperationName, ref this.Parameters );
		}

		void IDisposable.Dispose()
		{
			LoggingActivityExtensions.DisposeImpl<TextActivity<T>>( ref this );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		public void SetFailure()
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure( ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetFailure( ref CallerInfo callerInfo )
		{
			ValueTuple value = default(ValueTuple);
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple>( ref this, ref callerInfo, "Failed", null, ref value, new WriteAction<ValueTuple>( TextLogger.WriteToRecordBuilder ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="text">Description of the failure.</param>
		public void SetFailure( string text )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure( text, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="text">Description of the failure.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetFailure( string text, ref CallerInfo callerInfo )
		{
			ValueTuple value = default(ValueTuple);
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple>( ref this, ref callerInfo, "Failed", text, ref value, new WriteAction<ValueTuple>( TextLogger.WriteToRecordBuilder ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="args">Arguments of the description.</param>
		public void SetFailure( string formattingString, params object[] args )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure( formattingString, args, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failed</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="args">Arguments of the description.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetFailure( string formattingString, object[] args, ref CallerInfo callerInfo )
		{
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, object[]>( ref this, ref callerInfo, "Failed", formattingString, ref args, new WriteAction<object[]>( TextLogger.WriteToRecordBuilder ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		public void SetException( Exception exception )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException( exception, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetException( Exception exception, ref CallerInfo callerInfo )
		{
			ValueTuple value = default(ValueTuple);
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple>( ref this, ref callerInfo, "Exception", null, ref value, new WriteAction<ValueTuple>( TextLogger.WriteToRecordBuilder ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="args">Arguments of the description.</param>
		public void SetException( Exception exception, string formattingString, params object[] args )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException( exception, formattingString, args, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="args">Arguments of the description.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetException( Exception exception, string formattingString, object[] args, ref CallerInfo callerInfo )
		{
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, object[]>( ref this, ref callerInfo, "Exception", formattingString, ref args, new WriteAction<object[]>( TextLogger.WriteToRecordBuilder ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		public void SetSuccess()
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess( ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetSuccess( ref CallerInfo callerInfo )
		{
			ValueTuple value = default(ValueTuple);
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple>( ref this, ref callerInfo, null, ref value, new WriteAction<ValueTuple>( TextLogger.WriteToRecordBuilder ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="text">Description of the success.</param>
		public void SetSuccess( string text )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess( text, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="text">Description of the success.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetSuccess( string text, ref CallerInfo callerInfo )
		{
			ValueTuple value = default(ValueTuple);
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple>( ref this, ref callerInfo, text, ref value, new WriteAction<ValueTuple>( TextLogger.WriteToRecordBuilder ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="text">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="args">Arguments of the description.</param>
		public void SetSuccess( string text, params object[] args )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess( text, args, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="text">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="args">Arguments of the description.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetSuccess( string text, object[] args, ref CallerInfo callerInfo )
		{
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, object[]>( ref this, ref callerInfo, text, ref args, new WriteAction<object[]>( TextLogger.WriteToRecordBuilder ) );
		}

		/// <summary>
		/// Suspends the activity.
		/// </summary>
		public void Suspend()
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.Suspend( ref callerInfo );
		}

		/// <summary>
		/// Suspends the activity.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Suspend( ref CallerInfo callerInfo )
		{
			this.Logger?.SuspendActivity( this.Context, ref callerInfo );
		}

		/// <summary>
		/// Resumes the activit after a call to <see cref="M:PostSharp.Patterns.Diagnostics.Fluent.TextActivity`1.Suspend"></see>.
		/// </summary>
		public void Resume()
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.Resume( ref callerInfo );
		}

		/// <summary>
		/// Resumes the activit after a call to <see cref="M:PostSharp.Patterns.Diagnostics.Fluent.TextActivity`1.Suspend"></see>.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Resume( ref CallerInfo callerInfo )
		{
			this.Logger?.ResumeActivity( this.Context, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		public void SetException<T1>( Exception exception, string formattingString, T1 arg1 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1>( exception, formattingString, arg1, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		public void SetException<T1>( Exception exception, string formattingString, T1 arg1, ref CallerInfo callerInfo )
		{
			ValueTuple<T1> value = new ValueTuple<T1>( arg1 );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1>>( TextLogger.WriteToRecordBuilder<T1> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		public void SetFailure<T1>( string formattingString, T1 arg1 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1>( formattingString, arg1, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		public void SetFailure<T1>( string formattingString, T1 arg1, ref CallerInfo callerInfo )
		{
			ValueTuple<T1> value = new ValueTuple<T1>( arg1 );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1>>( TextLogger.WriteToRecordBuilder<T1> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		public void SetSuccess<T1>( string formattingString, T1 arg1 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1>( formattingString, arg1, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		public void SetSuccess<T1>( string formattingString, T1 arg1, ref CallerInfo callerInfo )
		{
			ValueTuple<T1> value = new ValueTuple<T1>( arg1 );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1>>( TextLogger.WriteToRecordBuilder<T1> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		public void SetException<T1, T2>( Exception exception, string formattingString, T1 arg1, T2 arg2 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2>( exception, formattingString, arg1, arg2, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		public void SetException<T1, T2>( Exception exception, string formattingString, T1 arg1, T2 arg2, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2> value = new ValueTuple<T1, T2>( arg1, arg2 );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2>>( TextLogger.WriteToRecordBuilder<T1, T2> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		public void SetFailure<T1, T2>( string formattingString, T1 arg1, T2 arg2 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2>( formattingString, arg1, arg2, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		public void SetFailure<T1, T2>( string formattingString, T1 arg1, T2 arg2, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2> value = new ValueTuple<T1, T2>( arg1, arg2 );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2>>( TextLogger.WriteToRecordBuilder<T1, T2> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		public void SetSuccess<T1, T2>( string formattingString, T1 arg1, T2 arg2 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2>( formattingString, arg1, arg2, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		public void SetSuccess<T1, T2>( string formattingString, T1 arg1, T2 arg2, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2> value = new ValueTuple<T1, T2>( arg1, arg2 );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2>>( TextLogger.WriteToRecordBuilder<T1, T2> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		public void SetException<T1, T2, T3>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3>( exception, formattingString, arg1, arg2, arg3, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		public void SetException<T1, T2, T3>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3> value = new ValueTuple<T1, T2, T3>( arg1, arg2, arg3 );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3>>( TextLogger.WriteToRecordBuilder<T1, T2, T3> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3>( string formattingString, T1 arg1, T2 arg2, T3 arg3 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3>( formattingString, arg1, arg2, arg3, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3>( string formattingString, T1 arg1, T2 arg2, T3 arg3, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3> value = new ValueTuple<T1, T2, T3>( arg1, arg2, arg3 );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3>>( TextLogger.WriteToRecordBuilder<T1, T2, T3> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3>( string formattingString, T1 arg1, T2 arg2, T3 arg3 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3>( formattingString, arg1, arg2, arg3, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3>( string formattingString, T1 arg1, T2 arg2, T3 arg3, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3> value = new ValueTuple<T1, T2, T3>( arg1, arg2, arg3 );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3>>( TextLogger.WriteToRecordBuilder<T1, T2, T3> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3, T4>( exception, formattingString, arg1, arg2, arg3, arg4, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4> value = new ValueTuple<T1, T2, T3, T4>( arg1, arg2, arg3, arg4 );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3, T4>( formattingString, arg1, arg2, arg3, arg4, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4> value = new ValueTuple<T1, T2, T3, T4>( arg1, arg2, arg3, arg4 );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3, T4>( formattingString, arg1, arg2, arg3, arg4, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4> value = new ValueTuple<T1, T2, T3, T4>( arg1, arg2, arg3, arg4 );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3, T4, T5>( exception, formattingString, arg1, arg2, arg3, arg4, arg5, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5> value = new ValueTuple<T1, T2, T3, T4, T5>( arg1, arg2, arg3, arg4, arg5 );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3, T4, T5>( formattingString, arg1, arg2, arg3, arg4, arg5, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5> value = new ValueTuple<T1, T2, T3, T4, T5>( arg1, arg2, arg3, arg4, arg5 );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3, T4, T5>( formattingString, arg1, arg2, arg3, arg4, arg5, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5> value = new ValueTuple<T1, T2, T3, T4, T5>( arg1, arg2, arg3, arg4, arg5 );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3, T4, T5, T6>( exception, formattingString, arg1, arg2, arg3, arg4, arg5, arg6, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6> value = new ValueTuple<T1, T2, T3, T4, T5, T6>( arg1, arg2, arg3, arg4, arg5, arg6 );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3, T4, T5, T6>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6> value = new ValueTuple<T1, T2, T3, T4, T5, T6>( arg1, arg2, arg3, arg4, arg5, arg6 );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3, T4, T5, T6>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6> value = new ValueTuple<T1, T2, T3, T4, T5, T6>( arg1, arg2, arg3, arg4, arg5, arg6 );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3, T4, T5, T6, T7>( exception, formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7>( arg1, arg2, arg3, arg4, arg5, arg6, arg7 );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3, T4, T5, T6, T7>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7>( arg1, arg2, arg3, arg4, arg5, arg6, arg7 );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3, T4, T5, T6, T7>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7>( arg1, arg2, arg3, arg4, arg5, arg6, arg7 );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7, T8>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3, T4, T5, T6, T7, T8>( exception, formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7, T8>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8>( arg8 ) );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3, T4, T5, T6, T7, T8>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8>( arg8 ) );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8>( arg8 ) );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9>( exception, formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8, T9>( arg8, arg9 ) );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8, T9> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8, T9>( arg8, arg9 ) );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8, T9> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8, T9>( arg8, arg9 ) );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8, T9> ) );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		/// <param name="arg10">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( exception, formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>exception</b>.
		/// </summary>
		/// <param name="exception">Exception that has been thrown.</param>
		/// <param name="formattingString">Description of the exception, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		/// <param name="arg10">Arguments of the description.</param>
		public void SetException<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( Exception exception, string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8, T9, T10>( arg8, arg9, arg10 ) );
			LoggingActivityExtensions.SetExceptionImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>>( ref this, ref callerInfo, "Exception", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> ), exception );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		/// <param name="arg10">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>failure</b>.
		/// </summary>
		/// <param name="formattingString">Description of the failure, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		/// <param name="arg10">Arguments of the description.</param>
		public void SetFailure<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8, T9, T10>( arg8, arg9, arg10 ) );
			LoggingActivityExtensions.SetFailureImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>>( ref this, ref callerInfo, "Failure", formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> ), null );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		/// <param name="arg10">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10 )
		{
			CallerInfo callerInfo = default(CallerInfo);
			this.SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( formattingString, arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9, arg10, ref callerInfo );
		}

		/// <summary>
		/// Sets the status of the activity to <b>success</b>.
		/// </summary>
		/// <param name="formattingString">Description of the success, possibly containing holes like <c>{0}</c>, <c>{1}</c>, etc.</param>
		/// <param name="arg1">Arguments of the description.</param>
		/// <param name="arg2">Arguments of the description.</param>
		/// <param name="arg3">Arguments of the description.</param>
		/// <param name="arg4">Arguments of the description.</param>
		/// <param name="arg5">Arguments of the description.</param>
		/// <param name="arg6">Arguments of the description.</param>
		/// <param name="arg7">Arguments of the description.</param>
		/// <param name="arg8">Arguments of the description.</param>
		/// <param name="arg9">Arguments of the description.</param>
		/// <param name="arg10">Arguments of the description.</param>
		public void SetSuccess<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10, ref CallerInfo callerInfo )
		{
			ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>> value = new ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>( arg1, arg2, arg3, arg4, arg5, arg6, arg7, new ValueTuple<T8, T9, T10>( arg8, arg9, arg10 ) );
			LoggingActivityExtensions.SetSuccessImpl<TextActivity<T>, ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>>( ref this, ref callerInfo, formattingString, ref value, new WriteAction<ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8, T9, T10>>>( TextLogger.WriteToRecordBuilder<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> ) );
		}
	}
}
