namespace PostSharp.HQ.Wizard.Progress
{
    // A wizard process whose pages run progress tasks (the compiled-images and Roslyn installers, the progress
    // process); no part declares it under this namespace: written from its implementers and callers.
    public interface IProgressProcess : IWizardProcess, IProgressTaskProvider
    {
    }
}
