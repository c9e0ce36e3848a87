/*
 * Base class for quick-action entries: each has a fixed id and supplies its own title.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
  public abstract class AssistItem
  {
    protected AssistItem(string id)
    {
      this.Id = id;
    }

    public string Id { get; private set; }

    public abstract string Title { get; }
  }
}
