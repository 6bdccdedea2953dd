/*
 * Code-behind for an advanced settings page: when a session context exists it opens on a warning
 * panel and shows the real settings only after the user confirms. From there the user can edit the
 * last sync date, reset all stored plugin data, export data to JSON or XML files, unlink one
 * record from its matched remote user, or run a full refresh and processing pass. The unlink area
 * is driven by two fields, _RERecordId and _WHUser, which RefreshUnlinkArea turns into label text
 * and panel visibility. The refresh pass runs through a WorkerProcess, and its DoWork step hands
 * _errorMessage and _runFailed to Completed, which reports errors, saves the sync date and moves
 * to the next page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.Shell.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.IO;
using System.Windows.Documents;
using System.ComponentModel;
using System.Text;
using System.Diagnostics;

namespace BelraNor.Shell.Settings
{
    public partial class AdvancedSettingsView
    {   
        #region Private Variables
        /// <summary>
        /// Page host, used by the reset, done and completion paths to swap in the next view.
        /// </summary>
        private WPFHost host;
        #endregion

        #region Constructors
        public AdvancedSettingsView(WPFHost host)
        {
            this.host = host;

      InitializeComponent();

      // The last processed date label is filled in only when a session exists, because reading
      // ConnectionSettings is tied to that path. The warning panel is shown in place of the
      // settings until OpenAdvancedSettings_Click swaps them.
      if (PluginMain.SessionContext != null)
      {
            UpdateLastProcessedDateLabel();
            WarningPanel.Visibility = System.Windows.Visibility.Visible;
            AdvancedSettingsPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

      // These two steps run whether or not a session exists, so the QA panels and the unlink area
      // always start in a consistent state.
      SetSyncDatePanelVisibility();
      RefreshUnlinkArea();
    }
        #endregion

        #region Private Methods
        private void UpdateLastProcessedDateLabel()
        {
            // The "g" format gives the current culture's short date and short time, and an empty
            // string when no date has been stored.
            LastProcessedDateLabel.Text = (PluginMain.ConnectionSettings.LastSyncDate != null ? PluginMain.ConnectionSettings.LastSyncDate.Value.ToString("g") : "");
        }

        private void SetSyncDatePanelVisibility()
        {
            bool qaMode;
            // TryParse leaves qaMode false when the app setting is missing or is not
            // "true"/"false", so the sync date and reset panels stay collapsed unless the setting
            // parses as true.
            bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["BelraNor_QAMode"], out qaMode);
            SynchDatePanel.Visibility = (qaMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            ResetPanel.Visibility = (qaMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
        }
        #endregion

        #region Event Handlers
        private void OpenAdvancedSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WarningPanel.Visibility = System.Windows.Visibility.Collapsed;
            AdvancedSettingsPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void UpdateSyncDate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DateTimeOffset sinceDate;
            // If the text does not parse, including when it is blank, the stored sync date is
            // cleared to null rather than left unchanged.
            if (DateTimeOffset.TryParse(LastProcessedDate.Text, out sinceDate))
                PluginMain.ConnectionSettings.LastSyncDate = sinceDate;
            else
                PluginMain.ConnectionSettings.LastSyncDate = null;

            // Save
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            // The label is refreshed from the saved setting, not from the textbox, so it shows
            // what was actually stored.
            UpdateLastProcessedDateLabel();
        }

        private void Reset_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The reset has to finish before the splash view loads, so that the new page reads the
            // cleared settings.
            ResetPlugin();
            host.LoadPage(new InitialReview.SplashView(host));
        }

        /// <summary>
        /// Static so it can run without a page instance; it works only through PluginMain and
        /// IntegrationManager. Both caches are cleared first so that no cached settings outlive the
        /// store. Then a newly constructed instance of each settings, history and match-store type
        /// is saved over the stored one, and change sets are cleared through SQLHelper. Revisions
        /// run last, against the emptied store.
        /// </summary>
        public static void ResetPlugin()
        {
            IntegrationManager.ClearCache();
            PluginMain.ClearSettingCache();

            // Clear settings
            new BelraNor.Settings.AddressSettings().Save(PluginMain.SessionContext);
            new BelraNor.Settings.ConnectionSettings().Save(PluginMain.SessionContext);
            new BelraNor.Settings.DataScrubbingSettings().Save(PluginMain.SessionContext);
            new BelraNor.Settings.EmployeeSettings().Save(PluginMain.SessionContext);
            new BelraNor.Settings.ParentSettings().Save(PluginMain.SessionContext);
            new BelraNor.Settings.StudentSettings().Save(PluginMain.SessionContext);
            new BelraNor.Settings.RoleSettings().Save(PluginMain.SessionContext);
            new History().Save(PluginMain.SessionContext);
            new ChangeSetIndex().Save(PluginMain.SessionContext);

            // Clear ChangeSets
            RE7DataObjects.SQLHelper.ClearChangeSets(PluginMain.SessionContext);

            // Clear matches
            new MatchSelections().Save(PluginMain.SessionContext);
            new UnconfirmedRecords().Save(PluginMain.SessionContext);
            new ProcessedMatches().Save(PluginMain.SessionContext);
            new NewRecordMatches().Save(PluginMain.SessionContext);

            BelraNor.Settings.Revisions.RevisionRunner.RunRevisions(PluginMain.SessionContext);
        }

        private void DownloadData_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Exports IntegrationManager.TorbeRaData as indented JSON. Null properties are left
            // out and dates pass through JsonDateTimeConverter.
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "onProductsData";
            saveFileDialog.DefaultExt = ".json";
            saveFileDialog.Filter = "JSON (.json)|*.json";
            if (saveFileDialog.ShowDialog() == true)
            {
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
                jsonSettings.Converters.Add(new JsonDateTimeConverter());
                File.WriteAllText(saveFileDialog.FileName, JsonConvert.SerializeObject(IntegrationManager.TorbeRaData, Formatting.Indented, jsonSettings));
            }
        }

        private void DownloadAllData_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "onProductsData";
            saveFileDialog.DefaultExt = ".json";
            saveFileDialog.Filter = "JSON (.json)|*.json";
            if (saveFileDialog.ShowDialog() == true)
            {
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
                jsonSettings.Converters.Add(new JsonDateTimeConverter());

                BelraNor.Settings.ConnectionSettings settings = PluginMain.ConnectionSettings;
                // Unlike DownloadData_Click, this export builds a new gateway from the stored
                // credentials and writes every user returned by GetAllUsers instead of the cached
                // integration data.
                TorbeRaGateway gateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);

                File.WriteAllText(saveFileDialog.FileName, JsonConvert.SerializeObject(gateway.GetAllUsers(), Formatting.Indented, jsonSettings));
            }
        }

        private void DownloadPreviousData_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "PreviousUpdates";
            saveFileDialog.DefaultExt = ".xml";
            saveFileDialog.Filter = "XML (.xml)|*.xml";
            if (saveFileDialog.ShowDialog() == true)
            {
                // Writes the change set index's own XML form as it stands, with no further
                // formatting.
                File.WriteAllText(saveFileDialog.FileName, PluginMain.ChangeSetIndex.ToXml());
            }
        }
                
        private void Done_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            host.LoadPage(new DownloadUpdatesView(host));
        }

        public static string Version
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        #region recordUnlink

        /// <summary>
        /// Updates the on unlink area.
        /// </summary>
        private void RefreshUnlinkArea()
        {
            // While no record is chosen, the button reads as a search prompt. Once a record is
            // chosen, its text is the name set in RERecord_Click and is left alone here.
            if (_RERecordId <= 0)  // click a link
                RERecord.Text = "Find a record";

            WHRecord.Text = (_WHUser != null ? SummaryItem.BuildName(_WHUser.firstname, _WHUser.lastname, _WHUser.suffix) : "");

            // Hidden rather than Collapsed, so the save panel keeps its layout space while no
            // record is chosen.
            SaveUnlinkPanel.Visibility = (_RERecordId > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);
        }

        private void ResetUnlinkArea()
        {
            // Clearing both fields before refreshing puts the area back into its "Find a record"
            // state with no matched user.
            _RERecordId = default(int);
            _WHUser = null;
            RefreshUnlinkArea();
        }

        private void RERecord_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The same button has two roles: with a record chosen it opens that record's form, and
            // otherwise it starts a search.
            if (_RERecordId > 0)  // show the record
            {
                try
                {
                    using (RE7DataObjects.Record record = new RE7DataObjects.Record(PluginMain.SessionContext, _RERecordId))
                    {
                        record.ShowForm();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while loading or showing the record is logged and reported as a
                    // missing record, so the page keeps running.
                    CommonLog.LogEvent("Unable to open record because it no longer exists.", ex);
                    System.Windows.Forms.MessageBox.Show("Unable to open record because it no longer exists.", PluginMain.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            else  // click a link
            {
                // The search result replaces _RERecordId directly. A result of zero or less leaves
                // the area in its search state.
                _RERecordId = RE7DataObjects.Record.ShowConstituentSearch(PluginMain.SessionContext);

                if (_RERecordId > 0)
                {
                    using (RE7DataObjects.Record record = new RE7DataObjects.Record(PluginMain.SessionContext, _RERecordId))
                    {
                        RERecord.Text = SummaryItem.BuildName(record.FirstName, record.LastName, record.Suffix1);

                        // not saving, just for updating gui, no need to use a copy
                        BelraNor.Settings.ConnectionSettings settings = PluginMain.ConnectionSettings;
                        TorbeRaGateway gateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
                        // The remote user is looked up by the record's ImportID and may come back
                        // null, in which case the remote name label shows empty.
                        _WHUser = gateway.GetUserByVendorExternalId(record.ImportID);
                    }
                }

                RefreshUnlinkArea();
            }
        }

        private void WHRecord_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the remote profile URL with the shell's default handler, and only when one is
            // present.
            if ((_WHUser != null) && !string.IsNullOrEmpty(_WHUser.ProfileUrl))
            {
                Process.Start(_WHUser.ProfileUrl);
            }
        }

        private void SaveUnlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no matched remote user, nothing is sent, but the area is still reset.
            if (_WHUser != null)
            {
                BelraNor.Settings.ConnectionSettings settings = PluginMain.ConnectionSettings;
                TorbeRaGateway gateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);

                gateway.UnlinkRecord(_WHUser.user_id.Value);
            }

            ResetUnlinkArea();
        }

        private void CancelUnlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ResetUnlinkArea();
        }



        /// <summary>
        /// Worker for the refresh pass, rebuilt on each RefreshAndProcess call.
        /// </summary>
        private WorkerProcess refreshAndProcessRecordsWorker;
        /// <summary>
        /// Set by DoWork and read by Completed. It is null when the pass produced no errors.
        /// </summary>
        private string _errorMessage;
        /// <summary>
        /// True only when the pass itself threw. It tells Completed to keep the previous sync date.
        /// </summary>
        private bool _runFailed;
        /// <summary>
        /// Chosen local record id. Zero or less means no record is chosen.
        /// </summary>
        int _RERecordId;
        /// <summary>
        /// Remote user matched to the chosen record, or null.
        /// </summary>
        clBLL.nSync.UserExtendedSync _WHUser;

        private void RefreshAndProcess(object sender, System.Windows.RoutedEventArgs e)
        {
            refreshAndProcessRecordsWorker = new WorkerProcess(refreshAndProcessRecords_Initialize, refreshAndProcessRecords_DoWork, refreshAndProcessRecords_Completed, refreshAndProcessRecords_Canceled);

            // Support cancel
            this.Unloaded += refreshAndProcessRecordsWorker.GetCancelHandler();

            refreshAndProcessRecordsWorker.Run();
        }

        private void refreshAndProcessRecords_Initialize()
        {
            // Shows the busy overlay and hides the settings and the floating save panel for the
            // length of the run.
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Downloading the \"on\" products data.";

            AdvancedSettingsPanel.Visibility = System.Windows.Visibility.Collapsed;
            FloatingSave.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void refreshAndProcessRecords_DoWork(object sender, DoWorkEventArgs e)
        {
            IList<Exception> processErrors = null;
            _runFailed = false;
            try
            {
                // The progress handler is attached only for this pass and is detached in finally,
                // so later passes do not stack handlers.
                IntegrationManager.OnProgress += refreshAndProcessRecords_OnProgress;

                IntegrationManager.ClearCache();
                // The cache is cleared first, so TorbeRaData and RecordConstituencies below are
                // loaded again for this pass.
                IntegrationManager.LoadAllLinkedRecords = true;

                Dictionary<clBLL.nSync.UserExtendedSync, int?> confirmedMatches = new Dictionary<clBLL.nSync.UserExtendedSync, int?>();
                // Builds confirmed matches from remote users whose vendor_external_id is a key in
                // RecordConstituencies. Users with no id or no matching constituency are left out.
                foreach (clBLL.nSync.UserExtendedSync user in IntegrationManager.TorbeRaData)
                {
                  RE7DataObjects.RecordConstituency recordConstituency = null;
                  if (!string.IsNullOrEmpty(user.vendor_external_id) && IntegrationManager.RecordConstituencies.TryGetValue(user.vendor_external_id, out recordConstituency))
                    confirmedMatches.Add(user, recordConstituency.ID);
                }

                IntegrationManager.LoadFromConfirmedMatches(confirmedMatches);
                // Returns the list of per-record errors; an exception thrown anywhere in the try
                // block is handled below instead.
                processErrors = IntegrationManager.ProcessRecords(true);
            }
            catch (Exception ex)
            {
                // An exception is logged and shown as an error, and Completed keeps the previous
                // last sync date.
                CommonLog.LogEvent(ex);
                processErrors = new List<Exception> { ex };
                _runFailed = true;
            }
            finally
            {
                IntegrationManager.OnProgress -= refreshAndProcessRecords_OnProgress;
            }

            // Joins a count line and one message per error. For example, two errors give "2
            // error(s)" followed by both messages on separate lines.
            if (processErrors != null && processErrors.Count > 0)
            {
                StringBuilder sbError = new StringBuilder(100);
                sbError.AppendLine(string.Format("{0} error(s)", processErrors.Count));
                foreach (Exception ex in processErrors)
                    sbError.AppendLine(ex.Message);

                _errorMessage = sbError.ToString();
            }
            else
                _errorMessage = null;
        }

        private void refreshAndProcessRecords_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                string message = null;

                switch (args.Phase)
                {
                    case IntegrationPhase.DownloadingTorbeRaData:
                        // A total of zero means the download size is not known yet, so no counter
                        // is shown. Otherwise N0 groups digits, so index 5 of 1200 reads "(5 of
                        // 1,200)".
                        if (args.TotalCount == 0)
                            message = "Downloading the \"on\" products data.";
                        else
                            message = string.Format("Downloading the \"on\" products data.{0}({1:N0} of {2:N0})", System.Environment.NewLine, args.Index, args.TotalCount);
                        break;

                    case IntegrationPhase.SavingRecords:
                        message = string.Format("Updating records{0}({1:N0} of {2:N0} : {3})", System.Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;

                    case IntegrationPhase.SavingRelationships:
                        message = string.Format("Adding and updating relationships{0}({1:N0} of {2:N0} : {3})", System.Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;

                    case IntegrationPhase.UpdatingRelationshipAddresses:
                        message = string.Format("Updating relationship addresses{0}({1:N0} of {2:N0})", System.Environment.NewLine, args.Index, args.TotalCount);
                        break;

                    // The matching and difference phases leave message null, so the busy text
                    // keeps showing the previous phase.
                    case IntegrationPhase.MatchingRecords:
                        break;

                    case IntegrationPhase.LoadingDifferences:
                        break;
                }

                if (message != null)
                {
                    // BeginInvoke hands the text change to the page's dispatcher, which owns
                    // BusyIndicator, without waiting for it to run.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BusyIndicator.BusyContent = message;
                    }));
                }
            }
        }

        private void refreshAndProcessRecords_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_errorMessage))
                System.Windows.Forms.MessageBox.Show(_errorMessage);

            // The date is taken and saved even when processing errors were reported above, but
            // not when the run itself threw.
            if (!_runFailed)
            {
                // The date comes from IntegrationManager.LastSyncDate after the pass, not from the
                // time this handler runs.
                PluginMain.ConnectionSettings.LastSyncDate = IntegrationManager.LastSyncDate;
                PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            }
            // The page moves to DownloadUpdatesView whether or not errors were shown.
            host.LoadPage(new DownloadUpdatesView(host));
        }

        private void refreshAndProcessRecords_Canceled()
        {
            // Asks IntegrationManager to stop the current processing. This is the step wired to
            // the page's Unloaded event.
            IntegrationManager.CancelProcessing();
        }

        #endregion

        #endregion

  }
}
