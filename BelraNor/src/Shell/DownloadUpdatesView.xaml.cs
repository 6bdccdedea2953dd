/*
 * Gates plugin start-up. A background check for a newer version runs first, and a download follows
 * only if one exists; both paths end in LoadPlugin. LoadPlugin takes the single-user lock,
 * validates the TorbeRa connection when credentials are configured, runs revisions, and then loads
 * the page that matches the saved configuration stage into the host. The steps share the busy
 * indicator and the NoConnection panel with its two reason text blocks; any step that cannot
 * continue reveals that panel and stops. Errors in the check and the download are logged and
 * swallowed, so the flow still reaches LoadPlugin.
 */
using BelraNor.Shell;
using BelraNor.Shell.Controls;
using BelraNor.RE7DataObjects;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace BelraNor.Shell
{
    public partial class DownloadUpdatesView : UserControl
    {
        /// <summary>
        /// How long the busy indicator waits before appearing during the update check, so a quick
        /// check never shows it.
        /// </summary>
        private const int checkForUpdatesDelay = 2; //Seconds
        /// <summary>
        /// The shortest time the download message stays up. For example, a download that takes 1200
        /// ms is followed by a 3800 ms sleep.
        /// </summary>
        private const int minimumDownloadTime = 5000; //Milliseconds

        /// <summary>
        /// Times the download in downloadUpdatesWorker_DoWork, the only place it is started and
        /// stopped.
        /// </summary>
        private System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
        private WPFHost host = null;
        private VersionManager versionManager = null;
        private bool newVersionExists = false;
        /// <summary>
        /// This flag is static, so every instance in the process shares it. Once a download
        /// succeeds, later views skip the version check, and since newVersionExists stays false
        /// they go straight to LoadPlugin.
        /// </summary>
        private static bool newVersionDownloaded = false;


        public DownloadUpdatesView(WPFHost host)
        {
            this.host = host;
            InitializeComponent();
            NoConnection.Visibility = Visibility.Collapsed;

            // Because the check starts from the constructor, creating the view starts the whole
            // update-then-load sequence.
            this.CheckForUpdates();
        }

        #region Check For Updates

        BelraNor.Shell.Controls.WorkerProcess checkForUpdatesWorker;
        private void CheckForUpdates()
        {
            // The worker gets three callbacks: one sets up the busy indicator, one does the check,
            // and one picks the next step on completion.
            this.checkForUpdatesWorker = new BelraNor.Shell.Controls.WorkerProcess(checkForUpdatesWorker_Initialize, checkForUpdatesWorker_DoWork, checkForUpdatesWorker_Completed);

            this.checkForUpdatesWorker.Run();
        }

        private void checkForUpdatesWorker_Initialize()
        {
            this.BusyIndicator.DisplayAfter = new TimeSpan(0, 0, checkForUpdatesDelay);
            this.BusyIndicator.BusyContent = "Checking for new versions of " + PluginMain.PluginDisplayName + "!";
            this.BusyIndicator.IsBusy = true;
        }

        private void checkForUpdatesWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                if (newVersionDownloaded == false)
                {
                    if (this.versionManager == null)
                        this.versionManager = new VersionManager();

                    // If NewVersionExists throws, the flag keeps its previous value, which is
                    // false on a fresh view, so the completed handler falls through to LoadPlugin.
                    this.newVersionExists = this.versionManager.NewVersionExists();
                }
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        private void checkForUpdatesWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.BusyIndicator.IsBusy = false;

            // This branch chains a second worker whose completed handler calls LoadPlugin, so both
            // branches meet there.
            if (this.newVersionExists)
            {
                this.DownloadUpdates();
            }

            else
            {
                this.LoadPlugin();
            }
        }
        #endregion

        #region Download Updates

        BelraNor.Shell.Controls.WorkerProcess downloadUpdatesWorker;

        private void DownloadUpdates()
        {
            this.downloadUpdatesWorker = new BelraNor.Shell.Controls.WorkerProcess(downloadUpdatesWorker_Initialize, downloadUpdatesWorker_DoWork, downloadUpdatesWorker_Completed);

            this.downloadUpdatesWorker.Run();
        }

        private void downloadUpdatesWorker_Initialize()
        {
            String busyMessage = "Downloading a new version of " + PluginMain.PluginDisplayName + "!" + Environment.NewLine + Environment.NewLine;
            busyMessage += "This may take a few seconds." + Environment.NewLine + Environment.NewLine;
            busyMessage += "After the download, you can keep working in this version or you can restart The Raiser's Edge to start working in the new version!";

            this.BusyIndicator.BusyContent = busyMessage;
            // A zero delay shows the download message at once, unlike the two-second delay used
            // for the check.
            this.BusyIndicator.DisplayAfter = new TimeSpan(0);
            this.BusyIndicator.IsBusy = true;
        }

        private void downloadUpdatesWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                stopWatch.Start();
                // versionManager is set by the check's DoWork. That always runs first, because a
                // download is only started from the check's completed handler after the same
                // branch set newVersionExists.
                this.versionManager.DownloadUpdate();

                // This is set only after DownloadUpdate returns without throwing. On failure the
                // error is logged, the flag stays false, and LoadPlugin still runs from the
                // completed handler.
                newVersionDownloaded = true;
                stopWatch.Stop();

                //Show the busy indicitator for a minimum period of time regardless of how fast it took to download (avoids a crazy flashing effect!)
                if (stopWatch.ElapsedMilliseconds < minimumDownloadTime)
                    System.Threading.Thread.Sleep((int)(minimumDownloadTime - stopWatch.ElapsedMilliseconds));
            }

            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        private void downloadUpdatesWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.LoadPlugin();
        }

        #endregion

        #region Helpers
        private void LoadPlugin()
        {
            BelraNor.Settings.ConnectionSettings connectionSettings = PluginMain.ConnectionSettings;
            this.BusyIndicator.IsBusy = false;

            // The lock is taken before anything else. If another user holds it, CreateLock has
            // already filled in the message and the view stays on that panel.
            if (!this.CreateLock())
                return;


            TorbeRaGateway gateway = null;
            // The connection is checked only when the URL, user name and decrypted password are
            // all non-empty. Otherwise gateway stays null and the link validation below is skipped
            // as well.
            if (!String.IsNullOrEmpty(connectionSettings.TorbeRaURLAsString) && !String.IsNullOrEmpty(connectionSettings.TorbeRaUserName) && !String.IsNullOrEmpty(connectionSettings.TorbeRaPasswordDecrypted))
            {
                gateway = new TorbeRaGateway(connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString);
                TorbeRaGateway.ConnectionStatus status = gateway.ValidateConnection();
                // Any status other than Ready shows a reason and returns before revisions run or
                // any page is loaded.
                if (status != TorbeRaGateway.ConnectionStatus.Ready)
                {
                    NoConnection.Visibility = Visibility.Visible;

                    if (status == TorbeRaGateway.ConnectionStatus.NotEnabled)
                    {
                        this.ReasonBlock1.Text = "We're having problems connecting to the \"on\" products because the 'Connect RE' integration is not enabled.";
                        this.ReasonBlock2.Text = "Please contact your system administrator.";
                        return;
                    }
                    else if (status == TorbeRaGateway.ConnectionStatus.NotInstalled)
                    {
                        this.ReasonBlock1.Text = "We're having problems connecting to the \"on\" products because the 'Connect RE' application is not installed.";
                        this.ReasonBlock2.Text = "Please contact your system administrator.";
                        return;
                    }
                    else //Unable to connect
                    {
                        this.ReasonBlock1.Text = "We're having problems connecting to the \"on\" products.  This typically occurs when maintenance is being done on the system or when you are not connected to the internet.";
                        this.ReasonBlock2.Text = "Please try again later.  If this problem persists, please contact your system administrator.";
                        return;
                    }

                }
            }

            #region Run Revisions
            // This runs outside the try below, so an exception here is not turned into the restart
            // message by that catch.
            BelraNor.Settings.Revisions.RevisionRunner.RunRevisions(PluginMain.SessionContext);
            #endregion

            try
            {
                #region Validate Links To Website
                // A failed link check sends the user to the database restore view instead of the
                // stage page.
                if (gateway != null && gateway.ValidateLinks() == false)
                {
                    host.LoadPage(new DatabaseRestoreView(host));
                    return;
                }
                #endregion

                // Each saved stage maps to its own page. An unrecognised stage falls back to the
                // same page as InitialReview.
                switch (connectionSettings.ConfigurationStage)
                {
                    case BelraNor.Settings.ConfigurationStage.ConnectionSettings:
                        this.host.LoadPage(new Shell.InitialReview.SplashView(host));
                        break;

                    case BelraNor.Settings.ConfigurationStage.InitialReview:
                        this.host.LoadPage(new Shell.InitialReview.InitialDataSettingsView(host));
                        break;

                    case BelraNor.Settings.ConfigurationStage.Matching:
                        this.host.LoadPage(new Shell.Matching.MatchRecordsView(host));
                        break;

                    case BelraNor.Settings.ConfigurationStage.SetupComplete:
                        this.host.LoadPage(new Shell.ReviewChanges.ReviewChangesView(host, false));
                        break;

                    default:
                        this.host.LoadPage(new Shell.InitialReview.InitialDataSettingsView(host));
                        break;
                }
            }
            catch (Exception ex)
            {
                NoConnection.Visibility = Visibility.Visible;
                this.ReasonBlock1.Text = "We're having problems loading the plugin after updating.  Please restart The Raiser's Edge.";
                this.ReasonBlock2.Text = "";
                // The log entry includes the stage name so the page that failed to load can be
                // identified.
                CommonLog.Log_EventLog(string.Format("Error loading loading {0} page.", Enum.GetName(typeof(BelraNor.Settings.ConfigurationStage), connectionSettings.ConfigurationStage)), ex, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        
        /// <summary>
        /// The settings view receives both the host and this view.
        /// </summary>
        private void SettingsGear_Click(object sender, RoutedEventArgs e)
        {
            //Let them change their settings and refresh the screen
            this.host.LoadPage(new Shell.ReviewChanges.ReviewDataSettingsView(host, this));
        }

        private bool CreateLock()
        {
            int lockHandle = 0;
            // A lock is requested only if none is stored yet. A handle already held in PluginMain
            // is reused, so revisiting this view does not lock twice.
            if (PluginMain.LockHandle == 0)
            {
                using (LockManager manager = new LockManager(PluginMain.SessionContext))
                {
                    lockHandle = manager.CreateLock();
                    // Only a positive handle counts as success. Zero or a negative value means
                    // someone else holds the lock; the panel then names that user and hides the
                    // settings gear.
                    if (lockHandle > 0)
                    {
                        PluginMain.LockHandle = lockHandle;
                    }
                    else
                    {
                        string lockUser = manager.GetLockUserInfo();
                        this.ReasonBlock1.Text = string.Format("{0} is currently in use by {1}.", PluginMain.PluginDisplayName, lockUser);
                        this.ReasonBlock2.Text = string.Format("Only one user may use {0} at a time.", PluginMain.PluginDisplayName);
                        this.SettingsGear.Visibility = Visibility.Collapsed;
                        this.NoConnection.Visibility = Visibility.Visible;
                        return false;
                    }
                }
            }

            // Success is read from the shared handle, so a view created after the first lock
            // returns true without touching LockManager.
            return (PluginMain.LockHandle > 0);
        }

        #endregion
    }
}
