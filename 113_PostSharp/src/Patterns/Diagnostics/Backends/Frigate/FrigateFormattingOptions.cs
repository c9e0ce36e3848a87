/*
 * Text formatting options for the Frigate backend that leave out type names.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    public class FrigateFormattingOptions : TextFormattingOptions
    {
        public FrigateFormattingOptions()
        {
            this.IncludeType = false;
        }
    }
}
