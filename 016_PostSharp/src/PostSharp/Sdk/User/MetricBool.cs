using System;
using PostSharp.Extensibility;
using System.Xml;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// A boolean <see cref="Metric"/>.
    /// </summary>
    [Serializable]
    public sealed class MetricBool : Metric
    {
        private bool value;

        /// <summary>
        /// Initializes a new <see cref="MetricBool"/> with a specified <see cref="MetricBool.Name"/>.
        /// </summary>
        /// <param name="name">The <see cref="MetricBool.Name"/> of the <see cref="MetricBool"/> being created.</param>
        public MetricBool( string name )
          : base( name )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="MetricBool"/> with a specified <see cref="MetricBool.Name"/> and <see cref="Value"/>.
        /// </summary>
        /// <param name="name">The <see cref="MetricBool.Name"/> of the <see cref="MetricBool"/> being created.</param>
        /// <param name="value">The <see cref="Value"/> of the <see cref="MetricBool"/> being created.</param>
        public MetricBool( string name, bool value )
          : base( name )
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets or sets the value of the <see cref="MetricBool"/>.
        /// </summary>
        public bool Value {
            get { return this.value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Returns a string representation of the <see cref="MetricBool.Value"/> property.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return XmlConvert.ToString(this.Value);
        }

        /// <summary>
        /// Changes the value of the metric.
        /// </summary>
        /// <param name="attribute">The attribute that caused the modification of the metric, or <b>null</b> if
        /// the metric is being reset.</param>
        /// <returns><b>true</b> if the setting has been applied, otherwise <b>false</b>.</returns>
        public override bool Apply( MetricAttribute attribute )
        {
            if ( attribute.Operand == null )
                return false;

            bool operand;
            try
            {
                operand = Convert.ToBoolean( attribute.Operand );
            }
            catch
            {
                return false;
            }

            this.Value |= operand;

            return true;
        }
    }
}
