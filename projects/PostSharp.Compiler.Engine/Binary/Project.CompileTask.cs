using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility
{
    public sealed partial class Project
    {
        partial void AddCompileTask()
        {
            this.AddTask( new CompileTask(), TaskPhase.Generate );
        }
    }
}
