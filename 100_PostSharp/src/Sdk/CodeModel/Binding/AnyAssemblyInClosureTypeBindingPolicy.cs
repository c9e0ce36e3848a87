/*
 * Supplies candidate assemblies for type binding by walking, breadth first, the assembly reference
 * closure of the project's main module. Each assembly is loaded through the project's domain and
 * yielded lazily. Each name is visited once, as compared by AssemblyComparer, so shared
 * dependencies and reference cycles neither repeat nor loop.
 */
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility;
using PostSharp.Hosting.Memory;
using PostSharp.Reflection;
using PostSharp.Collections;

namespace PostSharp.Sdk.CodeModel.Binding
{
  internal sealed class AnyAssemblyInClosureTypeBindingPolicy : CurrentDomainTypeBindingPolicy
  {
    private readonly Project project;

    public AnyAssemblyInClosureTypeBindingPolicy(Project project)
    {
      this.project = project;
    }

    protected override IEnumerable<AssemblyEnvelope> GetCandidateAssemblies(AssemblyQualifiedTypeName type)
    {
      HashSet<IAssemblyName> processedAssemblies = new HashSet<IAssemblyName>(AssemblyComparer.GetInstance());
      Queue<IAssemblyName> queue = new Queue<IAssemblyName>();

      ModuleDeclaration mainModule = this.project.Module;

      // Without a main module there is no closure to walk, so the sequence is empty.
      if (mainModule == null)
        yield break;

      queue.Enqueue(mainModule.Assembly);

      while (queue.Count > 0)
      {
        IAssemblyName assemblyName = queue.Dequeue();

        // Add returns false for a name already seen, which stops cycles and duplicates.
        if (processedAssemblies.Add(assemblyName))
        {
          // We want the Assembly object.
          AssemblyEnvelope assemblyEnvelope = this.project.Domain.GetAssembly(assemblyName, BindingOptions.DontThrowException,
                                                                                              LoadAssemblyOptions.None);



          // An assembly that cannot be resolved is skipped without throwing, and its references
          // are not explored.
          if (assemblyEnvelope != null)
          {
            yield return assemblyEnvelope;

            foreach (AssemblyRefDeclaration assemblyRef in assemblyEnvelope.ManifestModule.AssemblyRefs)
            {
              queue.Enqueue(assemblyRef);
            }
          }          
        }
      }
    }

    public override TypeBindingPolicyPriority Priority
    {
      get { return TypeBindingPolicyPriority.AnyAssemblyRefOfMainModule; }
    }



  }
}
