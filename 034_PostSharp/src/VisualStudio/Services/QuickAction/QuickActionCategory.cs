/*
 * Defines a fixed set of quick action categories, each with a name and a display caption, exposed
 * as static instances.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Model.Advices;
using PostSharp.Patterns.Recording;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.VisualStudio.Services.QuickAction;

[Immutable]
public class QuickActionCategory
{
    /// <summary>
    /// Both setters are private and are assigned only in the constructor, so a category cannot
    /// change after it is created.
    /// </summary>
    public  string Name { get; private set; }
    public string Caption { get; private set; }

    /// <summary>
    /// Every category uses the same string for its name and caption. Domain is the one whose field
    /// name differs: its name and caption are both "Model".
    /// </summary>
    public static readonly QuickActionCategory
        Architecture = new QuickActionCategory( "Architecture", "Architecture" ),
        Threading = new QuickActionCategory( "Threading", "Threading"),
        Caching = new QuickActionCategory( "Caching", "Caching"),
        Diagnostics = new QuickActionCategory( "Diagnostics", "Diagnostics"),
        Domain = new QuickActionCategory( "Model", "Model"),
        Xaml = new QuickActionCategory( "Xaml", "Xaml"),
        Contracts = new QuickActionCategory("Contracts", "Contracts"),
        General = new QuickActionCategory("General", "General");

    /// <summary>
    /// Protected, so new categories can come only from a derived class; all other code uses the
    /// static fields above.
    /// </summary>
    protected QuickActionCategory( string name, string caption )
    {
        this.Caption = caption;
        this.Name = name;
    }
}
