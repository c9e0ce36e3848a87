using System.Linq;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    enum ProjectPropertyStatus
    {
        /// <summary>
        /// Inherit value of the property from project defaults. This means that the property has to be removed from the project file,
        /// since the default value when it's missing is the project defaults.
        /// </summary>
        Default,

        /// <summary>
        /// The value of the property has been set explicitly.
        /// </summary>
        Set,

        /// <summary>
        /// Project configurations don't have the same value, so the value cannot be represented 
        /// by the current values of <see cref="ProjectPropertyValue"/>. 
        /// </summary>
        Indeterminate
    }
}
