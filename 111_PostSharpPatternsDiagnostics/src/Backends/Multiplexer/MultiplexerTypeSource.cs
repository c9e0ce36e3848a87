/*
 * Fans one logging type source out to one child source per child verbosity configuration and
 * merges their state. Its level is the most verbose enabled child level and follows child level
 * changes through events; a record is enabled if any child's backend accepts it; and the
 * transaction requirement marks, in a bit mask, which children need one. Setting the level
 * directly is refused.
 */
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom.Host;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Transactions;
using PostSharp.Patterns.Diagnostics.Weaving;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerTypeSource : LoggingTypeSource
    {
        /// <summary>
        /// Diagnostics about the multiplexer itself go to this "Meta" source, used below to trace
        /// each child's transaction decision.
        /// </summary>
        private static readonly LogSource logSource = LogSource.Get(typeof(MultiplexerTypeSource), "Meta");

        public MultiplexerTypeSource(IReadOnlyList<LoggingVerbosityConfiguration> childVerbosities,
            LoggingNamespaceSource parent, string sourceName, Type type = null) : base(parent, sourceName, type)
        {

            // Child i in this array lines up with bit i of the mask built in
            // GetTransactionRequirement.
            var sources = new LoggingTypeSource[childVerbosities.Count];

            for (var i = 0; i < childVerbosities.Count; i++)
            {
                // Each child is placed under its own configuration's source for the parent's role
                // and display name, and is named by the type's short name when a type is given,
                // otherwise by sourceName.
                var childParent = childVerbosities[i].GetSource(parent.Role, parent.DisplayFullName);
                var childSourceName = type != null ? type.Name : sourceName;
                sources[i] = childParent.GetOrCreateChild(childSourceName, type);

                // The subscription recomputes the merged level whenever any child's level changes.
                sources[i].LogLevelChanged += UpdateLogLevelBasedOnChildLevels;
            }

            // Sources must be set before the first recomputation, which iterates it.
            Sources = sources;

            UpdateLogLevelBasedOnChildLevels();
        }

        private void UpdateLogLevelBasedOnChildLevels()
        {
            // The sentinel is one above Critical, so any real level compares below it; if it
            // survives the loop, no child counted.
            const LogLevel maxSeverity = LogLevel.Critical + 1;
            var groupLevel = maxSeverity;
            foreach (var source in Sources)
            {
                var level = source.Level;
                // Only enabled children with a real level count, and the smallest level value
                // wins; for example, enabled children at Warning and Debug give whichever of the
                // two has the lower enum value, while children that are all disabled or at None
                // leave the level at None.
                if (source.VerbosityManager.IsEnabled && level < groupLevel && level != LogLevel.None)
                {
                    groupLevel = level;
                }
            }

            if (groupLevel != maxSeverity)
            {
                Level = groupLevel;
            }
            else
            {
                Level = LogLevel.None;
            }
        }

        protected override bool IsBackendEnabled(LogLevel level)
        {
            foreach (var source in Sources)
            {
                try
                {
                    // Returns at the first child that accepts the level, so later children are not
                    // asked.
                    if (source.IsBackendEnabled2(level))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // A throwing child is reported against its own backend and treated as not
                    // enabled, and the loop goes on to the remaining children.
                    LoggingServices.OnInternalException(e, source.Backend);
                }
            }

            return false;
        }

        public IReadOnlyList<LoggingTypeSource> Sources { get; }

        private protected override void SetLevelInternal(LogLevel level)
        {
            // The level is always derived from the children, so direct assignment is rejected.
            throw new NotSupportedException(
                "Do not set verbosity on the multiplexer. Instead set it on the child backends.");

        }

        internal override TransactionRequirement GetTransactionRequirement(in TransactionProperties properties)
        {
            // When the Meta source is disabled this is null and the null-conditional calls below
            // skip all tracing.
            var levelSource = logSource.Default.EnabledOrNull;

            short bits = 0;
            var sampled = false;

            for (short i = 0; i < this.Sources.Count; i++)
            {
                var source = this.Sources[i];
                var sourceActivity = levelSource?.OpenActivity(
                 SemanticMessageBuilder.Semantic(nameof(GetTransactionRequirement), "ChildBackend", source.Backend, "Data", properties.Data.Data));
                try
                {
                    // Each child decides on its own; a child's exception propagates, but the
                    // finally block still disposes that child's activity.
                    var transactionRequirement = source.GetTransactionRequirement(in properties);
                    sourceActivity?.SetResult(transactionRequirement);

                    if (transactionRequirement.RequiresTransaction)
                    {
                        // Bit i marks child i; for example, if children 0 and 2 need a transaction
                        // the mask is 1 | 4 = 5. A short holds bits for indexes 0 to 15.
                        bits |= (short)(1 << i);
                        // Sampling is ORed only across children that require a transaction, so one
                        // sampled child marks the merged requirement as sampled.
                        sampled |= transactionRequirement.IsSampled;
                    }
                }
                finally
                {
                    sourceActivity?.Dispose();
                }
            }

            return new TransactionRequirement(bits, sampled);
        }
    }
}
