/*
 * Quick-action entry that carries hyperlink text and an address in addition to a title and
 * description. All of these are set once in the constructor, and the Assist WPF control opens
 * HyperlinkAddress when the item's hyperlink is clicked.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
  public class TaskWithHyperlinkAssistItem : AssistItem
  {
    private readonly string title;
    private readonly string description;

    public TaskWithHyperlinkAssistItem(string id, string title, string description, string hyperlinkText, string hyperlinkAddress) : base(id)
    {
      this.title = title;
      this.description = description;
      this.HyperlinkText = hyperlinkText;
      this.HyperlinkAddress = hyperlinkAddress;
    }

    public override string Title
    {
      get { return title; }
    }

    public string Description
    {
      get { return description; }
    }  
    
    public string HyperlinkText { get; private set; }

    public string HyperlinkAddress { get; private set; }
  }
}
