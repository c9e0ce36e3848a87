using System;
using System.IO;
using System.Xml;
using Metalama.Backstage.Telemetry;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;
using PostSharp.VisualStudio.Debugging.Common.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Common.ExceptionTracking;
using PostSharp.VisualStudio.Debugging.Common.Messaging;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using PostSharp.VisualStudio.Debugging.Common.Stack;
using PostSharp.VisualStudio.Debugging.Server.Instrumentation;

// ReSharper disable InconsistentNaming

namespace PostSharp.VisualStudio.Debugging.Server
{
  /// <summary>
  /// Completes stepping into or over code containing PostSharp aspects.
  /// (Thinks about the question where I really am now.)
  /// </summary>
  public class StepperDebuggerService :
    IDkmCustomMessageForwardReceiver,
    IDkmRuntimeBreakpointReceived,
    IDkmStepCompleteReceived
  {
    private bool IsStepOverAspectEnabled => (_options & StepperOptions.StepOverAspects) != 0;

    private bool AreDebuggerExtensionsDisabled => (_options & StepperOptions.DisableDebuggerExtensions) != 0;

    private StepperOptions _options;

    DkmCustomMessage IDkmCustomMessageForwardReceiver.SendLower( DkmCustomMessage customMessage )
    {
      if (customMessage.SourceId == DebuggerExtensionIds.SourceId &&
          customMessage.MessageCode == (int) CustomMessageCode.StepperOptionsChanged)
      {
        _options = (StepperOptions) customMessage.Parameter1;
        return null;
      }
      else
      {
        return customMessage.SendLower();
      }
    }

    void IDkmRuntimeBreakpointReceived.OnRuntimeBreakpointReceived(
      DkmRuntimeBreakpoint breakpoint,
      DkmThread thread,
      bool hasException,
      DkmEventDescriptorS eventDescriptor )
    {
      if ( this.AreDebuggerExtensionsDisabled )
        return;
      
      try
      {
        using ( ExceptionTracker.OpenScope() )
        {
          // Note that we should not use a using phrase here because it would prevent us from logging
          // when DisposeTraceContext throws (if we let it propagate within using).
          try
          {
            DebuggerTrace.SetContext(breakpoint.RuntimeInstance, thread, this.GetType().Name);

            DebuggerTrace.Current?.Info( "Breakpoint hit, handle it." );
            this.OnRuntimeBreakpointReceivedCore( breakpoint, thread, eventDescriptor );

            ExceptionTracker.ThrowAggregateExceptionIfNeeded();
          }
          catch ( Exception e )
          {
            if( !(e is TrackedAggregateException) )
              // Exceptions that happened in the extensions should reach Visual Studio.
              ExceptionTracker.AddContextToException( e );

            DebuggerTrace.Current?.Info( $"Exception thrown when handling a runtime breakpoint: {e}." );
            this.NotifyException( e, thread.Process );
          }
          finally
          {
            DebuggerTrace.SetContext( null, null );
          }
        }
      }
      catch
      {
        // We can't do much more.
      }
    }

    private void OnRuntimeBreakpointReceivedCore( DkmRuntimeBreakpoint dkmBreakpoint, DkmThread dkmThread, DkmEventDescriptorS dkmEventDescriptor )
    {
      if( dkmBreakpoint.IsUnloaded )
      {
        DebuggerTrace.Current?.Info( $"    Hit unloaded breakpoint, skip." );
        return;
      }

      if ( !ModuleInstanceLoadWatcher.IsMainModuleLoaded( dkmThread.Process ) )
      {
        DebuggerTrace.Current?.Info( "    Main module was not yet loaded in this process, skip." );
        return;
      }

      if ( dkmBreakpoint is not DkmRuntimeInstructionBreakpoint runtimeBreakpoint )
      {
        DebuggerTrace.Current?.Info( "    Wrong type of breakpoint, skip." );
        return;
      }

      var breakpoint = DkmRuntimeInstructionBreakpointWrapper.Get( runtimeBreakpoint );
      var thread = DkmThreadWrapper.Get( dkmThread );
      var runtimeInstance = breakpoint.RuntimeInstance;

      if (runtimeInstance == null) return; // It is a CLR-1 module.
      DebuggerTrace.Current?.Info( $"    This is thread {thread}." );
      var reflectionProvider = DebuggerExtension.GetReflectionProvider( runtimeInstance );
      var instrumentationProvider = InstrumentationProviderFactory.GetInstrumentationProvider( runtimeInstance );
      var stepOverAspect = this.IsStepOverAspectEnabled;
      var isPostSharpBreakpoint = breakpoint.SourceId == DebuggerExtensionIds.SourceId;

      // Retrieve the active stepper.
      var stepper = thread.GetActiveStepper();

      var threadState = thread.CaptureThreadState( reflectionProvider, runtimeInstance );

      if (threadState.StackFrames.Length > 0)
      {
        var frame = threadState.StackFrames[^1];
        var asyncFrame = threadState.AsyncFrames.Length == 0 ? (AsyncFrame?) null : threadState.AsyncFrames[^1]  ;
        var sequencePoint = frame.Method.SequencePoints.GetActiveSequencePoint(frame.IlOffset);
        DebuggerTrace.Current?.Info( $"    Top frame is now on offset 0x{frame.IlOffset:x4} in {frame.Method} (SM={asyncFrame?.AsyncCallId}; SP={sequencePoint})." );
      }

      if ( isPostSharpBreakpoint )
      {
        // This breakpoint is for aspect debugging. We should consider as invalid and ignore a breakpoint
        // for which the current user context is not met.

        if ( instrumentationProvider.BreakpointManager.MatchesActiveContext( threadState, breakpoint ) != true )
        {
          // Breakpoint does not match context.
          DebuggerTrace.Current?.Info( "    Encountered instrumented breakpoint that does not match active context, suppress." );
          dkmEventDescriptor.Suppress();
          return;
        }
      }

      var instrumentedThread = instrumentationProvider.ThreadManager.Get( thread );
      instrumentedThread.Update( ref threadState, stepOverAspect, thread.Process.IsJustMyCodeEnabled );

      if (threadState.StackFrames.Length == 0)
      {
        DebuggerTrace.Current?.Info( "    Encountered empty call stack, pass." );
        return;
      }

      var topFrame = threadState.StackFrames[^1];
      var topInstrumentedFrame = instrumentedThread.Frames.Count > 0 ? instrumentedThread.Frames[instrumentedThread.Frames.Count - 1 ] : null;

      if ( !isPostSharpBreakpoint )
      {
        if ( topInstrumentedFrame != null &&
             ( topFrame.Method.IsAspectMethod || (topFrame.Method.AsyncKickOffMethod?.IsAspectMethod ?? false) ) )
        {
          topInstrumentedFrame.StepOverAspects = false;
          DebuggerTrace.Current?.Info( "    Encountered user breakpoint in aspect method, disable StepOverAspects in underlying instrumented frame." );
        }
        
        // This is not one of our breakpoints.
        DebuggerTrace.Current?.Info( "    Encountered user breakpoint, pass." );
        return;
      }
      
      if ( stepper == null && !(topInstrumentedFrame is InstrumentedAsyncFrame))
      {
        // We have arrived to an instrumented breakpoint, but we have no active stepper.
        DebuggerTrace.Current?.Info( $"    Encountered instrumented breakpoint without active stepper, suppress." );
        dkmEventDescriptor.Suppress();
        return;
      }
      
      // Note that we can only map to an instrumented breakpoint instance when the top frame is instrumented, i.e. when
      // we caused the step ourselves, either because the binder has just full
      // stepped into us, or we have decided to step-over-aspects the very first aspect method by our first step
      // out of a target method.

      var instrumentedBreakpoint = topInstrumentedFrame != null
        ? instrumentationProvider.BreakpointManager.FindInstance( instrumentedThread.Frames, breakpoint )
        : null;

      if ( instrumentedBreakpoint == null )
      {
        if ( stepper != null )
        {
          // We could not find the breakpoint instance. This is expected in the finally
          // block of the binding method.
          DebuggerTrace.Current?.Info(
            $"    Could not find instrumented breakpoint instance for this frame. This is expected in finally block of the binding method. Complete the step and suppress." );
          stepper.OnStepComplete( thread, false );
          dkmEventDescriptor.Suppress();
        }
        else
        {
          // This happens on AsyncExceptionHandler, when an asynchronous method throws for the same reason as above.
          DebuggerTrace.Current?.Info(
            $"    Could not find instrumented breakpoint instance for this frame and we don't have a stepper. This is expected in finally block of the async binding method. Initiate a new StepInto." );
          thread.NewStep( runtimeInstance, DkmStepKind.Into ); // We don't bother to continue the step.
          dkmEventDescriptor.Suppress();
        }

        return;
      }
      
      switch ( instrumentedBreakpoint.Kind )
      {
        case BreakpointKind.Exit:
          if ( !(topInstrumentedFrame is InstrumentedAsyncFrame) )
          {
            DebuggerTrace.Current?.Info( $"    This is Exit breakpoint, suppress and step out." );
            stepper.ContinueStep( thread, DkmStepKind.Out );
          }
          else if ( stepper != null  )
          {
            DebuggerTrace.Current?.Info( $"    This is Exit breakpoint in an async method, suppress and step into (there is a stepper)." );
            stepper.ContinueStep( thread, DkmStepKind.Into );
          }
          else
          {
            DebuggerTrace.Current?.Info( $"    This is Exit breakpoint in an async method, suppress and step into (there is no active stepper)." );
            thread.NewStep(runtimeInstance, DkmStepKind.Into);
          }

          dkmEventDescriptor.Suppress();
          break;

        case BreakpointKind.Target:
        case BreakpointKind.Binding:
          DebuggerTrace.Current?.Info( $"This is {instrumentedBreakpoint.Kind} breakpoint." );
          if (topInstrumentedFrame is not InstrumentedAsyncFrame)
          {
            if ( topInstrumentedFrame.StepOverAspects )
            {
              DebuggerTrace.Current?.Info( "    Top instrumented frame has StepOverAspects enabled, suppress and complete the step." );
              stepper.OnStepComplete( thread, false ); // Consider the NEXT BP of the iterator as the target of the step
              dkmEventDescriptor.Suppress();
              break;
            }
            else if ( stepper.StepKind == DkmStepKind.Into )
            {
              DebuggerTrace.Current?.Info( "    Top instrumented frame has StepOverAspects disabled and previous step was Into, suppress and complete the step." );
              stepper.OnStepComplete( thread, false );
              dkmEventDescriptor.Suppress();
            }
            else
            {
              // We have hit a target while the user wanted an "advice Into" step. Let the debugger do the job.
            }
          }
          else
          {
            // We are on a target breakpoint while in an async context. We just have to complete the step.
            if ( stepper != null )
            {
              DebuggerTrace.Current?.Info( "    This is an async target method and we have a stepper, we complete the stepper." );
              stepper.OnStepComplete( thread, false );
              dkmEventDescriptor.Suppress();
            }
            else
            {
              DebuggerTrace.Current?.Info( "    This is an async target method and we have no stepper, we initiate an arbitrary step." );
              var asyncTargetStepper = thread.NewStep( runtimeInstance, DkmStepKind.Into );
              asyncTargetStepper.OnStepComplete( thread, false );
              dkmEventDescriptor.Suppress();
            }
          }

          break;

        case BreakpointKind.StepInto:
          DebuggerTrace.Current?.Info( "    This is StepInto breakpoint, suppress." );
          dkmEventDescriptor.Suppress();
          break;

        default:
          DebuggerTrace.Current?.Info( $"    This is unknown breakpoint, pass." );
          // Pass.
          break;

      }
    }

    void IDkmStepCompleteReceived.OnStepCompleteReceived( DkmStepper stepper,
      DkmThread thread, bool hasException,
      DkmEventDescriptorS eventDescriptor )
    {
      if ( this.AreDebuggerExtensionsDisabled )
        return;
      try
      {
        using ( ExceptionTracker.OpenScope() )
        {
          try
          {
            DebuggerTrace.SetContext( stepper.GetControllingRuntimeInstanceSafe(), thread, this.GetType().Name );

            DkmStepKind? stepKind = null;
            DkmStepUnit? stepUnit = null;

            try
            {
              stepKind = stepper.StepKind;
              stepUnit = stepper.StepUnit;
            }
            catch ( Exception )
            {
            }

            DebuggerTrace.Current?.Info( $"Step completed ({stepKind}, {stepUnit})." );
            this.OnStepCompleteReceivedCore( stepper, thread, eventDescriptor );

            ExceptionTracker.ThrowAggregateExceptionIfNeeded();
          }
          catch (Exception e)
          {
            if( !(e is TrackedAggregateException) )
              // Exceptions that happened in the extensions should reach Visual Studio.
              ExceptionTracker.AddContextToException( e );

            DebuggerTrace.Current?.Info( $"Exception thrown when handling a step completed: {e}." );
            this.NotifyException( e, thread.Process );
          }
          finally
          {
            DebuggerTrace.SetContext(null, null);
          }
        }

      }
      catch
      {
        // We can't do much more.
      }
    }

    private void OnStepCompleteReceivedCore(  DkmStepper dkmStepper, DkmThread dkmThread, DkmEventDescriptorS eventDescriptor )
    {
      if( dkmStepper.IsUnloaded )
      {
        DebuggerTrace.Current?.Info( $"    Hit unloaded stepper, skip." );
        return;
      }

      if ( !ModuleInstanceLoadWatcher.IsMainModuleLoaded( dkmThread.Process ) )
      {
        DebuggerTrace.Current?.Info( "    No PostSharp module was not yet loaded, skip." );
        return;
      }
      
      var stepper = DkmStepperWrapper.Get( dkmStepper );
      var thread = DkmThreadWrapper.Get( dkmThread );
      var runtimeInstance = stepper.RuntimeInstance;

      if ( runtimeInstance == null ) // Not a CLR-2 module. (Should never happen.)
      {
        DebuggerTrace.Current?.Info("    Runtime instance is not compatible, skip." );
        return;
      }
      
      DebuggerTrace.Current?.Info($"    This is thread {thread}.");
      var reflectionProvider = DebuggerExtension.GetReflectionProvider( runtimeInstance);
      var instrumentationProvider = InstrumentationProviderFactory.GetInstrumentationProvider( runtimeInstance );
      var threadState = thread.CaptureThreadState( reflectionProvider, runtimeInstance );

      // Retrieve information about the stepper.
      if (threadState.StackFrames.Length > 0)
      {
        var frame = threadState.StackFrames[^1];
        var asyncFrame = threadState.AsyncFrames.Length == 0 ? (AsyncFrame?) null : threadState.AsyncFrames[^1]  ;
        var frameSequencePoint = frame.Method?.SequencePoints.GetActiveSequencePoint( frame.IlOffset );
        DebuggerTrace.Current?.Info( $"    We are now on offset 0x{frame.IlOffset:x4} in {frame.Method} (SM={asyncFrame?.AsyncCallId}; SP={frameSequencePoint})." );
      }

      var instrumentedThread = instrumentationProvider.ThreadManager.Get( thread );
      var stepOverAspect = this.IsStepOverAspectEnabled;
      instrumentedThread.Update( ref threadState, stepOverAspect, thread.Process.IsJustMyCodeEnabled );
      var isPostSharpStepper = stepper.SourceId == DebuggerExtensionIds.SourceId;
      var stepKind = stepper.StepKind;

      if (threadState.StackFrames.Length == 0)
      {
        DebuggerTrace.Current?.Info( "    Encountered empty call stack, pass." );
        return;
      }

      var topFrame = threadState.StackFrames[^1];

      var topInstrumentedFrame =
        instrumentedThread.Frames.Count > 0
          ? instrumentedThread.Frames[instrumentedThread.Frames.Count - 1]
          : null;

      var sequencePoint = topFrame.Method.SequencePoints.GetActiveSequencePoint( topFrame.IlOffset );

      if( !isPostSharpStepper )
      {
        // This stepper is not ours. Update its state.
        DebuggerTrace.Current?.Info( "    Not our stepper, record current state." );
        stepper.SetDataItem( stepper.GetCurrentState(reflectionProvider));
      }
      else
      {
        var stepperState = stepper.GetDataItem<StepperData>();

        if ( stepperState != null && stepperState.Method == topFrame.Method )
        {
          var position = stepperState.Method.SequencePoints.GetActiveSequencePoint( stepperState.ILOffset );

          // This is our stepper, and we used to be in the same statement as when it was started, pass to cause another step.
          if ( position.Equals( sequencePoint ) )
          {
            DebuggerTrace.Current?.Info(
              $"    Our stepper, and we have arrived on the origin of the stepper, make another step." );
            stepper.ContinueStep( thread, DkmStepKind.Over );
            eventDescriptor.Suppress();
            return;
          }
        }
      }


      if ( topInstrumentedFrame == null )
      {
        // We don't have an instrumented frame on the stack. Pass (i.e. let the debugger and runtime breakpoints do the job).
        DebuggerTrace.Current?.Info( "    No instrumented frame, pass." );
        return;
      }

      if ( !sequencePoint.HasValue )
      {
        // We are in a place with no sequence point. We are certainly in code that does not belong to PostSharp,
        // so we just pass (i.e. let the debugger and runtime breakpoints do the job).
        DebuggerTrace.Current?.Info( "    No sequence point in the method, pass." );
        return;
      }

      switch ( sequencePoint.Value.StartLine )
      {
        // PostSharp Return
        case 16707560:
        // PostSharp Load Local Variable
        case 16707565:
          // This is a PostSharp sequence point.
          DebuggerTrace.Current?.Info( $"The current sequence point is {sequencePoint.Value}." );
          
          if ( topInstrumentedFrame is not InstrumentedAsyncFrame)
          {
            if ( sequencePoint.Value.Offset == topFrame.IlOffset )
            {
              // We are at the beginning of the .entry or .exit or .binding method.
              if ( stepKind == DkmStepKind.Into )
              {
                if ( topInstrumentedFrame.StepOverAspects )
                {
                  DebuggerTrace.Current?.Info( "    Original step was Into, StepOverAspect is true, step out." );
                  stepper.ContinueStep( thread, DkmStepKind.Out );
                  eventDescriptor.Suppress();
                  return;
                }
                else
                {
                  // We do not want to step over aspect.
                  DebuggerTrace.Current?.Info( "    Original step was Into, StepOverAspect is false, step into." );
                  stepper.ContinueStep( thread, DkmStepKind.Into );
                  eventDescriptor.Suppress();
                  return;
                }
              }
              else
              {
                // Any other step. We just repeat it.
                DebuggerTrace.Current?.Info( $"    Original step was {stepKind}, repeat it." );
                stepper.ContinueStep( thread, stepKind );
                eventDescriptor.Suppress();
                return;
              }
            }
            else
            {
              // This is a PostSharp sequence point that is inside an advice method. Step out.
              stepper.ContinueStep( thread, DkmStepKind.Out );
              eventDescriptor.Suppress();
              return;
            }
            
          }
          else
          {
            if (topInstrumentedFrame.StepOverAspects)
            {
              DebuggerTrace.Current?.Info( "    This is async interception binding state machine. StepOverAspect is true. We just let the thread run (we either hit the target or finally breakpoints)." );
              eventDescriptor.Suppress();
              return;
            }
            else
            {
              DebuggerTrace.Current?.Info( "    This is async interception binding state machine. StepOverAspect is false. We step into the advice method." );
              stepper.ContinueStep( thread, DkmStepKind.Into );
              eventDescriptor.Suppress();
              return;
            }
          }

        // PostSharp Binding 
        // We should be in that situation only in non-async methods. The binding logic of async methods runs in
        // for PostSharpGeneratedCode_ types, and so they don't have .binding entry stepping sequence points.
        case 16707564:
          DebuggerTrace.Current?.Info( "    The current sequence point is Binding. Step into." );
          stepper.ContinueStep( thread, DkmStepKind.Into );
          eventDescriptor.Suppress();
          return;

        // PostSharp Finally Block
        case 16707561:
          // This stepper us running on a finally block. If it's an async method, that's expected because we will
          // execute the finally block very frequently on the binding code. For a non-async method, we need to step out
          // as we don't want to step into the finally block.
          if (topFrame.Method.IsAsyncMoveNextMethod)
          {
            DebuggerTrace.Current?.Info( "    The current sequence point is Finally in async method. Step into." );
            stepper.ContinueStep( thread, DkmStepKind.Into );
          }
          else
          {
            DebuggerTrace.Current?.Info( "    The current sequence point is Finally. Step out." );
            stepper.ContinueStep( thread, DkmStepKind.Out );
          }

          eventDescriptor.Suppress();
          return;

        default:
          // This is a regular user sequence point in the aspect. In the presence of the StepOverAspects feature,
          // we continue the step, because we don't want the user to stop into the aspect.
          // But disable stepover in async methods because they pass through exception handlers that break the call stack
          // which will trigger "no PostSharp stepper" in the onstep handler and we'll step into the method.
          if ( topFrame.Method?.IsAspectMethod == true && topInstrumentedFrame.StepOverAspects )
          {
            if ( !(topInstrumentedFrame is InstrumentedAsyncFrame) )
            {
              DebuggerTrace.Current?.Info( "    This is an aspect method and StepOverAspects is true. Step out." );
              // We should have been in stepping-out mode.
              stepper.ContinueStep( thread, DkmStepKind.Out );
              eventDescriptor.Suppress();
            }
            else
            {
              DebuggerTrace.Current?.Info( 
                "    This is an async aspect method and StepOverAspects is true. Suppress and let the debugger run." );
              eventDescriptor.Suppress();
            }
          }

          return;
      }
    }

    private void NotifyException( Exception ex, DkmProcess process )
    {
      try
      {
        this.PrepareException( ex );

        string exceptionText;
        string exceptionType;
        string stackTrace;

        using ( StringWriter stringWriter = new StringWriter() )
        {
          using ( XmlTextWriter writer = new XmlTextWriter( stringWriter ) )
          {
            ExceptionXmlFormatter.WriteException( writer, ex );
          }

          exceptionText = stringWriter.ToString();
          exceptionType = ex.GetType().FullName;
          stackTrace = ex.StackTrace;
        }

        var notification = new ExceptionNotification( exceptionText, exceptionType, stackTrace );

        CustomMessageHelper.CreateSerializedMessage(
            process.Connection,
            process,
            DebuggerExtensionIds.SourceId,
            (int) CustomMessageCode.ExceptionNotification,
            notification )
          .SendHigher();
      }
      catch ( Exception e )
      {
        DebuggerTrace.Current?.Info( $"Exception thrown when sending exception notification: {e}." );
      }
    }

    private void PrepareException( Exception e )
    {
      if ( e is DkmException dkmException )
      {
        dkmException.Data["DkmExceptionCode"] = dkmException.Code.ToString();
      }

      if ( e.InnerException != null )
        this.PrepareException( e.InnerException );

      if ( e is AggregateException aggregateException )
        foreach ( var inner in aggregateException.InnerExceptions )
        {
          this.PrepareException( inner );
        }
    }
  }
}
