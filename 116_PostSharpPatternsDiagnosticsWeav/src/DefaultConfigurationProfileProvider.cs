/*
 * Supplies three built-in logging profiles as project resources when the logging-profiles section
 * of the diagnostics namespace is requested. GetResources is a lazy iterator, and each call passes
 * the same static profile instances.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Weaver
{
    internal sealed class DefaultConfigurationProfileProvider : IProjectResourceProvider, IService
    {
        /// <summary>
        /// Keeps the default options for normal records but sets exception records to Warning
        /// level.
        /// </summary>
        static readonly LoggingProfile defaultProfile = new LoggingProfile
        {
            Name = "Default",
            DefaultOptions = new LoggingOptions(),
            ExceptionOptions = new LoggingOptions
            {
                Level = LogLevel.Warning,
            }
        };

        /// <summary>
        /// Enables only method-exception records, so normal records use level None and exceptions
        /// are logged at Warning.
        /// </summary>
        static readonly LoggingProfile exceptionsProfile = new LoggingProfile
        {
            Name = "Exceptions",
            EnabledRecordKinds = LogRecordKind.MethodException,
            DefaultOptions = new LoggingOptions
            {
                Level = LogLevel.None,
            },
            ExceptionOptions = new LoggingOptions
            {
                Level = LogLevel.Warning,
            }
        };

        /// <summary>
        /// Records entry, success and exception at Info level, includes the this value in both
        /// option sets, and sets the Audit role.
        /// </summary>
        static readonly LoggingProfile auditProfile = new LoggingProfile
        {
            Name = "Audit",
            Role = "Audit",
            DefaultOptions = new LoggingOptions
            {
                IncludeThisValue = true,
                Level = LogLevel.Info
            },
            ExceptionOptions = new LoggingOptions
            {
                IncludeThisValue = true,
                Level = LogLevel.Info
            },
            EnabledRecordKinds = LogRecordKind.MethodEntry | LogRecordKind.MethodSuccess | LogRecordKind.MethodException,
        };

        public IEnumerable<ProjectResource> GetResources(string sectionName, string sectionNamespace)
        {
            // Nothing is yielded unless both the section name and the namespace match; only a match
            // on both returns all three profiles.
            if (sectionName != "LoggingProfiles" ||
                sectionNamespace != "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics")
                yield break;

            // Each resource is keyed by its profile's Name, so the keys are Default, Exceptions
            // and Audit.
            yield return new ProjectResource(defaultProfile.Name, defaultProfile);
            yield return new ProjectResource(exceptionsProfile.Name, exceptionsProfile);
            yield return new ProjectResource(auditProfile.Name, auditProfile);
        }

        public int Priority { get { return -10; } }
    }
}
