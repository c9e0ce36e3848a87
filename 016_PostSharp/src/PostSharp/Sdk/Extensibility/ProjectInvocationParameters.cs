/*
 * Holds the settings for one project run: the configuration file list, properties, tags, add-ins
 * and two flags. The class creates the properties and tags collections and the add-in set and only
 * exposes them, so callers fill them in place. The file list is kept exactly as the caller passed
 * it. The three reflection-map sets cannot be compiled against and are never assigned here, so
 * they stay null.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Extensibility
{
  [Serializable]
	public sealed class ProjectInvocationParameters
  {

    private readonly PropertyCollection properties = new PropertyCollection();

    private readonly TagCollection tagsCollection = new TagCollection();
    private readonly IList<string> projectConfigurationFiles;
    private bool processDependenciesFirst;
    private bool preventOverwriteAssemblyNames;
    private Set<string> addIns;
    private Set<string> referenceMapFiles;
    private Set<string> directReflectionMapFiles;
    private Set<string> inverseReflectionMapDirectories;

		[Obsolete]
		public ProjectInvocationParameters(string projectConfigurationFile)
			: this (new string[] { projectConfigurationFile } )
		{
		}

    public ProjectInvocationParameters(IList<string> projectConfigurationFiles)
    {
      // The list is stored by reference, so later changes the caller makes to it are seen here;
      // null is also accepted.
      this.projectConfigurationFiles = projectConfigurationFiles;
      this.AddIns = new Set<string>();
    }

    public PropertyCollection Properties
    {
      get { return this.properties; }
    }

	  [Obsolete]
    public string ProjectConfigurationFile
    {
      get
      {
        // A null or empty list yields null and exactly one file yields that file. Two or more
        // throw NotSupportedException, because a single value cannot stand for them.
        if (projectConfigurationFiles == null || projectConfigurationFiles.Count == 0 )
          return null;
        else if (projectConfigurationFiles.Count > 1)
          throw new NotSupportedException();
        else
	        return projectConfigurationFiles[0];
      }
    }

    public IList<string> ProjectConfigurationFiles
    {
      get { return this.projectConfigurationFiles; }
    }

    public bool ProcessDependenciesFirst
    {
      get { return this.processDependenciesFirst; }
      set { this.processDependenciesFirst = value; }
    }

    public TagCollection Tags
    {
      get { return this.tagsCollection; }
    }

    public bool PreventOverwriteAssemblyNames
    {
      get { return this.preventOverwriteAssemblyNames; }
      set { this.preventOverwriteAssemblyNames = value; }
    }

    public Set<string> AddIns
    {
      get { return this.addIns; }
      private set { this.addIns = value; }
    }

	  [Obsolete("Use BindingDirectory, SourceFrameworkMoniker and TargetFrameworkMoniker directories", true)]
		public Set<string> ReferenceMapFiles
    {
      get { return this.referenceMapFiles; }
      private set { this.referenceMapFiles = value; }
    }

	  [Obsolete("Use BindingDirectory, SourceFrameworkMoniker and TargetFrameworkMoniker directories", true)]
    public Set<string> DirectReflectionMapFiles
    {
      get { return this.directReflectionMapFiles; }
      private set { this.directReflectionMapFiles = value; }
    }

	  [Obsolete("Use BindingDirectory, SourceFrameworkMoniker and TargetFrameworkMoniker directories", true)]
    public Set<string> InverseReflectionMapDirectories
    {
      get { return this.inverseReflectionMapDirectories; }
      private set { this.inverseReflectionMapDirectories = value; }
    }
  }
}
