/*
 * Reads and writes project property values for a set of Visual Studio configurations, either
 * through the hierarchy's IVsBuildPropertyStorage or directly in the loaded MSBuild project XML.
 * The constructor indexes the given configuration objects by display name and then looks up the
 * build storage and the matching MSBuild project, which the read and write paths later use without
 * null checks. A property that varies by configuration is read from every configuration and
 * reported as indeterminate when the values disagree. A configuration-independent property uses a
 * single empty name, which maps to the project-wide, unconditioned property elements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.PropertyPages
{


    /// <summary>
    /// Retrieves and modifies project property values.
    /// </summary>
    internal sealed class PropertyStorage : IPropertyStorage
    {
        /// <summary>
        /// Keyed by each configuration's display name, such as "Debug|Any CPU", which is also the
        /// text matched against property group conditions.
        /// </summary>
        private readonly Dictionary<string, IVsCfg> configurations;
        /// <summary>
        /// The one empty name that routes configuration-independent properties to the project-wide
        /// element list instead of a per-configuration property group.
        /// </summary>
        private readonly static IEnumerable<string> configurationIndependentSet = new[] { "" };
        private IVsBuildPropertyStorage buildStorage;
        private Project msbuildProject;
        public PropertyStorage(object[] configs)
        {
            // A null array is treated as empty, which leaves no configurations and therefore no
            // build storage or MSBuild project.
            configs = configs ?? new object[0];
            this.configurations = new Dictionary<string, IVsCfg>(configs.Length);

            IVsCfg cfg;
            string name;
            foreach (object cfgIface in configs)
            {
                cfg = cfgIface as IVsCfg;
                if (cfg != null)
                {
                    cfg.get_DisplayName(out name);
                    // Dictionary.Add throws if two configurations report the same display name.
                    configurations.Add(name, cfg);
                }
            }

            SetBuildStorage();
        }

        private void SetBuildStorage()
        {
            buildStorage = null;
            IVsHierarchy project;
            IVsBrowseObject projCfgBrowseObj;
            uint itemprojCfgBrowseObjId;
            IVsCfgBrowseObject cfgBrowseObj;
            uint itemcfgBrowseObjId;
            EnvDTE.Project dteProject;
            // The loop does not stop at the first match, so buildStorage ends up reflecting the
            // last configuration, while msbuildProject keeps the last value that was successfully
            // found.
            foreach (IVsCfg cfg in configurations.Values)
            {
                if (cfg != null)
                {
                    project = null;
                    // Attempt to get the project from the project browse object first
                    projCfgBrowseObj = cfg as IVsBrowseObject;
                    if (projCfgBrowseObj != null)
                    {
                        projCfgBrowseObj.GetProjectItem(out project, out itemprojCfgBrowseObjId);
                    }
                    else
                    {
                        // Fallback: attempt to get the project from the configuration browse object instead
                        cfgBrowseObj = cfg as IVsCfgBrowseObject;
                        if (cfgBrowseObj != null)
                        {
                            cfgBrowseObj.GetProjectItem(out project, out itemcfgBrowseObjId);
                        }
                    }

                    buildStorage = project as IVsBuildPropertyStorage;
                    if (buildStorage != null)
                    {
                        dteProject = project.ToDteProject();
                        // Finds the MSBuild project by the DTE project's full path among projects
                        // already loaded in the global collection; the result is null if none is
                        // loaded there.
                        msbuildProject = ProjectCollection.GlobalProjectCollection.GetLoadedProjects(dteProject.FullName).FirstOrDefault();
                    }
                }
            }
        }

        private IEnumerable<string> GetConfigurationNameSet(ProjectProperty property)
        {
            if (!property.ConfigurationIndependent)
            {
                return this.configurations.Keys;
            }
            else
            {
                return configurationIndependentSet;
            }
        }

        /// <summary>
        /// Fallback properties are read through IVsBuildPropertyStorage and the others from the
        /// MSBuild XML. For example, reading "true" and then "true" yields "true", but reading
        /// "true" and then "false" returns Indeterminate as soon as the second value is seen. A
        /// missing property reads as null and still counts as a value.
        /// </summary>
        public ProjectPropertyValue GetProperty(ProjectProperty property)
        {
            var configurationNames = GetConfigurationNameSet(property);
            string value = null;
            bool hasValue = false;
            string currentValue;
            foreach (var configurationName in configurationNames)
            {
                if (property.Fallback)
                {
                    buildStorage.GetPropertyValue(property.Name, configurationName, (uint)property.Storage, out currentValue);
                }
                else
                {
                    currentValue = GetMSBuildPropertyValue(property, configurationName);
                }
                Trace.TraceInformation("GetPropertyValue( '{0}', '{1}' ) returned '{2}'.", property.Name, configurationName, currentValue);


                // object.Equals compares the strings ordinally and case-sensitively, and two nulls
                // count as equal.
                if (hasValue && !Equals(currentValue, value))
                {
                    return new ProjectPropertyValue(ProjectPropertyStatus.Indeterminate);
                }
                else
                {
                    value = currentValue;
                    hasValue = true;
                }
            }

            // hasValue stays false only when there were no names to read, which happens for a
            // configuration-dependent property when no configurations were given.
            return !hasValue ? new ProjectPropertyValue(ProjectPropertyStatus.Default) : new ProjectPropertyValue(value);
        }

        /// <summary>
        /// Passing a null value removes every matching unconditioned element. Any other value
        /// overwrites each match, or adds one new element if there was none.
        /// </summary>
        private void SetMSBuildProperty(ProjectProperty property, string configurationName, string value)
        {
            bool hasChanged = false;
            if (string.IsNullOrEmpty(configurationName))
            {
                // ToArray takes a snapshot so that removing children does not alter the sequence
                // being enumerated.
                foreach( var element in msbuildProject.Xml.Properties.Where( p=> MatchPropertyElement(p,property)).ToArray())
                {
                    if (value == null)
                    {
                        element.Parent.RemoveChild(element);
                    }
                    else
                    {
                        element.Value = value;
                        hasChanged = true;
                    }
                }

                if (!hasChanged && value != null)
                {
                    msbuildProject.Xml.AddProperty(property.Name, value);
                }
            }
            else
            {
                ProjectPropertyGroupElement propertyGroup = GetMSBuildPropertyGroup(configurationName);

                // When no property group matches the configuration, nothing is written.
                if (propertyGroup != null)
                {
                    ICollection<ProjectPropertyElement> collection = GetMSBuildPropertyCollection(configurationName);
                    foreach (var element in collection.Where(p => MatchPropertyElement(p, property)).ToArray())
                    {
                        if (value == null)
                        {
                            propertyGroup.RemoveChild(element);
                        }
                        else
                        {
                            element.Value = value;
                            hasChanged = true;
                        }
                    }

                    if( !hasChanged &&value != null )
                    {
                        propertyGroup.AddProperty(property.Name, value);
                    }
                }
            }
        }

        private static bool MatchPropertyElement(ProjectPropertyElement p, ProjectProperty property)
        {
            // Elements that carry their own Condition are skipped, so conditional definitions are
            // neither read nor changed here. The name comparison ignores case.
            return string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(p.Condition);
        }

        private string GetMSBuildPropertyValue(ProjectProperty property, string configurationName)
        {
            ICollection<ProjectPropertyElement> elements = GetMSBuildPropertyCollection(configurationName);
            string value = null;

            if (elements != null)
            {
                // The last matching element is taken because a later definition overrides earlier
                // ones when MSBuild evaluates the project.
                var element = elements.Where( p=> MatchPropertyElement(p,property) ).LastOrDefault();
                if (element != null)
                {
                    value = element.Value;
                }
            }
            else
            {
                Trace.TraceInformation("Cannot find an MSBuild property group for configuration '{0}'.", configurationName);
            }

            return value;
        }

        /// <summary>
        /// Returns null when a configuration has no matching property group, and
        /// GetMSBuildPropertyValue then traces this and reports null.
        /// </summary>
        private ICollection<ProjectPropertyElement> GetMSBuildPropertyCollection( string configurationName )
        {
            ICollection<ProjectPropertyElement> collection = null;

            if (string.IsNullOrEmpty(configurationName))
            {
                collection = msbuildProject.Xml.Properties;
            }
            else
            {
                var propertyGroup = GetMSBuildPropertyGroup(configurationName);
                if (propertyGroup != null)
                {
                    collection = propertyGroup.Properties;
                }
            }
            return collection;
        }

        private ProjectPropertyGroupElement GetMSBuildPropertyGroup(string configurationName)
        {
            // Spaces are stripped from both sides before the case-insensitive comparison. For
            // example, "Debug|Any CPU" becomes the condition ending in =='Debug|AnyCPU', which
            // matches a group written as " '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' ".
            string condition = "'$(Configuration)|$(Platform)'=='" + configurationName.Replace(" ","") + "'";
            return msbuildProject.Xml.PropertyGroups.FirstOrDefault(g => g.Condition != null && String.Equals(g.Condition.Replace(" ", ""), condition, StringComparison.OrdinalIgnoreCase));
        }

        public bool SetProperty(ProjectProperty property, string value)
        {
            // A blank or whitespace-only value is turned into null, which makes SetMSBuildProperty
            // remove the property instead of writing an empty string.
            if (value != null && value.Trim().Length == 0)
            {
                value = null;
            }

            var configurationNames = GetConfigurationNameSet(property);

            string requestedValue;
            string newValue;
            string currentValue;
            foreach (var configurationName in configurationNames)
            {
                requestedValue = value;
                newValue = value;

                // A configuration is skipped only when the storage read succeeds with a zero
                // HRESULT and already returns the requested value. Otherwise the value is written
                // through the MSBuild XML, not through buildStorage.
                if (0 == buildStorage.GetPropertyValue(property.Name, configurationName, (uint)property.Storage, out currentValue) && currentValue == requestedValue)
                {
                    continue;
                }

                SetMSBuildProperty(property, configurationName, newValue);
            }
            // The result is true regardless of what was written or skipped.
            return true;
        }

        public bool HasMultipleConfigurations
        {
            get { return configurations.Count > 1; }
        }
    }
}
