/*
 * A WPF settings page for maintenance actions: exporting loaded data, all users or the change-set
 * index to files, QA-only editing of the sync date and plugin reset, unlinking a selected user
 * record, and a background run that reloads confirmed matches and processes records. When a
 * session context exists, the constructor shows a warning panel first and keeps the advanced panel
 * hidden until the user clicks through. The background run goes through a WorkerProcess with
 * initialize, work, completed and cancel callbacks. The work callback leaves its outcome in
 * `_errorMessage` and `_processingFailed`, and the completed callback reads them afterwards.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using clBLL.nSync;
using BelraNor.Shell.Controls;
using BelraNor.Shell.InitialReview;
using BelraNor.Shell.Maps;

namespace BelraNor.Shell.Settings
{
	public partial class AdvancedSettingsView : UserControl
	{
        /// <summary>
        /// Page host used to navigate away through LoadPage after reset, Done and a finished run.
        /// </summary>
        private WPFHost host;

        /// <summary>
        /// A value above zero means a record has been chosen; it decides whether the unlink save
        /// panel shows.
        /// </summary>
        private int _RERecordId;
        /// <summary>
        /// Linked user whose name is shown and who is unlinked on save; null means no user is
        /// selected.
        /// </summary>
        private UserExtendedSync _WHUser;
        /// <summary>
        /// Written by the work callback and read by the completed callback: the error text to show,
        /// or null when there is nothing to report.
        /// </summary>
        private string _errorMessage;
        /// <summary>
        /// True only when an exception escaped processing; it blocks saving the sync date.
        /// </summary>
        private bool _processingFailed;
        private WorkerProcess refreshAndProcessRecordsWorker;

        public static string Version
        {
            // Returns the executing assembly's version in dotted form, such as
            // major.minor.build.revision.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public AdvancedSettingsView(WPFHost host)
		{
            this.host = host;
			InitializeComponent();

            if (PluginMain.SessionContext != null)
            {
                // Fills the label from the stored connection settings before the panels are
                // switched.
                UpdateLastProcessedDateLabel();
                WarningPanel.Visibility = Visibility.Visible;
                AdvancedSettingsPanel.Visibility = Visibility.Collapsed;
            }
            SetSyncDatePanelVisibility();

            RefreshUnlinkArea();
        }

        private void UpdateLastProcessedDateLabel()
        {
            // The "g" format gives the current culture's short date and short time; the label is
            // empty when no sync date is stored.
            LastProcessedDateLabel.Text = PluginMain.ConnectionSettings.LastSyncDate.HasValue ?
                PluginMain.ConnectionSettings.LastSyncDate.Value.ToString("g") :
                "";
        }

        private void SetSyncDatePanelVisibility()
        {
            bool qaMode;
            // TryParse leaves `qaMode` false when the setting is missing or is not "true" or
            // "false", so the sync date and reset panels stay hidden by default.
            bool.TryParse(ConfigurationManager.AppSettings["BelraNor_QAMode"], out qaMode);
            SynchDatePanel.Visibility = qaMode ? Visibility.Visible : Visibility.Collapsed;
            ResetPanel.Visibility = qaMode ? Visibility.Visible : Visibility.Collapsed;
        }

		#region Event Handlers

		private void OpenAdvancedSettings_Click(object sender, RoutedEventArgs e)
		{
			WarningPanel.Visibility = Visibility.Collapsed;
			AdvancedSettingsPanel.Visibility = Visibility.Visible;
		}

        private void UpdateSyncDate_Click(object sender, RoutedEventArgs e)
        {
            DateTimeOffset result;
            // Text that does not parse, including empty text, clears the stored sync date instead
            // of leaving it unchanged.
            if (DateTimeOffset.TryParse(LastProcessedDate.Text, out result))
            {
                PluginMain.ConnectionSettings.LastSyncDate = result;
            }
            else
            {
                PluginMain.ConnectionSettings.LastSyncDate = null;
            }
            // Persisted right away; the label is refreshed afterwards so it shows the stored
            // value.
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);

            UpdateLastProcessedDateLabel();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
		{
            ResetPlugin();
            // After the reset the host starts again from the splash page.
            host.LoadPage(new SplashView(host));
		}

		private void DownloadData_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dialog = new SaveFileDialog()
			{
				FileName = "onProductsData",
				DefaultExt = ".json",
				Filter = "JSON (.json)|*.json"
			};
			if (dialog.ShowDialog() == true)
			{
				// Null members are left out of the JSON, and dates are written through the custom
				// converter.
				var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
				settings.Converters.Add(new JsonDateTimeConverter());

				// Serializes the data already held in memory; nothing is downloaded here.
				var json = JsonConvert.SerializeObject(IntegrationManager.TorbeRaData, Formatting.Indented, settings);
				File.WriteAllText(dialog.FileName, json);
			}
		}

		private void DownloadAllData_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dialog = new SaveFileDialog()
			{
				FileName = "onProductsData",
				DefaultExt = ".json",
				Filter = "JSON (.json)|*.json"
			};
			if (dialog.ShowDialog() == true)
			{
				var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
				settings.Converters.Add(new JsonDateTimeConverter());

                // Download all users
                var connectionSettings = PluginMain.ConnectionSettings;
                // Unlike the plain export, a gateway is built on each click from the stored user
                // name, password and URL, and all users are fetched at click time.
                var gateway = new TorbeRaGateway(
                    connectionSettings.TorbeRaUserName,
                    connectionSettings.TorbeRaPasswordDecrypted,
                    connectionSettings.TorbeRaURLAsString);

				var json = JsonConvert.SerializeObject(gateway.GetAllUsers(), Formatting.Indented, settings);
				File.WriteAllText(dialog.FileName, json);
			}
		}

		private void DownloadPreviousData_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dialog = new SaveFileDialog()
			{
				FileName = "PreviousUpdates",
				DefaultExt = ".xml",
				Filter = "XML (.xml)|*.xml"
			};
			if (dialog.ShowDialog() == true)
			{
				// Writes the change-set index as XML text, replacing any existing file.
				File.WriteAllText(dialog.FileName, PluginMain.ChangeSetIndex.ToXml());
			}
		}
		#endregion

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            // Moves to the updates view without saving anything on this page.
            host.LoadPage(new DownloadUpdatesView(host));
        }

        #region Unlinking Records

        private void RefreshUnlinkArea()
        {
            // The placeholder is set only when no record id is held; otherwise the existing text
            // is left unchanged.
            if (_RERecordId <= 0)
            {
                RERecord.Text = "Find a record";
            }

            // The user's name is built from first name, last name and suffix; it is empty when no
            // user is held.
            WHRecord.Text = _WHUser != null ? SummaryItem.BuildName(_WHUser.firstname, _WHUser.lastname, _WHUser.suffix) : "";

            // Hidden, not Collapsed, so the panel keeps its layout space when not shown.
            SaveUnlinkPanel.Visibility = _RERecordId > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        private void ResetUnlinkArea()
        {
            _RERecordId = 0;
            _WHUser = null;
            RefreshUnlinkArea();
        }

        private void WHRecord_Click(object sender, RoutedEventArgs e)
        {
            // Opens the profile URL with the shell's default handler; nothing happens when there
            // is no user or no URL.
            if (_WHUser != null && !string.IsNullOrEmpty(_WHUser.ProfileUrl))
            {
                Process.Start(_WHUser.ProfileUrl);
            }
        }
        
        private void SaveUnlink_Click(object sender, RoutedEventArgs e)
        {
            if (_WHUser != null)
            {
                var connectionSettings = PluginMain.ConnectionSettings;
                var gateway = new TorbeRaGateway(
                    connectionSettings.TorbeRaUserName,
                    connectionSettings.TorbeRaPasswordDecrypted,
                    connectionSettings.TorbeRaURLAsString);

                // Requires `user_id` to have a value.
                gateway.UnlinkRecord(_WHUser.user_id.Value);
            }

            // The unlink area is cleared whether or not a user was unlinked.
            ResetUnlinkArea();
        }

        private void CancelUnlink_Click(object sender, RoutedEventArgs e)
        {
            ResetUnlinkArea();
        }

        #endregion

        #region Refresh and Process Records

        private void RefreshAndProcess(object sender, RoutedEventArgs e)
        {
            // Make certain we have the latest definition of the "on" products and then process them
            refreshAndProcessRecordsWorker = new WorkerProcess(
                refreshAndProcessRecords_Initialize,
                refreshAndProcessRecords_DoWork,
                refreshAndProcessRecords_Completed,
                refreshAndProcessRecords_Canceled);
            // Hooks the worker's cancel handler to Unloaded so that leaving the page is tied to
            // cancelling the run.
            Unloaded += refreshAndProcessRecordsWorker.GetCancelHandler();
            refreshAndProcessRecordsWorker.Run();
        }

        private void refreshAndProcessRecords_Initialize()
        {
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Downloading the \"on\" products data.";
            // The panels stay hidden while the busy indicator shows progress; the run ends by
            // loading another page rather than restoring them.
            AdvancedSettingsPanel.Visibility = Visibility.Collapsed;
            FloatingSave.Visibility = Visibility.Collapsed;
        }

        private void refreshAndProcessRecords_DoWork(object sender, DoWorkEventArgs e)
        {
            // If an exception escapes, it is logged and reported as the only error, and the run is
            // marked as failed.
            IList<Exception> errors = null;
            // Reset on every run because the field keeps its value from any earlier run.
            _processingFailed = false;
            try
            {
                // Subscribed before the work starts and removed in finally, so the handler does
                // not stay attached to IntegrationManager.OnProgress after this run.
                IntegrationManager.OnProgress += refreshAndProcessRecords_OnProgress;
                IntegrationManager.ClearCache();
                IntegrationManager.LoadAllLinkedRecords = true;

                // Pairs each downloaded user with the ID of the constituency record whose key
                // equals its `vendor_external_id`. Rows with no external id or no matching entry
                // are skipped. Dictionary.Add throws if the same row appears twice.
                var dictToLoad = new Dictionary<UserExtendedSync, int?>();
                foreach (var row in IntegrationManager.TorbeRaData)
                {
                    var check = default(RE7DataObjects.RecordConstituency);
                    if (!string.IsNullOrEmpty(row.vendor_external_id) &&
                        IntegrationManager.RecordConstituencies.TryGetValue(row.vendor_external_id, out check))
                    {
                        dictToLoad.Add(row, check.ID);
                    }
                }
                IntegrationManager.LoadFromConfirmedMatches(dictToLoad);
                // Errors returned here are reported but do not mark the run as failed; only an
                // escaped exception does.
                errors = IntegrationManager.ProcessRecords(true);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
                errors = new List<Exception> { ex };
                _processingFailed = true;
            }
            finally
            {
                IntegrationManager.OnProgress -= refreshAndProcessRecords_OnProgress;
            }

            if (errors != null && errors.Count > 0)
            {
                var text = new StringBuilder(100);
                // For example, with two errors the text is "2 error(s)" followed by each message
                // on its own line.
                text.AppendLine(string.Format("{0} error(s)", errors.Count));
                foreach (var error in errors)
                {
                    text.AppendLine(error.Message);
                }
                _errorMessage = text.ToString();
            }
            else
            {
                _errorMessage = null;
            }
        }

        private void refreshAndProcessRecords_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            // The busy text is changed through Dispatcher.BeginInvoke, so the update is made on
            // the UI thread whichever thread raises the event.
            if (args != null)
            {
                string message = null;
                switch (args.Phase)
                {
                    case IntegrationPhase.DownloadingTorbeRaData:
                        // A total of zero gives the plain message; otherwise Index 1500 of 12000
                        // shows as "(1,500 of 12,000)", with digit grouping from the N0 format.
                        if (args.TotalCount == 0)
                        {
                            message = "Downloading the \"on\" products data.";
                        }
                        else
                        {
                            message = string.Format("Downloading the \"on\" products data.{0}({1:N0} of {2:N0})",
                                Environment.NewLine, args.Index, args.TotalCount);
                        }
                        break;
                    case IntegrationPhase.SavingRecords:
                        message = string.Format("Updating records{0}({1:N0} of {2:N0} : {3})",
                            Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.SavingRelationships:
                        message = string.Format("Adding and updating relationships{0}({1:N0} of {2:N0} : {3})",
                            Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.UpdatingRelationshipAddresses:
                        message = string.Format("Updating relationship addresses{0}({1:N0} of {2:N0})",
                            Environment.NewLine, args.Index, args.TotalCount);
                        break;
                    // These phases leave `message` null, so the current busy text stays as it is.
                    case IntegrationPhase.MatchingRecords:
                        break;
                    case IntegrationPhase.LoadingDifferences:
                        break;
                }

                if (message != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => BusyIndicator.BusyContent = message));
                }
            }
        }

        private void refreshAndProcessRecords_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                // Shows the combined text in a Windows Forms message box before the page changes.
                System.Windows.Forms.MessageBox.Show(_errorMessage);
            }

            // The sync date is saved even when errors were reported, unless the run failed, and the
            // page moves on to the updates view.
            if (!_processingFailed)
            {
                PluginMain.ConnectionSettings.LastSyncDate = (DateTimeOffset)IntegrationManager.LastSyncDate;
                PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            }
            host.LoadPage(new DownloadUpdatesView(host));
        }

        private void refreshAndProcessRecords_Canceled()
        {
            // Passes the cancel request on to the integration manager.
            IntegrationManager.CancelProcessing();
        }

        #endregion
    }
}
