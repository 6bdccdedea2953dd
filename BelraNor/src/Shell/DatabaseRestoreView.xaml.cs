/*
 * Offers two ways to handle the TorbeRa links before updates are downloaded. RemoveLinks asks the
 * gateway to delete invalid links and, once setup is complete, queues the returned IDs as
 * unconfirmed records. KeepLinks leaves the links in place and moves the stored link cutoff date
 * to now. Both save the newest change set ID on the gateway and then hand the host the
 * download-updates page. A check box enables both buttons, and the settings page is reached
 * through the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using clDAL;
using clBLL.nSync;
using BelraNor.Shell.ReviewChanges;
using BelraNorBase;

namespace BelraNor.Shell
{
    public partial class DatabaseRestoreView : UserControl
    {
        /// <summary>
        /// The shell that swaps pages; every navigation from this view goes through its LoadPage.
        /// </summary>
        private readonly WPFHost host;

        public DatabaseRestoreView(WPFHost host)
        {
            this.host = host;

            InitializeComponent();

            // The Keep links button is shown only when the BelraNor_QAMode app setting parses as
            // true. A missing or unparsable value leaves it collapsed.
            bool qaModeEnabled;
            if (Boolean.TryParse(ConfigurationManager.AppSettings["BelraNor_QAMode"], out qaModeEnabled) && qaModeEnabled)
            {
                this.KeepLinksButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Wired to a check box (the cast needs one as sender). Both buttons follow its checked
        /// state, so neither action is possible until the box is ticked.
        /// </summary>
        void RefreshUI(object sender, RoutedEventArgs e)
        {
            this.ClearLinksButton.IsEnabled = ((CheckBox)sender).IsChecked.Value;
            this.KeepLinksButton.IsEnabled = this.ClearLinksButton.IsEnabled;
        }

        void GoToSettings(object sender, RoutedEventArgs e)
        {
            // This view is passed along so the settings page has a reference back to it.
            this.host.LoadPage(new ReviewChanges.ReviewDataSettingsView(this.host, this));
        }

        private void RemoveLinks(object sender, RoutedEventArgs e)
        {
            BelraNor.Settings.ConnectionSettings cs = PluginMain.ConnectionSettings;

            var gateway = new TorbeRaGateway(cs.TorbeRaUserName, cs.TorbeRaPasswordDecrypted,
                cs.TorbeRaURLAsString);
            // The IDs returned here are the ones queued as unconfirmed records below.
            List<int> invalidLinkIDs = gateway.DeleteInvalidLinks(cs.LastLinkCreationDate);
            // Newest change set by ChangeDate; if the index has none, FirstOrDefault supplies the
            // default Guid.
            gateway.SaveLastChangeSetId(PluginMain.ChangeSetIndex.ChangeSets.OrderByDescending(r => r.ChangeDate).Select(r => r.ID).FirstOrDefault());

            if (cs.ConfigurationStage == BelraNor.Settings.ConfigurationStage.SetupComplete)
            {
                List<UnconfirmedRecord> existingUnconfirmedLinkList = PluginMain.UnconfirmedRecords.RecordList;
                // Skips IDs already present, so running this twice does not queue the same TorbeRa
                // ID twice.
                IEnumerable<UnconfirmedRecord> unconfirmedLinksToAdd = (from i in invalidLinkIDs where !existingUnconfirmedLinkList.Any(r => i == r.TorbeRaID) select new UnconfirmedRecord() { TorbeRaID = i });
                PluginMain.UnconfirmedRecords.RecordList.AddRange(unconfirmedLinksToAdd);
                PluginMain.UnconfirmedRecords.Save(PluginMain.SessionContext);
            }

            this.host.LoadPage(new DownloadUpdatesView(this.host));
        }

        private void KeepLinks(object sender, RoutedEventArgs e)
        {
            // Same newest-change-set choice as RemoveLinks, taken before anything else runs.
            Guid changeSetIDToSave = PluginMain.ChangeSetIndex.ChangeSets.OrderByDescending(r => r.ChangeDate).Select(r => r.ID).FirstOrDefault();
            BelraNor.Settings.ConnectionSettings cs = PluginMain.ConnectionSettings;

            var gateway = new TorbeRaGateway(cs.TorbeRaUserName, cs.TorbeRaPasswordDecrypted,
                cs.TorbeRaURLAsString);
            gateway.SaveLastChangeSetId(changeSetIDToSave);

            // Set LastLinkCreationDate so that we can delete links created from today on
            PluginMain.ConnectionSettings.LastLinkCreationDate = DateTime.Now;
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);

            this.host.LoadPage(new DownloadUpdatesView(this.host));
        }
    }
}
