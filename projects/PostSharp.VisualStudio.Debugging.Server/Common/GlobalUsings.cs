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
