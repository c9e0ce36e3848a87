/*
 * Holds a property's string value together with its status: a value passed to the string
 * constructor is always marked Set, while any other status carries a null value.
 */
using System;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    internal struct ProjectPropertyValue
    {
        private readonly string value;
        private readonly ProjectPropertyStatus status;

        public ProjectPropertyValue(string value)
        {
            this.value = value;
            this.status = ProjectPropertyStatus.Set;
        }

        public ProjectPropertyValue(ProjectPropertyStatus status)
        {
            // Set requires a value, so it is rejected here.
            if (status == ProjectPropertyStatus.Set)
            {
                throw new ArgumentException();
            }
            this.status = status;
            this.value = null;
        }

        public string Value
        {
            get { return value; }
        }

        public ProjectPropertyStatus Status
        {
            get { return status; }
        }
    }
}
