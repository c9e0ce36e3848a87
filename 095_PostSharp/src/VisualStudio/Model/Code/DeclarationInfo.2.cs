namespace PostSharp.VisualStudio.Model.Code
{
}
