namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Defines the semantic of the relationship between parent and child objects. 
    /// </summary>
    public enum Relationship : short
    {
        /// <summary>
        /// Semantic is not defined. Depends on the implementing class.
        /// </summary>
        Default = 0,

        /// <summary>
        /// A standard link from a parent object to a child object.
        /// </summary>
        Child = 1,

        /// <summary>
        /// A reference from an object to another object.
        /// </summary>
        Reference = 2,

        /// <summary>
        /// An aspect or decorator is attached to the current object.
        /// </summary>
        Instrument = 3,

        /// <summary>
        /// Standard link from a child object to a parent object.
        /// </summary>
        Parent
    }
}
