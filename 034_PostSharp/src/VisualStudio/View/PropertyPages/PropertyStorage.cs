/*
 * Reads and writes MSBuild project properties for the configurations selected in a Visual Studio
 * property page. CreateAsync collects the IVsCfg objects by display name and finds the project's
 * IVsBuildPropertyStorage and project info. Reads and writes then run inside the project's
 * ExecuteReadAsync and ExecuteWriteAsync callbacks, which supply the MSBuild Project. A read first
 * takes property elements with no condition of their own, either from the whole project or from
 * the group whose condition matches the configuration. If configurations disagree, the result is
 * Indeterminate, and if none sets the property in XML, the evaluated value from the build storage
 * is returned as Default. A write turns blank input into null and edits, adds or removes elements
 * only for configurations whose current value differs.
 */
#pragma warning disable CS1591
// Warning CS1591 disabled because this code is not exposed publicly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Build.Construction;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    /// <summary>
    /// Represents a group of <see cref="IProjectPropertyStorage"/> where the property is
    /// a subset, a selection or a merge of the property for each configuration. This object
    /// is responsible for updating the project file.
    /// </summary>
    internal sealed class PropertyStorage : IPropertyStorage
    {
        /// <summary>
        /// A single empty name stands for no configuration: GetMsBuildPropertyCollection and
        /// SetMsBuildProperty treat an empty name as the project-wide property list rather than a
        /// conditioned group.
        /// </summary>
        private static readonly IEnumerable<string> configurationIndependentSet = new[] { "" };

        /// <summary>
        /// Taken from the first configuration whose hierarchy implements IVsBuildPropertyStorage;
        /// it supplies evaluated defaults, and reads and writes throw while it is null.
        /// </summary>
        [Reference]
        private IVsBuildPropertyStorage buildStorage;

        /// <summary>
        /// Keyed by the display name from get_DisplayName; properties that depend on the
        /// configuration are read and written once per key.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<string, IVsCfg> configurations;


        [Reference]
        public PsProjectInfo Project { get; private set; }

        // Imported from the package's service repository (the import aspect is not woven here).
        private IWorkspaceService workspace => (IWorkspaceService) Services.Locator.OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) );

        /// <summary>
        /// Instances come only from CreateAsync, which fills every field before returning.
        /// </summary>
        private PropertyStorage()
        {
        }


        /// <summary>
        /// Entries that are not IVsCfg are ignored, and a null array counts as empty. Throws
        /// AssertionFailedException when no configuration yields a build storage or when the
        /// project cannot be found.
        /// </summary>
        public static async ValueTask<PropertyStorage> CreateAsync( object[] configs )
        {
            PropertyStorage instance = new PropertyStorage();

            // The solution is fetched before the switch, so the IVsCfg and hierarchy COM calls
            // below all run on the main thread.
            PsSolutionInfo solution = await instance.workspace.GetSolutionAsync();

            // Get the configurations of the project.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // With no configurations the loops below do nothing and the method ends in the final
            // exception.
            configs = configs ?? new object[0];

            instance.configurations = new AdvisableDictionary<string, IVsCfg>( configs.Length );

            foreach ( object config in configs )
            {
                if ( config is IVsCfg cfg )
                {
                    cfg.get_DisplayName( out string name );
                    instance.configurations.Add( name, cfg );
                }
            }

            // Obtain an IVsBuildPropertyStorage and a project ID.
            foreach ( IVsCfg cfg in instance.configurations.Values )
            {
                if ( cfg == null )
                {
                    continue;
                }

                // Stays null when the configuration implements neither browse interface, so the
                // cast below gives null and the next configuration is tried.
                IVsHierarchy projectHierarchy = null;

                // First, try with a IVsBrowseObject.
                if ( cfg is IVsBrowseObject browseObject )
                {
                    browseObject.GetProjectItem(
                        out projectHierarchy,
                        out uint _ );
                }
                else
                {
                    // Otherwise, try IVsCfgBrowseObject
                    if ( cfg is IVsCfgBrowseObject cfgBrowseObject )
                    {
                        cfgBrowseObject.GetProjectItem(
                            out projectHierarchy,
                            out uint _ );
                    }
                }

                // The first configuration that yields a storage wins and the rest are not
                // inspected, so one project is assumed for all of them.
                instance.buildStorage = projectHierarchy as IVsBuildPropertyStorage;

                if ( instance.buildStorage != null )
                {
                    // The project is identified by its hierarchy; the wait returns null if the
                    // workspace never knows it, which is turned into an assertion failure.
                    instance.Project = await solution.Projects.WaitForProjectInfoAsync( new PsProjectId( projectHierarchy ) );

                    if ( instance.Project == null )
                    {
                        throw new AssertionFailedException( "Could not find the current project." );
                    }

                    return instance;
                }
            }

            throw new AssertionFailedException( "Could not find a IVsBuildPropertyStorage." );
        }

        /// <summary>
        /// Configuration-independent properties use the single empty name, so they are read from
        /// and written to the project-wide property list only once.
        /// </summary>
        private IEnumerable<string> GetConfigurationNameSet( ProjectProperty property )
        {
            if ( !property.ConfigurationIndependent )
            {
                return this.configurations.Keys;
            }
            else
            {
                return configurationIndependentSet;

            }

        }

        /// <summary>
        /// Guards the shared state, then merges the property's values across the configurations
        /// that apply to it.
        /// </summary>
        private ProjectPropertyValue GetProperty( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property )
        {
            if ( this.buildStorage == null || msbuildProject == null )
            {
                throw new InvalidOperationException();
            }

            IEnumerable<string> configurations = this.GetConfigurationNameSet( property );

            return this.GetProperty( msbuildProject, property, configurations );
        }

        private ProjectPropertyValue GetProperty(
            Microsoft.Build.Evaluation.Project msbuildProject,
            ProjectProperty property,
            IEnumerable<string> configurationNames )
        {
            // Despite its name, this flag means a value has already been found in XML.
            bool first = false;
            string currentValue = null;

            // Get the value defined in configuration-specific or configuration-independent properties.
            foreach ( string configurationName in configurationNames )
            {
                // Try to get the value.
                string value = this.GetMsBuildPropertyValue( msbuildProject, property, configurationName );

                if ( value != null )
                {
                    // Only configurations that set the property in XML take part. Debug "true" and
                    // Release "true" give "true"; Debug "true" and Release "false" give
                    // Indeterminate; Debug unset and Release "x" give "x".
                    if ( first && !Equals( value, currentValue ) )
                    {
                        return new ProjectPropertyValue( ProjectPropertyStatus.Indeterminate, null );
                    }
                    else
                    {
                        currentValue = value;
                        first = true;
                    }
                }
            }

            if ( first )
            {
                return new ProjectPropertyValue( currentValue );
            }

            // Get the values defined by default in the configuration-specific property.
            foreach ( string configurationName in configurationNames )
            {
                string value = this.GetEvaluatedPropertyValue( property, configurationName );

                if ( value != null )
                {
                    return new ProjectPropertyValue( ProjectPropertyStatus.Default, value );
                }
            }

            return new ProjectPropertyValue( ProjectPropertyStatus.Default, null );
        }



        /// <summary>
        /// Asks the build storage for the evaluated value, with the property's Storage value cast
        /// to the storage-type flag.
        /// </summary>
        private string GetEvaluatedPropertyValue( ProjectProperty property, string configurationName )
        {
            this.buildStorage.GetPropertyValue( property.Name, configurationName, (uint) property.Storage, out string value );
            return value;
        }

        public ValueTask<ProjectPropertyValue> GetPropertyAsync( ProjectProperty property )
        {
            return this.Project.ExecuteReadAsync( msBuildProject => this.GetProperty( msBuildProject, property ) );
        }


        /// <summary>
        /// A null value removes every matching unconditioned element; a non-null value overwrites
        /// them all, or adds a new element when none matched. ToArray takes a snapshot so removal
        /// does not change the sequence being enumerated.
        /// </summary>
        private void SetMsBuildProperty( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property, string configurationName, string value )
        {
            bool replaced = false;

            if ( string.IsNullOrEmpty( configurationName ) )
            {
                foreach ( var actualProperty in msbuildProject.Xml.Properties.Where( ( p ) => MatchPropertyElement( p, property ) ).ToArray() )
                {
                    if ( value == null )
                    {
                        actualProperty.Parent.RemoveChild( actualProperty );
                    }
                    else
                    {
                        actualProperty.Value = value;
                        replaced = true;
                    }
                }

                if ( !replaced && value != null )
                {
                    msbuildProject.Xml.AddProperty( property.Name, value );
                }
            }
            else
            {
                // The configuration's group is created when it is missing, so that a new element
                // always has a place to go.
                ProjectPropertyGroupElement group = this.GetMsBuildPropertyGroup( msbuildProject, configurationName );

                if ( group == null )
                {
                    group = this.CreateMSBuildPropertyGroup( msbuildProject, configurationName );
                }

                foreach ( var actualProperty in this.GetMsBuildPropertyCollection( msbuildProject, configurationName ).Where( ( p ) => MatchPropertyElement( p, property ) ).ToArray() )
                {
                    if ( value == null )
                    {
                        group.RemoveChild( actualProperty );
                    }
                    else
                    {
                        actualProperty.Value = value;
                        replaced = true;
                    }
                }

                if ( !replaced && value != null )
                {
                    group.AddProperty( property.Name, value );
                }
            }
        }

        /// <summary>
        /// Names match case-insensitively, and elements carrying their own Condition are never read
        /// or changed here.
        /// </summary>
        private static bool MatchPropertyElement( ProjectPropertyElement p, ProjectProperty property )
        {
            return string.Equals( p.Name, property.Name, StringComparison.OrdinalIgnoreCase )
                   && string.IsNullOrEmpty( p.Condition );
        }

        private string GetMsBuildPropertyValue( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property, string configurationName )
        {
            ICollection<ProjectPropertyElement> propertyCollection = this.GetMsBuildPropertyCollection( msbuildProject, configurationName );
            string value = null;
            if ( propertyCollection != null )
            {
                // The last matching element is taken, because MSBuild lets a later definition
                // override an earlier one.
                ProjectPropertyElement xmlProperty = propertyCollection.LastOrDefault( ( p ) => MatchPropertyElement( p, property ) );

                if ( xmlProperty != null )
                {
                    value = xmlProperty.Value;
                }
            }
            else
            {
                // A missing group leaves the value null, so the configuration is skipped during
                // merging.
                TraceUtility.TraceInformation( "Cannot find an MSBuild property group for configuration '{0}'.", configurationName );
            }

            return value;
        }

        private ICollection<ProjectPropertyElement> GetMsBuildPropertyCollection( Microsoft.Build.Evaluation.Project msbuildProject, string configurationName )
        {
            ICollection<ProjectPropertyElement> propertyCollection = null;

            // An empty name selects the project root's Properties collection; any other name
            // selects only the elements inside its matching conditioned group, or null when no
            // group exists.
            if ( string.IsNullOrEmpty( configurationName ) )
            {
                propertyCollection = msbuildProject.Xml.Properties;
            }
            else
            {
                ProjectPropertyGroupElement group = this.GetMsBuildPropertyGroup( msbuildProject, configurationName );
                if ( group != null )
                {
                    propertyCollection = group.Properties;
                }
            }

            return propertyCollection;
        }

        /// <summary>
        /// Spaces are removed, so "Debug|Any CPU" becomes
        /// '$(Configuration)|$(Platform)'=='Debug|AnyCPU'.
        /// </summary>
        private static string FormatConfigurationCondition( string configurationName )
        {
            return "'$(Configuration)|$(Platform)'=='" + configurationName.Replace( " ", "" ) + "'";
        }



        private ProjectPropertyGroupElement GetMsBuildPropertyGroup( Microsoft.Build.Evaluation.Project msbuildProject, string configurationName )
        {
            string condition = FormatConfigurationCondition( configurationName );

            foreach ( ProjectPropertyGroupElement group in msbuildProject.Xml.PropertyGroups )
            {
                // Spaces are removed from the group's condition before a case-insensitive
                // comparison, so "'$(Configuration)|$(Platform)' == 'debug|AnyCPU'" also matches.
                // The first group that matches is used.
                if ( group.Condition != null && string.Equals( group.Condition.Replace( " ", "" ), condition, StringComparison.OrdinalIgnoreCase ) )
                {
                    return group;
                }
            }
            return null;
        }

        private ProjectPropertyGroupElement CreateMSBuildPropertyGroup( Microsoft.Build.Evaluation.Project msbuildProject, string configurationName )
        {
            // The new group is appended to the project XML, and its condition is built the same
            // way GetMsBuildPropertyGroup expects it.
            var group = msbuildProject.Xml.AddPropertyGroup();

            group.Condition = FormatConfigurationCondition( configurationName );
            return group;
        }

        public ValueTask SetPropertyAsync( ProjectProperty property, string value )
        {
            // Runs inside the project's write callback, which supplies the MSBuild project to
            // SetProperty.
            return this.Project.ExecuteWriteAsync( msBuildProject => this.SetProperty( msBuildProject, property, value ) );
        }

        private void SetProperty( Microsoft.Build.Evaluation.Project msbuildProject, ProjectProperty property, string newValue )
        {
            if ( this.buildStorage == null || msbuildProject == null )
            {
                throw new InvalidOperationException();
            }

            // Whitespace-only input becomes null, which SetMsBuildProperty treats as a request to
            // remove the element.
            if ( newValue != null && newValue.Trim().Length == 0 )
            {
                newValue = null;
            }

            // Determine on which configurations this property should be set.
            IEnumerable<string> configurationNameSet = this.GetConfigurationNameSet( property );

            foreach ( string configurationName in configurationNameSet )
            {
                // This hack is here to prevent the project from being made dirty if the new value matches the existing value.
                if ( this.GetProperty( msbuildProject, property, new[] { configurationName } ).Value != newValue )
                {
                    this.SetMsBuildProperty( msbuildProject, property, configurationName, newValue );
                }
            }
        }

        /// <summary>
        /// True when more than one IVsCfg was collected by CreateAsync.
        /// </summary>
        public bool HasMultipleConfigurations => this.configurations.Count > 1;
    }
}
#pragma warning restore CS1591
