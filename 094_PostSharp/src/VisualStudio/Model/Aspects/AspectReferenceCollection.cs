/*
 * A plain list of aspect references, with no keying or duplicate checks of its own.
 */
using System.Collections.ObjectModel;

namespace PostSharp.VisualStudio.Model.Aspects
{
  public class AspectReferenceCollection : Collection<IAspectReference>
  {
  }
}
