/*
 * Startup view that checks for a newer version in the background and downloads it if one exists,
 * then validates the gateway connection, runs revisions and loads the page for the current
 * configuration stage. The constructor starts the check worker. Its completion starts the download
 * worker or calls LoadPlugin directly, and the download's completion also calls LoadPlugin. The
 * two workers share versionManager, which the check creates and the download uses. Connection or
 * loading failures show the NoConnection panel with reason text instead of loading the next page.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

using BelraNor.RE7DataObjects.DataAccess;
using BelraNor.RE7DataObjects.SQL.Context;
using BelraNor.Settings;
using BelraNor.Settings.DataEntry;
using BelraNor.Settings.Revisions;
using BelraNor.Shell.Controls;
using BelraNor.Shell.InitialReview;
using BelraNor.Shell.Matching;
using BelraNor.Shell.ReviewChanges;

namespace BelraNor.Shell
{
    public partial class DownloadUpdatesView : UserControl
    {
        /// <summary>
        /// The host swaps the visible page; every navigation below goes through it.
        /// </summary>
        WPFHost host;

        private Stopwatch stopWatch = new Stopwatch();
        /// <summary>
        /// The value is in seconds and is used as the busy indicator's display delay during the
        /// version check.
        /// </summary>
        private const int checkForUpdatesDelay = 2;
        private const int minimumDownloadTime = 5000; //5 Seconds

        private VersionManager versionManager;
        private bool newVersionExists;
        /// <summary>
        /// This flag is static, so it is shared by every instance. Once any view has downloaded an
        /// update, later checks skip the version query, newVersionExists stays false, and the
        /// plugin loads directly.
        /// </summary>
        private static bool newVersionDownloaded;
        private WorkerProcess checkForUpdatesWorker;
        private WorkerProcess downloadUpdatesWorker;

        public DownloadUpdatesView(WPFHost host)
        {
            this.host = host;

            InitializeComponent();
            // The panel stays hidden until LoadPlugin finds a connection or loading problem.
            NoConnection.Visibility = Visibility.Hidden;
            CheckForUpdates();
        }

        private void CheckForUpdates()
        {
            // Each WorkerProcess is built from an initialize callback, a do-work callback and a
            // completed callback.
            checkForUpdatesWorker = new WorkerProcess(
                        checkForUpdatesWorker_Initialize,
                        checkForUpdatesWorker_DoWork,
                        checkForUpdatesWorker_Completed,
                        null);
            checkForUpdatesWorker.Run();
        }

        private void checkForUpdatesWorker_Initialize()
        {
            this.BusyIndicator.DisplayAfter = new TimeSpan(0, 0, checkForUpdatesDelay);
            this.BusyIndicator.BusyContent = "Checking for new versions of Connect Raiser's Edge!";

            this.BusyIndicator.IsBusy = true;
        }

        /// <summary>
        /// Any exception is logged and swallowed, which leaves newVersionExists false, so the
        /// completion step loads the plugin without updating.
        /// </summary>
        private void checkForUpdatesWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                //Short Circut the update process if we already have an update
                if (!newVersionDownloaded)
                {
                    // The manager is created once and kept, because the download worker calls it
                    // later without checking for null.
                    if (versionManager == null)
                    {
                        versionManager = new VersionManager();
                    }

                    newVersionExists = versionManager.NewVersionExists();
                }
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }

        }

        private void checkForUpdatesWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The indicator is cleared before branching, and the download initializer then sets it
            // busy again.
            this.BusyIndicator.IsBusy = false;

            if (newVersionExists)
            {
                DownloadUpdates();
            }
            else
            {
                LoadPlugin();
            }
        }

        private void DownloadUpdates()
        {
            downloadUpdatesWorker = new WorkerProcess(
                        downloadUpdatesWorker_Initialize,
                        downloadUpdatesWorker_DoWork, 
                        downloadUpdatesWorker_Completed,
                        null);
            downloadUpdatesWorker.Run();
        }

        private void downloadUpdatesWorker_Initialize()
        {
            string announcmentText= "Downloading a new version of Connect Raiser's Edge!" + Environment.NewLine + Environment.NewLine;
            announcmentText += "This may take a few seconds." + Environment.NewLine + Environment.NewLine;
            announcmentText += "After the download, you can keep working in this version or you can restart The Raiser's Edge to start working in the new version!";

            this.BusyIndicator.BusyContent = announcmentText;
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

                versionManager.DownloadUpdate();
                newVersionDownloaded = true;

                stopWatch.Stop();

                // The download message stays up for at least five seconds. For example, a 1200 ms
                // download is followed by a 3800 ms sleep. If DownloadUpdate throws, the sleep is
                // skipped and newVersionDownloaded stays false.
                if (stopWatch.ElapsedMilliseconds < minimumDownloadTime)
                {
                    Thread.Sleep((int)(minimumDownloadTime - stopWatch.ElapsedMilliseconds));
                }
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        private void downloadUpdatesWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The plugin loads whether or not the download succeeded.
            LoadPlugin();
        }

        private void LoadPlugin()
        {
            ConnectionSettings connectionSettings = PluginMain.ConnectionSettings;
            this.BusyIndicator.IsBusy = false;

            // When CreateLock returns false, no page is loaded and the view is left as it is.
            if (!CreateLock())
            {
                return;
            }

            TorbeRaGateway torberaGateway = null;

            // A gateway is built only when the URL, user name and decrypted password are all
            // non-empty. Otherwise the connection check and link validation are skipped, and
            // loading goes straight to revisions and the stage page.
            if (!string.IsNullOrEmpty(connectionSettings.TorbeRaURLAsString) && !string.IsNullOrEmpty(connectionSettings.TorbeRaUserName) && !string.IsNullOrEmpty(connectionSettings.TorbeRaPasswordDecrypted))
            {
                torberaGateway = new TorbeRaGateway(connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString);

                var initialConnectionStatus = torberaGateway.ValidateConnection();

                // Any status other than Connected shows the panel with stage-specific hints and
                // returns before revisions run.
                if (initialConnectionStatus != TorbeRaGateway.ConnectionStatus.Connected)
                {
                    this.NoConnection.Visibility = Visibility.Visible;

                    //We can set hints for the end user
                    switch (initialConnectionStatus)
                    {
                        case TorbeRaGateway.ConnectionStatus.NotInstalled:
                            this.ReasonBlock1.Text = "We're having problems connecting to the \"on\" products because the 'Connect RE' application is not installed.";
                            this.ReasonBlock2.Text = "Please contact your system administrator.";
                            break;
                        case TorbeRaGateway.ConnectionStatus.NotEnabled:
                            this.ReasonBlock1.Text = "We're having problems connecting to the \"on\" products because the 'Connect RE' integration is not enabled.";
                            this.ReasonBlock2.Text = "Please contact your system administrator.";
                            break;
                        default:
                            this.ReasonBlock1.Text = "We're having problems connecting to the \"on\" products.  This typically occurs when maintenance is being done on the system or when you are not connected to the internet.";
                            this.ReasonBlock2.Text = "Please try again later.  If this problem persists, please contact your system administrator.";
                            break;
                    }

                    return;
                }
            }

            //Run Revisions Before Loading Plugin
            var context = PluginMain.SessionContext;
            // Revisions run only after the connection check has passed or been skipped. This call
            // sits outside the try block, so its exceptions are not caught here.
            RevisionRunner.RunRevisions(context);

            try
            {
                // Links are checked only when a gateway exists. A false result sends the user to
                // the database restore view instead of the stage page.
                if (torberaGateway != null && torberaGateway.ValidateLinks(connectionSettings.LastLinkCreationDate) == false)
                {
                    this.host.LoadPage(new DatabaseRestoreView(this.host));
                }
                else
                {
                    switch (connectionSettings.ConfigurationStage)
                    {
                        case ConfigurationStage.SetupComplete:
                            this.host.LoadPage(new ReviewChangesView(host, false));
                            break;
                        case ConfigurationStage.ConnectionSettings:
                            this.host.LoadPage(new SplashView(this.host));
                            break;
                        case ConfigurationStage.Matching:
                            //Try and Validate records for possible records we need to match
                            this.host.LoadPage(new MatchRecordsView(host));
                            break;
                        default:
                            this.host.LoadPage(new InitialDataSettingsView(this.host));
                            break;
                    }
                }
            }
            catch (Exception webEx)
            {
                this.NoConnection.Visibility = Visibility.Visible;
                ReasonBlock1.Text = "We're having problems loading the plugin after updating.  Please restart The Raiser's Edge.";
                ReasonBlock2.Text = "";

                CommonLog.Log_EventLog(string.Format("Error loading loading {0} page.", Enum.GetName(typeof(ConfigurationStage), connectionSettings.ConfigurationStage)), webEx, EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// The settings view receives this view as well as the host.
        /// </summary>
        private void SettingsGear_Click(object sender, RoutedEventArgs e)
        {
            this.host.LoadPage(new BelraNor.Shell.ReviewChanges.ReviewDataSettingsView(host, this));
        }
    }
}
