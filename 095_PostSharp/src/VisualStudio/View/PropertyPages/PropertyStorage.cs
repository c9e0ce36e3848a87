using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Backstage.Extensibility;
using PostSharp.Extensibility;
using PostSharp.Extensibility.MSBuild;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.CodeModel;
using PostSharp.Settings;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Utilities;
using PostSharp.Patterns.Diagnostics;
using PostSharp.VisualStudio.Utils.PropertyPages;

#pragma warning disable 67


namespace PostSharp.VisualStudio.View.PropertyPages
{
    [Immutable]
    internal sealed class PropertyStorage : IPropertyStorage
    {
        private static readonly IEnumerable<string> configurationIndependentSet = new String[] {""};
        
        [Reference]
        private readonly IVsBuildPropertyStorage buildStorage;
        
        [Reference]
        public EnvDTE.Project Project { get; private set; }

        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<string,IVsCfg> configurations { get; set; }

        [Reference]
        private readonly IProjectAccessor projectAccessor;

        public PropertyStorage( object[] configs )
        {
            configs = configs ?? new object[0];
            this.configurations = new AdvisableDictionary<string, IVsCfg>( configs.Length );

            foreach ( object o in configs )
            {
                IVsCfg config = o as IVsCfg;
                if ( config != null )
                {
                    string displayName;
                    config.get_DisplayName( out displayName );
                    this.configurations.Add( displayName, config );
                }
            }

            foreach ( IVsCfg config in this.configurations.Values )
            {
                if ( config != null )
                {
                    IVsHierarchy hierarchy = null;

                    IVsBrowseObject browseObject = config as IVsBrowseObject;
                    if ( browseObject != null )
                    {
                        uint itemId;
                        browseObject.GetProjectItem( out hierarchy, out itemId );
                    }
                    else
                    {
                        IVsCfgBrowseObject cfgBrowseObject = config as IVsCfgBrowseObject;
                        if ( cfgBrowseObject != null )
                        {
                            uint itemId;
                            cfgBrowseObject.GetProjectItem( out hierarchy, out itemId );
                        }
                    }

                    this.buildStorage = hierarchy as IVsBuildPropertyStorage;
                    if ( this.buildStorage != null )
                    {
                        this.Project = DteHelpers.ToDteProject( hierarchy );
                        if ( this.Project != null )
                        {
                            this.projectAccessor = ProjectExtension.GetProjectAccessor( this.Project );
                        }
                        else
                        {
                            this.projectAccessor = null;
                        }
                    }
                }
            }
        }
        
        private IEnumerable<string> GetConfigurationNameSet( ProjectProperty property )
        {
            return property.ConfigurationIndependent ?
                configurationIndependentSet : 
                this.configurations.Keys;
        }

        private ProjectPropertyValue GetProperty( Project msbuildProject, ProjectProperty property )
        {
            if ( this.buildStorage == null || msbuildProject == null )
                throw new InvalidOperationException();

            IEnumerable<string> configurationNameSet = this.GetConfigurationNameSet( property );
           
            // Get the proper MSBuild property value.
            string msbuildValue = null;
            bool hasMsBuildValue = false;

            foreach ( string configurationName in configurationNameSet )
            {
                string propertyValue = this.GetMsBuildPropertyValue( msbuildProject, property, configurationName );

                if ( propertyValue != null )
                {
                    // Did we find different values in several configurations.
                    if ( hasMsBuildValue && !Object.Equals( propertyValue, msbuildValue ) )
                    {
                        return new ProjectPropertyValue(ProjectPropertyStatus.Indeterminate);                      
                    }
                    else
                    {
                        msbuildValue = propertyValue;
                        hasMsBuildValue = true;
                    }
                }
            }

            // If found, return the MSBuild value.
            if ( hasMsBuildValue )
            {
                return new ProjectPropertyValue( msbuildValue ); 
            }
           
            // We did not fin any MSBuild value, but we may have some implicit values.
            foreach (string configurationName in configurationNameSet)
            {
                string defaultValue = this.GetEvaluatedPropertyValue( property, configurationName );

                if ( defaultValue != null )
                {
                    return new ProjectPropertyValue( ProjectPropertyStatus.Default, defaultValue ); 
                }
            }

            // We did not find anythin, so return a null MSBuild value.
            return new ProjectPropertyValue( ProjectPropertyStatus.Default, null ); 
        }

        private string GetEvaluatedPropertyValue( ProjectProperty property, string configurationName )
        {
            string value;
            this.buildStorage.GetPropertyValue(
                property.Name,
                configurationName,
                (uint) property.Storage,
                out value );
            return value;
        }

        public ProjectPropertyValue GetProperty( ProjectProperty property )
        {
            return this.projectAccessor.ExecuteRead( this.Project, msBuildProject => this.GetProperty( (Project) msBuildProject, property ) );
        }

        /// <summary>
        /// Sets a property of the MSBuild project.
        /// </summary>
        /// <param name="msbuildProject">Current <see cref="Project"/>.</param>
        /// <param name="property">Property name.</param>
        /// <param name="configurationName">Name of the MSBuild project configuration (null for shared configuration).</param>
        /// <param name="value">Value to be set (null to remove the current value).</param>
        private void SetMsBuildProperty( Project msbuildProject, ProjectProperty property, string configurationName, string value )
        {
            bool hasSetValue = false;

            if ( string.IsNullOrEmpty( configurationName ) )
            {
                // If the project is not specific to a configuration, look for the value at ProjectXml.Properties.
                // Note: for some reason, OfType<ProjectPropertyElement>() does not work.
                foreach ( ProjectPropertyElement e in msbuildProject.Xml.Properties.Where( p => MatchPropertyElement( p, property ) ).ToArray() )
                {
                    if ( value == null )
                    {
                        // Remove the value.
                        e.Parent.RemoveChild( e );
                    }
                    else
                    {
                        // Modify the value.
                        e.Value = value;
                        hasSetValue = true;
                    }
                }

                if ( !hasSetValue && value != null )
                {
                    // We did not find the value and we have to set a value, so add it.
                    msbuildProject.Xml.AddProperty( property.Name, value );
                }
            }
            else
            {
                // If we have to set a value but we don't have a configuration-specific property group yet, create one.
                ProjectPropertyGroupElement propertyGroupElement = this.GetMsBuildPropertyGroup( msbuildProject, configurationName );
                if ( propertyGroupElement == null )
                {
                    propertyGroupElement = this.CreateMSBuildPropertyGroup( msbuildProject, configurationName );
                }

                foreach ( ProjectPropertyElement e in this.GetMsBuildPropertyCollection( msbuildProject, configurationName ).Where( p => MatchPropertyElement(p, property) ).ToArray() )
                {
                    if ( value == null )
                    {
                        // Remove the value.
                        propertyGroupElement.RemoveChild( e );
                    }
                    else
                    {
                        // Modify the value.
                        e.Value = value;
                        hasSetValue = true;
                    }
                }

                if ( !hasSetValue && value != null )
                {
                    // We did not find the value and we have to set a value, so add it.
                    propertyGroupElement.AddProperty( property.Name, value );
                }
            }
        }

        private static bool MatchPropertyElement( ProjectPropertyElement p, ProjectProperty property )
        {
            return String.Equals( p.Name, property.Name, StringComparison.OrdinalIgnoreCase )
                   && String.IsNullOrEmpty( p.Condition );
        }

        /// <summary>
        /// Gets the value of an <see cref="PostSharp.Extensibility.MSBuild.PostSharpProperties"/>, 
        /// as defined in the %PROJECTFILE%.PostSharp.user, a subset of variables of an MSBuild project. 
        /// </summary>
        /// <param name="msbuildProject">Current <see cref="Project"/>.</param>
        /// <param name="property">Property name.</param>
        /// <param name="configurationName">Name of the MSBuild project configuration, or <c>null</c>
        /// for a configuration-independent project.</param>
        /// <returns>Value of the property, or <c>null</c> if it was not found.</returns>
        private string GetMsBuildPropertyValue( Project msbuildProject, ProjectProperty property, string configurationName )
        {
            // Find the property group.
            ICollection<ProjectPropertyElement> propertyCollection = this.GetMsBuildPropertyCollection( msbuildProject, configurationName );

            // Find the property for this configuration.
            string msbuildValue = null;
            if ( propertyCollection != null )
            {
                // Note: it must be the last declaration of the property.
                // Note: for some reason, OfType() does not work.
                ProjectPropertyElement propertyElement = propertyCollection.LastOrDefault( p => MatchPropertyElement( p, property ) );
                if ( propertyElement != null )
                {
                    msbuildValue = propertyElement.Value;
                }
            }
            else
            {
                TraceUtility.TraceInformation(
                    "Cannot find an MSBuild property group for configuration '{0}'.", configurationName );
            }
            return msbuildValue;
        }

        private ICollection<ProjectPropertyElement> GetMsBuildPropertyCollection( Project msbuildProject, string configurationName )
        {
            ICollection<ProjectPropertyElement> propertyCollection = null;

            if ( string.IsNullOrEmpty( configurationName ) )
            {
                propertyCollection = msbuildProject.Xml.Properties;
            }
            else
            {
                ProjectPropertyGroupElement propertyGroupElement = this.GetMsBuildPropertyGroup( msbuildProject, configurationName );
                if ( propertyGroupElement != null )
                {
                    propertyCollection = propertyGroupElement.Properties;
                }
            }
            return propertyCollection;
        }

        private static string FormatConfigurationCondition( string configurationName )
        {
            return "'$(Configuration)|$(Platform)'=='" + configurationName.Replace( " ", "" ) + "'";
        }

        private ProjectPropertyGroupElement GetMsBuildPropertyGroup( Project msbuildProject, string configurationName )
        {
            string conditionText = FormatConfigurationCondition( configurationName );

            // Note: XPath is not case-insensitive and had problems with spaces, so we used plain LINQ instead.
            return

                // Note: for some reason, OfType() does not wotk.
                 msbuildProject.Xml.PropertyGroups.FirstOrDefault(
                    g => g.Condition != null && String.Equals( g.Condition.Replace( " ", "" ), conditionText, StringComparison.OrdinalIgnoreCase ) );
        }

        private ProjectPropertyGroupElement CreateMSBuildPropertyGroup( Project msbuildProject, string configurationName )
        {
            ProjectPropertyGroupElement propertyGroup = msbuildProject.Xml.AddPropertyGroup();
            propertyGroup.Condition = FormatConfigurationCondition( configurationName );
            return propertyGroup;
        }

        public bool SetProperty( ProjectProperty property, string value )
        {
            return this.projectAccessor.ExecuteWrite( this.Project, msBuildProject => this.SetProperty( (Project) msBuildProject, property, value ) );
        }

        private bool SetProperty( Project msbuildProject, ProjectProperty property, string value )
        {
            // Check arguments.
            if ( this.buildStorage == null || msbuildProject == null )
                throw new InvalidOperationException();

            // Normalize empty strings to nulls.
            if ( value != null && value.Trim().Length == 0 )
            {
                value = null;
            }

            // Set or remove the value.
            foreach ( string configurationName in GetConfigurationNameSet( property ) )
            {
                string setValue = value;
                if ( this.GetMsBuildPropertyValue( msbuildProject, property, configurationName ) != setValue )
                {
                    this.SetMsBuildProperty( msbuildProject, property, configurationName, setValue );
                }
            }

            return true;
        }

        public bool HasMultipleConfigurations => this.configurations.Count > 1;
    }
}
