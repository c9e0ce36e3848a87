namespace PostSharp.VisualStudio.View.Options { public class CompiledImagesOptionsPage : Microsoft.VisualStudio.Shell.DialogPage { } }
