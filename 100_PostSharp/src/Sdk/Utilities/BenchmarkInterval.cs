using System;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Use to identify explicit intervals to benchmark
    /// </summary>
    internal sealed class BenchmarkInterval : IDisposable
    {
        private readonly String category;
        private readonly String subcategory;
        private readonly String description;
        private readonly String additionalInformation;

        /// <summary>
        /// Signal the interval start
        /// </summary>
        /// <param name="category">First level noun</param>
        /// <param name="subcategory">Second level noun</param>
        /// <param name="description">Originator description</param>
        /// <param name="additionalInformation">Originator instance/target description</param>
        public BenchmarkInterval(String category, String subcategory, String description, String additionalInformation)
        {
            this.category = category;
            this.subcategory = subcategory;
            this.description = description;
            this.additionalInformation = additionalInformation;
            BenchmarkManager.Begin(category, subcategory, description, additionalInformation);
        }

        /// <summary>
        /// Signal the interval end
        /// </summary>
        public void Dispose()
        {
            BenchmarkManager.End(category, subcategory, description, additionalInformation);
        }
    }
}
