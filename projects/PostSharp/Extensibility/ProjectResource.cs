namespace PostSharp.Extensibility
{
    /// <summary>
    /// A resource declared in the project configuration: a name and the object read from it.
    /// </summary>
    public sealed class ProjectResource
    {
        public ProjectResource( string name, object value )
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
