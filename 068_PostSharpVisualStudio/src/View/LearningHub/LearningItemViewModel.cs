/*
 * Represents one learning item parsed from an XML element and shown in the learning hub. The
 * constructor reads the text fields, the level and the comma-separated qualifiers, then takes the
 * item's read state from the hub. ComputeScore combines the original score, the level and any
 * qualifier the hub marks as an area of interest, and also sets Category. Height, TitleBrush and
 * CheckBoxToolTip are derived from the read state. The IsRead setter writes each change back to
 * the hub.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Microsoft.VisualStudio.Shell;
using System;
using System.Windows;
using System.Xml;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class LearningItemViewModel
    {
        readonly string uniqueId;
        readonly int originalScore;
        readonly int level;


        LearningItemCategory category;

        static readonly System.Windows.Media.Brush hyperlinkBrush;

        public LearningItemCategory Category
        {
            get { return this.category; }
            private set { this.category = value; }
        }



        public void ComputeScore()
        {
            this.Category = LearningItemCategory.None;

            // A lower level gives a higher score: originalScore 5 at level 3 gives 5 + 997 * 100 =
            // 99705, while level 0 (the default) adds 100000.
            int score = this.originalScore + (1000 - this.level) * 100;

            // The loop stops at the first qualifier the hub marks as interesting, so the 10000
            // bonus is added at most once, however many qualifiers match.
            foreach (var qualifier in this.Qualifiers)
                if (this.learningHub.AreasOfInterest.TryGetValue(qualifier, out bool isInterested) && isInterested)
                {
                    score += 10000;
                    this.Category = LearningItemCategory.AreaOfInterest;
                    break;
                }

            this.Score = score;
        }

        bool isRead;

        public string Title { get; private set; }

        public string Author { get; private set; }

        public string Subtitle { get; private set; }

        public string Url { get; private set; }

        public double Height
        {
            // NaN means automatic height in WPF, so a read item collapses to 0 unless the hub
            // shows all items.
            get { return this.isRead && !this.learningHub.ShowAllItems ? 0 : double.NaN; }
        }

        public int Score { get; private set; }



        [SafeForDependencyAnalysis]
        public System.Windows.Media.Brush TitleBrush
        {
            get
            {
                return !this.isRead ? hyperlinkBrush : System.Windows.Media.Brushes.Gray;
            }
        }

        public bool IsRead
        {
            get { return this.isRead; }
            set
            {
                // Calls the hub only on a real change, so assigning the same value stores nothing.
                if (this.isRead != value)
                {
                    this.isRead = value;

                    this.learningHub.SetItemRead(this.uniqueId, value);
                }
            }
        }

        public string CheckBoxToolTip
        {
            get { return !this.isRead ? "Mark as read." : "Mark as unread."; }
        }

        public double Opacity { get; set; }

        [Reference]
        LearningHubViewModel learningHub;


        [Child]
        public AdvisableHashSet<string> Qualifiers { get; private set; }


        public LearningItemViewModel(LearningHubViewModel learningHub, XmlElement source, int originalScore)
        {
            this.Qualifiers = new AdvisableHashSet<string>();
            this.learningHub = learningHub;
            this.originalScore = originalScore;
            this.Opacity = 1;

            this.uniqueId = source.GetElementString("UniqueId");
            this.Title = source.GetElementString("Title");
            this.Author = source.GetElementString("Author");
            this.Subtitle = source.GetElementString("Subtitle");
            this.Url = source.GetElementString("Url");
            this.level = source.GetElementInt32("Level", 0);
            // learningHub must already be assigned above. Because isRead starts false, the hub is
            // written back to only when it reports the item as read.
            this.IsRead = this.learningHub.IsItemRead(this.uniqueId);

            var qualifierText = source.GetElementString("Qualifiers");

            if (!string.IsNullOrEmpty(qualifierText))
                foreach (string q in qualifierText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each piece is trimmed, so "a, b" yields the qualifiers "a" and "b".
                    string q2 = q.Trim();

                    this.Qualifiers.Add(q2);
                }
        }

        static LearningItemViewModel()
        {
            // Runs once, before the type is first used. It needs a current WPF Application whose
            // resources hold this key.
            hyperlinkBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[VsBrushes.PanelHyperlinkKey];
        }
    }
}
