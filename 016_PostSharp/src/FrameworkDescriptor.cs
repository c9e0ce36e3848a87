using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

internal sealed class FrameworkDescriptor
{
    private FrameworkName frameworkName;
    private string profileDirectory;
    private string[] directories;
    private string[] additionalDirectories;
    private Lazy<FrameworkDescriptorList> assemblyMapTargets;
    private Lazy<FrameworkDescriptorList> typeMapTargets;

    /// <summary>
    /// Gets the name of the framework.
    /// </summary>
    public FrameworkName GetFrameworkName()
    {
        return this.frameworkName;
    }

    /// <summary>
    /// Gets the profile directory.
    /// </summary>
    public string GetProfileDirectory()
    {
        return this.profileDirectory;
    }

    /// <summary>
    /// Gets the reference directories.
    /// </summary>
    public string[] GetDirectories()
    {
        return this.directories;
    }

    /// <summary>
    /// Gets the additional directories.
    /// </summary>
    public string[] GetAdditionalDirectories()
    {
        return this.additionalDirectories;
    }

    /// <summary>
    /// Gets the frameworks whose assembly map is compatible with this framework.
    /// </summary>
    public Lazy<FrameworkDescriptorList> GetAssemblyMapTargets()
    {
        return this.assemblyMapTargets;
    }

    /// <summary>
    /// Gets the frameworks whose type map is compatible with this framework.
    /// </summary>
    public Lazy<FrameworkDescriptorList> GetTypeMapTargets()
    {
        return this.typeMapTargets;
    }

    public FrameworkDescriptor( FrameworkName frameworkName, string[] directories, string[] additionalDirectories,
                                string profileDirectory,
                                IEnumerable<Lazy<FrameworkDescriptor>> assemblyMapCompatibleTargets,
                                IEnumerable<Lazy<FrameworkDescriptor>> typeMapCompatibleTargets )
    {
        this.frameworkName = frameworkName;
        this.directories = directories;
        this.profileDirectory = profileDirectory;
        this.additionalDirectories = additionalDirectories;
        this.assemblyMapTargets = new Lazy<FrameworkDescriptorList>( () => new FrameworkDescriptorList( assemblyMapCompatibleTargets ) );
        this.typeMapTargets = new Lazy<FrameworkDescriptorList>( () => new FrameworkDescriptorList( typeMapCompatibleTargets ) );
    }

    public override string ToString()
    {
        return this.GetFrameworkName().ToMonikerString();
    }
}
