/*
 * A metric that holds a set of distinct strings, fills it from metric attributes, and writes it as
 * a comma-separated list.
 */
using System;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.User
{
    [Serializable]
    public sealed class MetricSet : Metric
    {
        private readonly Set<string> set = new Set<string>();

        public MetricSet( string name ) : base( name )
        {
        }


        public Set<string> Set
        {
            get { return this.set; }
        }


        /// <summary>
        /// Writes the elements in the set's enumeration order with commas between them, so {x, y}
        /// gives x,y and an empty set writes nothing.
        /// </summary>
        public override void WriteValue( TextWriter textWriter )
        {
            bool first = true;

            foreach ( string element in this.set )
            {
                if ( first ) first = false;
                else textWriter.Write( ',' );

                textWriter.Write( element );
            }
        }

        public override string ToString()
        {
            StringWriter writer = new StringWriter();
            WriteValue( writer );
            return writer.ToString();
        }

        /// <summary>
        /// Only string operands are accepted: any other operand returns false and leaves the set
        /// unchanged, while a string already present is not added again but still returns true.
        /// </summary>
        public override bool Apply( MetricAttribute attribute )
        {
            string stringValue = attribute.Operand as string;

            if ( stringValue == null )
                return false;

            this.set.AddIfAbsent( stringValue );

            return true;
        }
    }
}
