/*
 * Wraps one learning-hub entry read from an XML element and exposes its text fields, read state
 * and a ranking score for display. The constructor parses the fields and the comma-separated
 * qualifiers, and loads the read flag from the owning hub. ComputeScore must then be called to set
 * Score and Category from the hub's areas of interest. Setting IsRead writes the change back to
 * the hub, and Height, TitleBrush and CheckBoxToolTip are derived from that flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.ComponentModel;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class LearningItemViewModel
    {
        private readonly string uniqueId;
        private readonly int originalScore;
        private readonly int level;
        /// <summary>
        /// Resolved once, when the type is first initialized, from the running application's
        /// resources, so Application.Current must already exist.
        /// </summary>
        private static readonly Brush hyperlinkBrush = (Brush) Application.Current.Resources[VsBrushes.PanelHyperlinkKey];
        private bool isRead;
        [Reference] private LearningHubViewModel learningHub;

        public LearningItemCategory Category { get; private set; }

        public void ComputeScore()
        {
            this.Category = LearningItemCategory.None;
            // Lower levels rank higher; for example, originalScore 5 and level 2 give 5 + 998 *
            // 100 = 99805.
            int score = this.originalScore + (1000 - this.level) * 100;

            foreach (string qualifier in this.Qualifiers)
            {

                // Only a qualifier mapped to true counts, and the break adds the 10000 bonus at
                // most once, however many qualifiers match.
                if (this.learningHub.AreasOfInterest.TryGetValue(qualifier, out bool matchedCase) && matchedCase)
                {
                    score += 10000;
                    this.Category = LearningItemCategory.AreaOfInterest;
                    break;
                }

            }

            this.Score = score;
        }

        public string Title { get; private set; }

        public string Author { get; private set; }

        public string Subtitle { get; private set; }

        public string Url { get; private set; }

        /// <summary>
        /// NaN lets the layout size the row automatically, while zero hides read items unless the
        /// hub is showing all items.
        /// </summary>
        public double Height => this.isRead && !this.learningHub.ShowAllItems ? 0 : double.NaN;

        public int Score { get; private set; }

        [SafeForDependencyAnalysis]
        public Brush TitleBrush => this.isRead? Brushes.Gray : hyperlinkBrush;

        public bool IsRead
        {
            get { return this.isRead; }
            set
            {
                // Returning early means an unchanged value is never written back to the hub.
                if ( this.isRead == value )
                {
                    return;
                }

                this.isRead = value;
                this.learningHub.SetItemRead(this.uniqueId, value);
            }
        }

        public string CheckBoxToolTip => this.isRead ? "Mark as unread." : "Mark as read.";

        public double Opacity { get; set; }

        [Child] public AdvisableHashSet<string> Qualifiers { get; private set; }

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
            // This goes through the setter, so true is sent back to the hub through SetItemRead,
            // while false matches the default and returns early.
            this.IsRead = learningHub.IsItemRead(this.uniqueId);

            string qualifierList = source.GetElementString("Qualifiers");
            if (!string.IsNullOrEmpty(qualifierList))
            {
                // For example, "a, b,,c" yields "a", "b" and "c", because empty entries are
                // dropped and the rest are trimmed.
                foreach (string rawQualifier in qualifierList.Split(new char[] {','},
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    string qualifier = rawQualifier.Trim();
                    this.Qualifiers.Add(qualifier);
                }
            }
        }

    }
}
