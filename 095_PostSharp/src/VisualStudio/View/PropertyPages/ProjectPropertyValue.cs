/*
 * Pairs a property string with a status; the one-argument constructor always marks it Set, the
 * other takes any other status and an optional evaluated value.
 */
using System;

namespace PostSharp.VisualStudio.View.PropertyPages
{
  internal struct ProjectPropertyValue
  {
    private readonly string value;
    private readonly ProjectPropertyStatus status;

    public ProjectPropertyValue( string value )
    {
      this.value = value;
      this.status = ProjectPropertyStatus.Set;
    }

    public ProjectPropertyValue( ProjectPropertyStatus status, string evaluatedValue = null )
    {
      // Set belongs to the string-only constructor, so passing it here throws ArgumentException.
      if ( status == ProjectPropertyStatus.Set )
        throw new ArgumentException();
      else
      {
        this.status = status;
        value = evaluatedValue;
      }
    }

    public string Value => value;
      
    public ProjectPropertyStatus Status => status;
  }
}
