/*
 * Marker attribute that excludes a method from main-thread blocking monitoring.
 */
using System;
using PostSharp.Extensibility;

namespace PostSharp.Settings
{
    [AttributeUsage(AttributeTargets.Method)]

    public sealed class NoThreadMonitoringAttribute: Attribute
    {
    }
}
