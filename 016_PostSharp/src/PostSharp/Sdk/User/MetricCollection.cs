/*
 * Keeps metrics keyed by their name and writes them all as one semicolon-separated line of
 * name=value pairs.
 */
using System.IO;

namespace PostSharp.Sdk.User
{
    [System.Serializable]
    public sealed class MetricCollection : System.Collections.ObjectModel.KeyedCollection<string, Metric>
    {
        /// <summary>
        /// Keying by Name means adding a second metric with the same name throws, because
        /// KeyedCollection rejects duplicate keys.
        /// </summary>
        protected override string GetKeyForItem(Metric item)
        {
            return item.Name;
        }

        public void Write(TextWriter writer)
        {
            var first = true;

            foreach (var metric in this)
            {
                // The separator goes before every pair except the first, so metrics a and b give
                // a=<value of a>;b=<value of b>, and an empty collection writes nothing.
                if (first)
                {
                    first = false;
                }
                else
                {
                    writer.Write(';');
                }

                writer.Write(metric.Name);
                writer.Write('=');
                metric.WriteValue(writer);
            }
        }
    }
}
