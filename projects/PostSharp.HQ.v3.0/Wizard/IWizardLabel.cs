namespace PostSharp.HQ.Wizard
{
    // A label of the wizard's step list, written from its callers (Wizard, LabelViewModel).
    public interface IWizardLabel
    {
        string Label { get; }

        bool IsLabelEnabled { get; }

        bool IsLabelVisible { get; }

        WizardBookmark Bookmark { get; }
    }
}
