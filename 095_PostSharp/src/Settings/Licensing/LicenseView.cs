/*
 * Builds a display model for one license configuration: a title, a list of label/value detail
 * rows, an icon path and visibility flags for the remove, copy and acquire links. A license-server
 * URL entry has no license of its own, so the constructor asks the parent's license manager for a
 * lease, passing a sink that records any messages into licenseErrors. A directly registered
 * license is read from the configuration instead. AddItems then turns the lease, errors and
 * license fields into rows. Remove and Acquire are user actions that go back through the parent
 * view or its license manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;


namespace PostSharp.Settings.Licensing
{
    [ThreadAffine]
    public class LicenseView : IAttachable
    {
        [Reference] readonly LicenseConfiguration licenseConfiguration;
        /// <summary>
        /// Message texts gathered by NullMessageSink during lease requests. AddItems shows them as
        /// a single newline-joined "Error" row, but only for a server URL that still has no lease.
        /// </summary>
        [Child] readonly AdvisableCollection<string> licenseErrors = new AdvisableCollection<string>();
        /// <summary>
        /// Null for a server URL until AddItems deserializes the lease's license string. Set from
        /// the configuration for every other source.
        /// </summary>
        [Reference] License license;
        readonly AdvisableCollection<KeyValuePair<string, string>> items = new AdvisableCollection<KeyValuePair<string, string>>();
        [Reference] readonly LicenseManagerView parent;
        

        protected LicenseView( LicenseConfiguration licenseConfiguration, LicenseManagerView parent )
        {
            this.licenseConfiguration = licenseConfiguration;
            this.parent = parent;

            // Any messages written to the sink before AddItems runs become the "Error" row,
            // because the lease request comes first.
            if (licenseConfiguration.IsLicenseServerUrl)
            {
                this.Title = "License Server Subscription";
                if (licenseConfiguration.LicenseLease == null)
                {
                    parent.LicenseManager.TryGetLease(new NullMessageSink(this), licenseConfiguration, true);
                }
            }
            else
            {
               license = this.licenseConfiguration.License;
                // With product name "X" and license type name "Y" the title becomes "X (Y)". With
                // no type name it stays "X".
                this.Title = license.GetProductName(false);
                var licenseTypeInfo = license.GetLicenseTypeName();

                if (licenseTypeInfo != null)
                {
                    this.Title += " (" + licenseTypeInfo + ")";
                }

                license = this.licenseConfiguration.License;
            }

            this.AddItems(licenseConfiguration);

            this.RemoveLinkVisibility = Visibility.Visible;
        }

        internal void Copy()
        {
            Clipboard.SetText(this.licenseConfiguration.LicenseString);
        }

        public string Title { get; private set; }

        public Visibility RemoveLinkVisibility { get; private set; }

        public Visibility CopyLinkVisibility
        {
            get
            {
                // The server-URL test comes first, so it short-circuits before license is
                // dereferenced, since license may still be null for a server entry.
                if (this.licenseConfiguration.IsLicenseServerUrl || license.LicenseUniqueId != null)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility AcquireLinkVisibility
        {
            get
            {
                // Offered only while a server entry still has no lease. Direct licenses never show
                // it.
                if (this.licenseConfiguration.IsLicenseServerUrl && licenseConfiguration.LicenseLease == null)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ShowDialog blocks until the unregister wizard closes, and only then does the parent
        /// Update, so the refreshed list reflects the removal.
        /// </summary>
        public void Remove(Window window)
        {
            var pages = new[]
                        {
                            new ProgressProcess(
                                new IProgressTask[]
                                {
                                    new UnregisterLicenseTask(this.licenseConfiguration)
                                }, true, true)
                        };

            var wizard = new WizardWindow(pages) {Title = "Unregister a license", Owner = window};

            wizard.ShowDialog();

            this.parent.Update();
        }

        [Child(ItemsRelationship = RelationshipKind.Child)]
        public AdvisableCollection<KeyValuePair<string, string>> Items
        {
            get { return this.items; }
        }

        /// <summary>
        /// Rows are appended in a fixed order: server details (URL, then lease times or error or
        /// placeholder), then license fields, then registry hive. Clearing first lets a second call
        /// rebuild the list instead of appending duplicates.
        /// </summary>
        void AddItems(LicenseConfiguration licenseConfiguration)
        {
            this.items.Clear();

            if (licenseConfiguration.IsLicenseServerUrl)
            {
                this.AddItem("URL", licenseConfiguration.LicenseString);

                if (licenseConfiguration.LicenseLease != null)
                {
                    this.AddItem("Lease End",
                                 licenseConfiguration.LicenseLease.EndTime.ToString("D", CultureInfo.InvariantCulture));
                    this.AddItem("Lease Auto Renew", licenseConfiguration.LicenseLease.RenewTime.ToString("D",
                        CultureInfo.InvariantCulture));

                    // For server entries this replaces license with the one carried in the lease.
                    // The shared block below then lists its ID, licensee and dates just as for a
                    // direct license.
                    this.license =
                        License.Deserialize(licenseConfiguration.LicenseLease.LicenseString);

                    if (this.license != null)
                        this.AddItem("License Type", this.license.GetProductName(false));
                }
                else if (this.licenseErrors.Count > 0)
                {
                    this.AddItem("Error", string.Join(Environment.NewLine, this.licenseErrors));
                }
                else
                {
                    this.AddItem("No Lease Acquired", "");
                }
            }

            if (license != null)
            {
                // A license ID of zero is treated as absent and produces no row.
                if (this.license.LicenseId != 0)
                    this.AddItem("License ID", license.LicenseId.ToString());

                // Shown as Major.Minor.Build, leaving out the revision part.
                if (this.license.MinPostSharpVersion != null)
                    this.AddItem("Minimal PostSharp Version",
                                 string.Format("{0}.{1}.{2}", license.MinPostSharpVersion.Major,
                                               license.MinPostSharpVersion.Minor, this.license.MinPostSharpVersion.Build));

                if (!string.IsNullOrEmpty(this.license.Licensee))
                    this.AddItem("Licensee", this.license.Licensee);

                // A missing ValidTo is reported as a perpetual license rather than being skipped.
                if (license.ValidTo.HasValue)
                {
                    this.AddItem("License Expiration",
                                 this.license.ValidTo.Value.ToString("D",
                                                                     CultureInfo.InvariantCulture));
                }
                else
                    this.AddItem("License Expiration", "Never (perpetual license)");

                if (license.SubscriptionEndDate.HasValue)
                {
                    this.AddItem("Maintenance Expiration",
                                 this.license.SubscriptionEndDate.Value.ToString("D",
                                                                                 CultureInfo.InvariantCulture));
                }
            }

            // Only the two registry sources add a "Registry Hive" row. Any other source adds
            // nothing here.
            switch (this.licenseConfiguration.Source)
            {
                case LicenseSource.CurrentUserRegistry:
                    this.AddItem("Registry Hive", "Current User");
                    break;

                case LicenseSource.AllUsersRegistry:
                    this.AddItem("Registry Hive", "All Users");
                    break;
            }
        }

        void AddItem(string key, string value)
        {
            this.items.Add(new KeyValuePair<string, string>(key, value));
        }

        public string ImagePath
        {
            get
            {
                // Server entries are tested first, so license is only read on the path where the
                // constructor has already set it.
                if (this.licenseConfiguration.IsLicenseServerUrl)
                    return @"..\Resources\key.png";
                else if (this.license.LicenseType == LicenseType.Trial)
                    return @"..\Resources\test-tube.png";
                else
                    return @"..\Resources\key.png";
            }
        }

        public void Acquire()
        {
            // Errors are cleared before the new request, so licenseErrors holds only messages from
            // this attempt.
            this.licenseErrors.Clear();
            this.parent.LicenseManager.TryGetLease(new NullMessageSink(this), licenseConfiguration, false);
        }

        /// <summary>
        /// Despite its name, this sink keeps every message: each message's text is added to the
        /// owning view's licenseErrors for AddItems to display.
        /// </summary>
        [Immutable]
        class NullMessageSink : IMessageSink
        {
            [Reference] readonly LicenseView parent;

            public NullMessageSink( LicenseView parent )
            {
                this.parent = parent;
            }

            public void Write( Message message )
            {
                this.parent.licenseErrors.Add(message.MessageText);
            }
        }
    }
}
