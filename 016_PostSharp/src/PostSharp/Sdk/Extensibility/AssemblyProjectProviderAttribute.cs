/*
 * Assembly-level attribute, which may be applied several times, that pairs a provider type with an
 * optional project name. Both values are set only by the constructors, through private setters.
 */
using System;

namespace PostSharp.Sdk.Extensibility
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
    public sealed class AssemblyProjectProviderAttribute : Attribute
    {
        private string projectName;
        private System.Type type;
        public AssemblyProjectProviderAttribute(string projectName, System.Type providerType)
        {
            this.Type = providerType;
            this.ProjectName = projectName;
        }

        /// <summary>
        /// ProjectName stays null with this overload.
        /// </summary>
        public AssemblyProjectProviderAttribute(System.Type providerType)
        {
            this.Type = providerType;
        }

        public string ProjectName
        {
            get
            {
                return this.projectName;
            }

            private set
            {
                this.projectName = value;
            }
        }

        public System.Type Type
        {
            get
            {
                return this.type;
            }

            private set
            {
                this.type = value;
            }
        }
    }
}
