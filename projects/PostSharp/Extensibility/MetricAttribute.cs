using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Put on an aspect class: each use of the aspect adds <see cref="Operand"/> to the usage metric
    /// <see cref="MetricName"/> that the weaver reports.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true, Inherited = false )]
    public sealed class MetricAttribute : Attribute
    {
        public MetricAttribute( string metricName, object operand )
        {
            this.MetricName = metricName;
            this.Operand = operand;
        }

        public string MetricName { get; }

        public object Operand { get; }
    }
}
