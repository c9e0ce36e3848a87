using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility
{
    public sealed partial class Project
    {
        private void AddCompileTask()
        {
            this.AddTask( new CompileTask { TakesProjectProperties = true }, TaskPhase.Generate );
        }
    }
}
