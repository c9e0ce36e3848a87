/*
 * Turns one chat message into a styled WPF document block. ToBlock starts a Paragraph with the
 * foreground from the Color property, then adds content by message category: some categories get a
 * bold colored label before the text, and some replace the paragraph's foreground afterwards.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PostSharp.VisualStudio.View.LearningHub
{
  [Immutable]
  class ChatMessageViewModel
  {
    [PostSharp.Patterns.Model.Reference]
    readonly ChatMessage model;

    public ChatMessageViewModel(ChatMessage model)
    {
      this.model = model;
    }

    public Block ToBlock()
    {
      // The Color brush is only the starting foreground. Error and System set the same brush again
      // below, and FailedToSend replaces LightSteelBlue with DarkGray.
      var paragraph = new Paragraph() { Foreground = Color, Margin = new Thickness(5) };

      switch (model.Category)
      {
        case ChatMessageCategory.Error:
          paragraph.Inlines.Add(model.Text);
          paragraph.Foreground = Brushes.Red;
          break;
        case ChatMessageCategory.Received:
          // A received message with no sender is labelled "bot" in gray instead of with the
          // sender's name in green.
          if (model.Sender != null)
          {
            paragraph.Inlines.Add(new System.Windows.Documents.Run(model.Sender + "  ") { FontWeight = FontWeights.Bold, Foreground = Brushes.Green });
          }
          else
          {
            paragraph.Inlines.Add(new System.Windows.Documents.Run("bot" + "  ") { FontWeight = FontWeights.Bold, Foreground = Brushes.LightSlateGray });
          }
          paragraph.Inlines.Add(model.Text);
          break;
        case ChatMessageCategory.Sent:
          paragraph.Inlines.Add(new System.Windows.Documents.Run("you" + "  ") { FontWeight = FontWeights.Bold, Foreground = Brushes.DodgerBlue });
          paragraph.Inlines.Add(model.Text);
          break;
        case ChatMessageCategory.System:
          paragraph.Inlines.Add(model.Text);
          paragraph.Foreground = Brushes.LightSlateGray;
          break;
        case ChatMessageCategory.FailedToSend:
          // Only this red "Undelivered:" label keeps its own color. The message text after it
          // takes the paragraph's DarkGray.
          paragraph.Inlines.Add(new System.Windows.Documents.Run("Undelivered" + ":  ") { FontWeight = FontWeights.Bold, Foreground = Brushes.Red });
          paragraph.Inlines.Add(model.Text);
          paragraph.Foreground = Brushes.DarkGray;
          break;
        // Categories not listed above get plain text in the Gray brush from Color.
        default:
          paragraph.Inlines.Add(model.Text);
          break;
      }

      return paragraph;
    }

    /// <summary>
    /// Each label run sets its own Foreground, so this brush and any later override apply only to
    /// the plain message text.
    /// </summary>
    Brush Color
    {
      get
      {
        switch (this.model.Category)
        {
          case ChatMessageCategory.Error:
            return Brushes.Red;
          case ChatMessageCategory.Received:
            return Brushes.Black;
          case ChatMessageCategory.Sent:
            return Brushes.DarkSlateBlue;
          case ChatMessageCategory.System:
            return Brushes.LightSlateGray;
          case ChatMessageCategory.FailedToSend:
            return Brushes.LightSteelBlue;
          default:
            return Brushes.Gray;
        }
      }
    }


  }
}
