// The step-over behaviour an aspect method declares is the runtime library's enum.
global using PostSharp.Aspects.Internals;
// 093's engine wrappers and metadata helpers name the older Server.RuntimeInterfaces/Server.Reflection namespaces; the
// interfaces they implement and read are the shared ones of Common (one copy; 093's RuntimeThreadState stays out).
global using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
global using PostSharp.VisualStudio.Debugging.Common.Reflection;
// 093's older server files (DkmExtensions, the exception scope) name the trace and the exception tracker without
// importing the shared namespaces that hold them.
global using PostSharp.VisualStudio.Debugging.Common.Diagnostics;
global using PostSharp.VisualStudio.Debugging.Common.ExceptionTracking;
// 093's stepper service imports the shared Common.Messaging and Common.DkmWrappers namespaces; the message helper and
// the engine wrappers it calls stand in 093's Server.Messaging and Server.DkmWrappers.
global using PostSharp.VisualStudio.Debugging.Server.Messaging;
global using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
// 093's thread wrapper names the stack and async frames without a namespace (the older Server.StackFrame/AsyncFrame
// stay out); they are the shared ones of Common.Stack.
global using PostSharp.VisualStudio.Debugging.Common.Stack;
// The stepper service reads 093's StepperData (Server.RuntimeInterfaces) under the shared namespace it imports.
global using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
