namespace PostSharp.Extensibility
{
    /// <summary>
    /// An annotation (custom attribute, aspect) that can check, while the project is built, that it is applied to a
    /// valid element.
    /// </summary>
    public interface IValidableAnnotation
    {
        bool CompileTimeValidate( object target );
    }
}
