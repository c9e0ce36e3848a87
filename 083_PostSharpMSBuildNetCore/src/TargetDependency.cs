/*
 * Holds one dependency entry of a target: its name-version id, kind, path, servicing flag, hash
 * and hash path. It also has two dictionaries, one for runtime files and one for package
 * dependencies, which the constructor creates empty and never fills.
 */
using System.CodeDom;
using System.Collections.Generic;

namespace PostSharp.MSBuild.NetCore;

internal class TargetDependency
{
    public NameVersionPair Id { get; }
    public TargetDependencyKind Kind { get; }
    public string Path { get; }
    public bool Serviceable { get; }
    public string Sha512 { get; }
    public string HashPath { get; }
    public Dictionary<string, TargetDependencyImage> RuntimeDependencies { get; }
    public Dictionary<string, NameVersionPair> PackageDependencies { get; }

    public TargetDependency( 
        TargetDependencyKind kind, 
        NameVersionPair id,
        string path,
        bool serviceable,
        string sha512,
        string hashPath)
    {
        this.Id = id;
        this.Kind = kind;
        this.Path = path;
        this.Serviceable = serviceable;
        this.Sha512 = sha512;
        this.HashPath = hashPath;
        this.RuntimeDependencies = new Dictionary<string, TargetDependencyImage>();
        this.PackageDependencies = new Dictionary<string, NameVersionPair>();
    }
}
