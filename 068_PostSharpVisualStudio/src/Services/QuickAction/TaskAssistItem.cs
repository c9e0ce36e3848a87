/*
 * Plain quick-action entry whose id, title and description are fixed at construction and exposed
 * read-only; the base class holds the id.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
  public class TaskAssistItem : AssistItem
  {
    private readonly string title;
    private readonly string description;
    
    public TaskAssistItem(string id, string title, string description) : base(id)
    {
      this.title = title;
      this.description = description;
    }

    public override string Title
    {
      get { return title; }
    }

    public string Description
    {
      get { return description; }
    }
  }
}
