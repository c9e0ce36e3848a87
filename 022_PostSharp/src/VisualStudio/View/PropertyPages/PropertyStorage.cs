using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Extensibility;
using PostSharp.Patterns;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.VSProvider;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [Freezable]
    internal sealed class PropertyStorage : IPropertyStorage
    {
        static readonly IEnumerable<string> configurationIndependentSet = new[] {""};

        public PsProjectInfo Project { get; private set; }

        IVsBuildPropertyStorage buildStorage;

        [Child( ItemsRelationship = RelationshipKind.Reference )]
        AdvisableDictionary<string, Microsoft.VisualStudio.Shell.Interop.IVsCfg> configurations;

        IPostSharpWorkspace PostSharpWorkspace { get; set; }

        public static async ValueTask<PropertyStorage> CreateAsync( int configsCount, object[] configs, CancellationToken cancellationToken)
        {
            var postSharpWorkspace = new PropertyStorage();


            PsSolutionInfo solutionInfo = await postSharpWorkspace.PostSharpWorkspace.GetSolutionAsync( cancellationToken);
            
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            postSharpWorkspace.configurations = new AdvisableDictionary<string, IVsCfg>(configsCount);
            for ( int i = 0; i < configsCount; i++ )
            {
                IVsCfg cfg = configs[i] as IVsCfg;
                if ( cfg != null )
                {
                    cfg.get_DisplayName( out string name );
                    postSharpWorkspace.configurations.Add( name, cfg );
                }
            }
            
            foreach ( IVsCfg c in postSharpWorkspace.configurations.Values )
            {
                if (c == null )
                    continue;
                IVsHierarchy hierarchy = null;
                if ( c is IVsBrowseObject )
                {
                    IVsBrowseObject browseObj = (IVsBrowseObject) c;
                    browseObj.GetProjectItem( out hierarchy, out uint itemid );
                }
                else if ( c is IVsCfgBrowseObject )
                {
                    IVsCfgBrowseObject cfgBrowseObj = (IVsCfgBrowseObject) c;
                    cfgBrowseObj.GetProjectItem( out hierarchy, out uint itemid );
                }
                postSharpWorkspace.buildStorage = hierarchy as IVsBuildPropertyStorage;
                if ( postSharpWorkspace.buildStorage != null )
                {
                    postSharpWorkspace.Project = await solutionInfo.Projects.AwaitAsync(  new PsProjectId( hierarchy ), cancellationToken );

                    
                    if ( postSharpWorkspace.Project == null )
                    {
                        throw new AssertionFailedException( "Could not find the current project." );
                    }

                    ((IFreezable) (object) postSharpWorkspace).Freeze();

                    return postSharpWorkspace;
                }
            }

            throw new AssertionFailedException( "Could not find a IVsBuildPropertyStorage." );
        }



        /// <summary>
        /// Gets the list of configuration names to which a given property applies.
        /// </summary>
        private IEnumerable<string> GetConfigurationNameSet( ProjectProperty property )
        {
            // We need a determinant order
            return property.ConfigurationIndependent ? configurationIndependentSet : this.configurations.Keys;
        }

        /// <summary>
        /// Gets the value of a property. This method assumes that the synchronization context has already been switched.
        /// </summary>
        private ProjectPropertyValue GetProperty( Project msbuildProject, ProjectProperty property )
        {
            if ( this.buildStorage == null || msbuildProject == null )
                throw new InvalidOperationException();

            IEnumerable<string> configurationNames = GetConfigurationNameSet( property );
            

            return GetProperty( msbuildProject, property, configurationNames );
        }

        private ProjectPropertyValue GetProperty( Project msbuildProject, ProjectProperty property,
            IEnumerable<string> configurationNames )
        {
            // Search in MSBuild properties
            bool found = false;
            string value = null;

            foreach ( string configurationName in configurationNames )
            {
                string configValue = this.GetMsBuildPropertyValue( msbuildProject, property, configurationName );

                if ( configValue != null )
                {
                    if ( found && !Equals( configValue, value ) )
                    {
                        return new ProjectPropertyValue( ProjectPropertyStatus.Indeterminate, null );
                    }

                    value = configValue;
                    found = true;
                }
            }

            if ( found )
                return new ProjectPropertyValue( value );

            // Search in evaluated properties.

            foreach ( string configurationName in configurationNames )
            {
                string configValue = this.GetEvaluatedPropertyValue( property, configurationName );

                if ( configValue != null )
                    return new ProjectPropertyValue( ProjectPropertyStatus.Default, configValue );
            }


            return new ProjectPropertyValue( ProjectPropertyStatus.Default, null );
        }

        /// <summary>
        /// Gets the value of an evaluated property using the VisualStudio interfaces.
        /// </summary>
        private string GetEvaluatedPropertyValue( ProjectProperty property, string configurationName )
        {
            this.buildStorage.GetPropertyValue( property.Name, configurationName, (uint) property.Storage,
                out string configValue );
            return configValue;
        }

        public async ValueTask<ProjectPropertyValue> GetPropertyAsync( ProjectProperty property )
        {
            ProjectPropertyValue result = await this.Project.ExecuteReadAsync( msBuildProject => this.GetProperty( msBuildProject, property ) );
            return result;
        }

        /// <summary>
        /// Sets an MSBuild property. Assumes that the scheduler has already been set to the thread of the XML document.
        /// </summary>
        private void SetMsBuildProperty( Project msbuildProject, ProjectProperty property, string configurationName,
            string value )
        {
            bool found = false;

            if ( string.IsNullOrEmpty( configurationName ) )
            {
                // Unfortunately, the ProjectPropertyCollection does not implement ICollection, so we need to additionally
                // enumerate and make a copy to remove elements.
                ProjectPropertyElement[] propertiesToBeDeleted =
                    msbuildProject.Xml.Properties.Where( p => MatchPropertyElement( p, property ) ).ToArray();

                foreach ( ProjectPropertyElement prop in propertiesToBeDeleted )
                {
                    if ( value == null )
                    {
                        prop.Parent.RemoveChild( prop );
                    }
                    else
                    {
                        prop.Value = value;
                        found = true;
                    }
                }

                if ( !found && value != null )
                {
                    msbuildProject.Xml.AddProperty( property.Name, value );
                }
            }
            else
            {
                // Ensure that there is a property group for the given configuration.

                ProjectPropertyGroupElement group = this.GetMsBuildPropertyGroup( msbuildProject, configurationName );

                if ( group == null )
                    group = this.CreateMSBuildPropertyGroup( msbuildProject, configurationName );

                // Unfortunately, the ProjectPropertyCollection does not implement ICollection, so we need to additionally
                // enumerate and make a copy to remove elements.
                ProjectPropertyElement[] propertiesToBeDeleted =
                    this.GetMsBuildPropertyCollection( msbuildProject, configurationName )
                        .Where( p => MatchPropertyElement( p, property ) ).ToArray();

                foreach ( ProjectPropertyElement prop in propertiesToBeDeleted )
                {
                    if ( value == null )
                    {
                        group.RemoveChild( prop );
                    }
                    else
                    {
                        prop.Value = value;
                        found = true;
                    }
                }

                if ( !found && value != null )
                {
                    group.AddProperty( property.Name, value );
                }
            }
        }

        private static bool MatchPropertyElement( ProjectPropertyElement p, ProjectProperty property )
        {
            return string.Equals( p.Name, property.Name, StringComparison.OrdinalIgnoreCase ) &&
                   string.IsNullOrEmpty( p.Condition );
        }

        /// <summary>
        /// Gets the value of a property on one configuration. Assumes that the scheduler has already been set to the thread of the XML document.
        /// </summary>
        private string GetMsBuildPropertyValue( Project msbuildProject, ProjectProperty property,
            string configurationName )
        {
            ICollection<ProjectPropertyElement> propertyCollection = GetMsBuildPropertyCollection( msbuildProject, configurationName );
            string value = null;

            if ( propertyCollection != null )
            {
                ProjectPropertyElement msBuildProperty =
                    propertyCollection.LastOrDefault( p => MatchPropertyElement( p, property ) );
                if ( msBuildProperty != null )
                {
                    value = msBuildProperty.Value;
                }
            }
            else
            {
                TraceUtility.TraceInformation( "Cannot find an MSBuild property group for configuration '{0}'.", configurationName );
            }

            return value;
        }

        private ICollection<ProjectPropertyElement> GetMsBuildPropertyCollection( Project msbuildProject,
            string configurationName )
        {
            ICollection<ProjectPropertyElement> propertyCollection = null;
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

        private static string FormatConfigurationCondition( string configurationName )
        {
            return "'$(Configuration)|$(Platform)'=='" + configurationName.Replace( " ", "" ) + "'";
        }

        /// <summary>
        /// Gets the property group for a given configuration. Assumes that the scheduler has already been set to the thread of the XML document.
        /// </summary>
        private ProjectPropertyGroupElement GetMsBuildPropertyGroup( Project msbuildProject, string configurationName )
        {
            var condition = FormatConfigurationCondition( configurationName );
            return
                msbuildProject.Xml.PropertyGroups.FirstOrDefault(
                    g =>
                        g.Condition != null &&
                        string.Equals( g.Condition.Replace( " ", "" ), condition, StringComparison.OrdinalIgnoreCase ) );
        }

        /// <summary>
        /// Creates a property group for a given configuration. Assumes that the scheduler has already been set to the thread of the XML document.
        /// </summary>
        private ProjectPropertyGroupElement CreateMSBuildPropertyGroup( Project msbuildProject, string configurationName )
        {
            ProjectPropertyGroupElement groupElement = msbuildProject.Xml.AddPropertyGroup();
            groupElement.Condition = FormatConfigurationCondition( configurationName );
            return groupElement;
        }

        public async ValueTask SetPropertyAsync( ProjectProperty property, string value )
        {
            await this.Project.ExecuteWriteAsync( msBuildProject => this.SetProperty( msBuildProject, property, value ) );
        }

        /// <summary>
        /// Actually sets a property. Must be called when the scheduler is already set to the thread of the XML document.
        /// </summary>
        private void SetProperty( Project msbuildProject, ProjectProperty property, string newValue )
        {
            if ( this.buildStorage == null || msbuildProject == null )
                throw new InvalidOperationException();

            // Blank values are not allowed.
            if ( newValue != null && newValue.Trim().Length == 0 )
                newValue = null;

            // Collect the list of configurations to which it applies.
            var configurationNames = this.GetConfigurationNameSet( property );

            // React only if the value is being changed.
            foreach ( string c in configurationNames )
            {
                if ( this.GetProperty( msbuildProject, property, new[] { c } ).Value == newValue )
                    continue;


                // Actually changed.
                this.SetMsBuildProperty( msbuildProject, property, c, newValue );
            }
        }

        /// <summary>
        /// Gets a value indicating whether there are several configurations in this project. If true, defining a property 
        /// for each configuration may be needed.
        /// </summary>
        public bool HasMultipleConfigurations
        {
            get { return this.configurations.Count > 1; }
        }
    }
}
