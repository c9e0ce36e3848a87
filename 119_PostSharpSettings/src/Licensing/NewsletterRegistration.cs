/*
 * Pairs a newsletter offer with a subscribed flag; PostSharp aspects add property-change
 * notification and reader-writer locking.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;

#pragma warning disable CS1591

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class NewsletterRegistration
    {
        public NewsletterRegistration(NewsletterOffer offer)
        {
            this.Offer = offer;
        }

        public NewsletterOffer Offer { get; }

        /// <summary>
        /// Starts false; only this property changes after construction.
        /// </summary>
        public bool Subscribed { get; set; }
    }
}
