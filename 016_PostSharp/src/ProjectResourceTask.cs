/*
 * Answers resource lookups by name within a manifest resource, gathering candidates from every
 * IProjectResourceProvider service of the project and caching them per manifest resource name;
 * Execute does no work.
 */
#region Using Directives

using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

#endregion

internal sealed class ProjectResourceTask : Task, IProjectResourceProvider2
{
    #region Fields

    private readonly Dictionary<string, Dictionary<string, ProjectResource>> cache =
        new Dictionary<string, Dictionary<string, ProjectResource>>();

    #endregion

    #region Methods

    public override bool Execute()
    {
        return true;
    }


    public ProjectResource CreateResource(string manifestResourceName, string baseName, string resourceName)
    {
        // A null, empty or whitespace name is looked up as Default.
        if ( string.IsNullOrWhiteSpace( resourceName ) )
            resourceName = "Default";

        Dictionary<string, ProjectResource> existingResources;
        if ( !this.cache.TryGetValue( manifestResourceName, out existingResources ) )
        {
            existingResources = new Dictionary<string, ProjectResource>();
            // On the first request for a manifest, all providers are enumerated with that manifest
            // and base name, and a later resource with the same name overwrites an earlier one;
            // later calls reuse the cached set whatever baseName they pass.
            foreach ( IProjectResourceProvider provider in this.Project.GetServices<IProjectResourceProvider>() )
            {
                IEnumerator<ProjectResource> resources = provider.GetResources( manifestResourceName, baseName );
                while ( resources.MoveNext() )
                {
                    ProjectResource projectResource = resources.Current;
                    existingResources[projectResource.Name] = projectResource;
                }
            }
            this.cache.Add( manifestResourceName, existingResources );
        }

        ProjectResource result;
        if ( existingResources.TryGetValue( resourceName, out result ) )
            return result;

        return null;
    }

    #endregion
}
