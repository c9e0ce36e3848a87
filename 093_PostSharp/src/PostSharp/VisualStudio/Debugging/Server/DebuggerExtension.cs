using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.CustomRuntimes;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.Exceptions;
using PostSharp.VisualStudio.Common;
using PostSharp.VisualStudio.Debugging.Server.Configuration;
using PostSharp.VisualStudio.Debugging.Server.Instrumentation;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Debugging.Server
{
    public static class DebuggerExtension
    {
        public static readonly Guid SourceId = new Guid("2d57b3e3-7f5d-4f7b-8f8a-e085a7cd4dac");
        public static readonly Guid MonitorExtensionComponentId = Guid.Parse("f0b29009-1800-40b5-a7ed-1485b17f7828");
        public static readonly Guid IdeExtensionComponentId = Guid.Parse("5186F1F6-2509-40C7-8B14-70F66414B658");

        private static ConditionalWeakTable<IRuntimeInstance, IReflectionProvider> reflectionProviders = new ConditionalWeakTable<IRuntimeInstance, IReflectionProvider>();
        private static ConditionalWeakTable<IRuntimeInstance, IInstrumentationProvider> instrumentationProviders = new ConditionalWeakTable<IRuntimeInstance, IInstrumentationProvider>();

        internal static IReflectionProvider GetReflectionProvider(this IRuntimeInstance runtimeInstance)
        {
            return reflectionProviders.GetValue(runtimeInstance, x => new ReflectionProvider(x));
        }

        internal static IInstrumentationProvider GetInstrumentationProvider(IRuntimeInstance runtimeInstance)
        {
            return instrumentationProviders.GetValue(runtimeInstance, x => new InstrumentationProvider(x));
        }
    }
}
