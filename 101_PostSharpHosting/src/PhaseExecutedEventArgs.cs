/*
 * Event data for a finished phase: the phase name, which only this assembly can set, and the
 * project list given at construction, returned as that same list.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Hosting
{


    public sealed class PhaseExecutedEventArgs : EventArgs
    {
        private readonly IList<Project> projects;

        internal PhaseExecutedEventArgs( IList<Project> projects )
        {
            this.projects = projects;
        }

        public string Phase { get; internal set; }

        public IList<Project> Projects => this.projects;
    }


}
