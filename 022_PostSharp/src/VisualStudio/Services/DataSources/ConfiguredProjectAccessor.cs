/*
 * Binds one project description and one project accessor to a fixed set of build properties, so
 * callers can read, write or evaluate the project under that configuration without passing it each
 * time. The With methods never change an instance; they return a new accessor whose dictionary
 * extends the current one and that shares the same project info and accessor. Each async call
 * forwards to the project accessor, using the stored properties unless an explicit configuration
 * is given.
 */
#pragma warning disable
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.Aspects.Advices;
using Microsoft.Build.Evaluation;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Collections;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Reflection;
using PostSharp.Patterns.Contracts;
using PostSharp.Serialization;
namespace PostSharp.VisualStudio.Services.DataSources
{
    [Immutable]
    public sealed class ConfiguredProjectAccessor
    {
        private readonly MsBuildProjectInfo msBuildProjectInfo;
        private readonly IProjectAccessor projectAccessor;
        
        [Reference]
        private readonly ImmutableDictionary<string, string> buildProperties;

        public ConfiguredProjectAccessor(MsBuildProjectInfo msBuildProjectInfo, IProjectAccessor projectAccessor, ImmutableDictionary<string, string> buildProperties)
        {
            this.msBuildProjectInfo = msBuildProjectInfo;
            this.projectAccessor = projectAccessor;
            this.buildProperties = buildProperties;
        }
        
        public ConfiguredProjectAccessor WithAdditionalProperty(string additionalBuildPropertyName, string additionalBuildPropertyValue)
        {
            // ImmutableDictionary.Add throws if the name already exists with a different value,
            // while an identical name and value pair leaves the dictionary unchanged.
            return new ConfiguredProjectAccessor(this.msBuildProjectInfo, this.projectAccessor, this.buildProperties.Add(additionalBuildPropertyName, additionalBuildPropertyValue));
        }
        
        public ConfiguredProjectAccessor WithAdditionalProperties(ImmutableDictionary<string, string> additionalBuildProperties)
        {
            // AddRange applies the same rule to each key, so a conflicting value for an existing
            // key throws rather than overriding it.
            return new ConfiguredProjectAccessor(this.msBuildProjectInfo, this.projectAccessor, this.buildProperties.AddRange(additionalBuildProperties));
        }

        /// <summary>
        /// A non-null configuration replaces the stored properties entirely rather than merging
        /// with them, and passing null uses the stored ones.
        /// </summary>
        public ValueTask<T> ExecuteReadAsync<T>(Func<Project, T> readFunction, ImmutableDictionary<string, string> configuration = null)
        {
            return this.projectAccessor.ExecuteReadAsync(this.msBuildProjectInfo, configuration ?? this.buildProperties, readFunction);
        }
        
        public ValueTask ExecuteWriteAsync(Action<Project> writeAction, ImmutableDictionary<string, string> configuration = null)
        {
            return this.projectAccessor.ExecuteWriteAsync(this.msBuildProjectInfo, configuration ?? this.buildProperties, writeAction);
        }
        
        public ValueTask<string> GetEvaluatedPropertyValueAsync(string propertyName, ImmutableDictionary<string, string> configuration = null)
        {
            return this.projectAccessor.GetEvaluatedPropertyValueAsync(this.msBuildProjectInfo, configuration ?? this.buildProperties, propertyName);
        }
    }
}
