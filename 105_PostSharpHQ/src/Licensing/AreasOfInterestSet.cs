using Microsoft.Win32;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;

namespace PostSharp.HQ.Licensing
{
    [ReaderWriterSynchronized]
    public sealed class AreasOfInterestSet : FeatureSet
    {
        /// <summary>
        /// Utility method to load the areas of interests for registry.
        /// </summary>
        public void Load()
        {
            try
            {
                string buffer = Microsoft.Win32.Registry.GetValue(
                    "HKEY_CURRENT_USER\\SOFTWARE\\BrineMex\\PostSharp 3",
                    "AreasOfInterest",
                    null) as string;

                if (buffer != null)
                {
                    this.FromString(buffer);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Utility method to store the areas of interests to the registry.
        /// </summary>
        public void Save()
        {
            Microsoft.Win32.Registry.SetValue(
                       "HKEY_CURRENT_USER\\SOFTWARE\\BrineMex\\PostSharp 3",
                       "AreasOfInterest",
                       this.ToString());
        }


    }
}
