using System;
using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Declares a task to be exported from the assembly.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class ExportTaskAttribute : System.Attribute
    {
        /// <summary>
        /// Initializes a new <see cref="ExportTaskAttribute"/>.
        /// </summary>
        public ExportTaskAttribute()
        {
            this.Phase = TaskPhase.CustomTransform;
        }


        /// <summary>
        /// Gets or sets the name of the task. By default, equal to the fully qualified name of the task instance type.
        /// </summary>
        public string TaskName { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="TaskPhase"/> in which the task should execute.
        /// </summary>
        public TaskPhase Phase { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the task should be loaded only if explicitly instructed.
        /// </summary>
        public bool LoadOnlyIfRequired { get; set; }
    }

    /// <summary>
    /// Declares a service to be exported from the assembly.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class ExportServiceAttribute : System.Attribute
    {
        /// <summary>
        /// Initializes a new <see cref="ExportServiceAttribute"/>.
        /// </summary>
        /// <param name="serviceTypes"></param>
        public ExportServiceAttribute( params Type[] serviceTypes )
        {
            this.ServiceTypes = serviceTypes;
        }

        /// <summary>
        /// List of interfaces implemented by the service.
        /// </summary>
        public Type[] ServiceTypes { get; }
    }

    /// <summary>
    /// Declares a project to be exported from the assembly.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class ExportProjectAttribute : System.Attribute
    {
        /// <summary>
        /// Gets or sets the technical name under which the projects are exported.
        /// </summary>
        public string? ProjectName { get; set; }
    }
}
