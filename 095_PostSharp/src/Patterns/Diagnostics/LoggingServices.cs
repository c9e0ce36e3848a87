namespace PostSharp.Patterns.Diagnostics
{
}
