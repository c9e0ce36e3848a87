/*
 * Bundles a label, caption and prompt string that are set once by the constructor; the private
 * setters are not used anywhere else in this class.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Dialogs
{
    [Immutable]
    public class SelectActionOptions
    {
        public SelectActionOptions(string label, string caption, string prompt)
        {
            Label = label;
            Caption = caption;
            Prompt = prompt;
        }

        public string Label { get; private set; }
        public string Caption { get; private set; }
        public string Prompt { get; private set; }
    }
}
