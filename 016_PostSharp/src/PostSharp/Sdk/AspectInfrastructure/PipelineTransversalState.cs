using System.Collections.Generic;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Dedicated dictionary for keeping the state during the transversal of the weaving pipeline.
    /// The keys a reference to the transformation instances, so identity comparison can be used.
    /// </summary>
    public sealed class PipelineTransversalState
    {
        private Dictionary<IDependencyTransformationInstance, object> dictionary;

        internal PipelineTransversalState()
        {
        }

        /// <summary>
        /// Gets or sets a value in the current dictionary.
        /// </summary>
        public object this[IDependencyTransformationInstance transformation]
        {
            get
            {
                if (this.dictionary == null)
                {
                    return null;
                }

                object result;

                this.dictionary.TryGetValue(transformation, out result);

                return result;
            }
            set
            {
                if (this.dictionary == null)
                {
                    this.dictionary = new Dictionary<IDependencyTransformationInstance, object>();
                }

                this.dictionary[transformation] = value;
            }
        }
    }
}
