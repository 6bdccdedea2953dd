/*
 * Code-behind for a review screen that loads pending changes in the background, shows their counts
 * and lists in sliding pullout panels, and lets the user match new records and then process
 * everything. When the view loads, it either shows a business-processing popup first or goes
 * straight to Load. Load starts a worker that builds a fresh ReviewChangesViewModel off the UI
 * thread, and the completion handler then fills the lists and the matching summary. Processing
 * runs through a second worker whose completion handler clears the stored match choices and calls
 * LoadData again. The fields displayedPanel and targetPanel coordinate the pullout storyboards,
 * while errorMessage and processingFailed carry results from each worker's DoWork to its Completed
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using BelraNor.Shell.Controls;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;
using BelraNor.Shell.Matching;
using BelraNor.Shell.InitialReview;

namespace BelraNor.Shell.ReviewChanges
{
    public partial class ReviewChangesView : UserControl
    {
        /// <summary>
        /// Static, so the style metadata override runs once per process and not once per instance;
        /// WPF throws if OverrideMetadata is called a second time for the same type.
        /// </summary>
        private static bool MetadataLoaded;

        /// <summary>
        /// Navigation host; the click handlers pass it to every page they load through LoadPage.
        /// </summary>
        private WPFHost host;
        /// <summary>
        /// Set inside DoWork and read in the Completed handlers; null or empty means there is no
        /// message to show.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// True only when IntegrationManager.ProcessRecords threw, as opposed to returning a list
        /// of per-record failures; it decides whether stored match choices are cleared.
        /// </summary>
        private bool processingFailed;
        /// <summary>
        /// displayedPanel is the pullout currently open; targetPanel is the one waiting for an
        /// animation to finish. A non-null targetPanel means a transition is in progress, and
        /// ShowPanel ignores clicks until the show storyboard completes.
        /// </summary>
        private StackPanel displayedPanel, targetPanel;
        private ReviewChangesViewModel _viewModel;

        /// <summary>
        /// The getter takes the view model from DataContext on first access, and the cast throws if
        /// DataContext holds another type. The setter updates both so they never disagree.
        /// </summary>
        public ReviewChangesViewModel ViewModel
        {
            get
            {
                if (this._viewModel == null && this.DataContext != null)
                {
                    this._viewModel = (ReviewChangesViewModel)DataContext;
                }
                return this._viewModel;
            }
            set
            {
                this.DataContext = value;
                this._viewModel = value;
            }
        }

        /// <summary>
        /// Fetched from resources in the constructor; their Completed handlers finish each
        /// visibility change after the animation ends.
        /// </summary>
        Storyboard showPanelStoryboard,
            hidePanelStoryboard,
            showHistoryStoryboard,
            hideHistoryStoryboard,
            showMatchingStoryboard,
            hideMatchingStoryboard;

        /// <summary>
        /// initialProcessing only controls whether the congratulations message starts visible.
        /// </summary>
        public ReviewChangesView(WPFHost host, bool initialProcessing = false)
        {
            this.host = host;
            // Hooked before InitializeComponent; Load removes it again so that reloading into the
            // tree does not trigger another load.
            Loaded += MainWindow_Loaded;

            InitializeComponent();
            QAQuickBar.Initialize(host);

            if (!MetadataLoaded)
            {
                // FindResource(typeof(ReviewChangesView)) looks up the implicit style keyed by
                // this type and makes it the default Style for every instance; FindResource throws
                // if no such resource exists.
                FrameworkElement.StyleProperty.OverrideMetadata(typeof(ReviewChangesView),
                    new FrameworkPropertyMetadata() { DefaultValue = this.FindResource(typeof(ReviewChangesView)) });
                MetadataLoaded = true;
            }
            
                // Once a panel has slid in, the queued target becomes the displayed panel and
                // targetPanel goes back to null, which allows ShowPanel to act again.
                showPanelStoryboard = (Storyboard)this.FindResource("ShowPulloutPanel");
                showPanelStoryboard.Completed += delegate
                {
                    this.displayedPanel = targetPanel;
                    this.targetPanel = null;
                };

                // Collapses the panel that slid out. If another panel is queued, it is made
                // visible and SyncPulloutPanel runs again; because displayedPanel is now null,
                // that call starts the show storyboard. Example: Updates is open and Students is
                // clicked, so target=Students and hide runs; on completion Updates collapses,
                // Students shows and then becomes displayedPanel.
                this.hidePanelStoryboard = (Storyboard)this.FindResource("HidePulloutPanel");
                this.hidePanelStoryboard.Completed += delegate
                {
                    this.displayedPanel.Visibility = System.Windows.Visibility.Collapsed;
                    this.displayedPanel = null;

                    if (this.targetPanel != null)
                    {
                        this.targetPanel.Visibility = System.Windows.Visibility.Visible;
                        SyncPulloutPanel(this.targetPanel);
                    }
                };

                // MainPanel is collapsed only after the history has fully slid over it;
                // CloseHistory makes it visible again before sliding the history out.
                showHistoryStoryboard = (Storyboard)this.FindResource("ShowHistory");
                showHistoryStoryboard.Completed += delegate
                {
                    MainPanel.Visibility = System.Windows.Visibility.Collapsed;
                };
                hideHistoryStoryboard = (Storyboard)this.FindResource("HideHistory");
                hideHistoryStoryboard.Completed += delegate
                {
                    HistoryPanel.Visibility = System.Windows.Visibility.Collapsed;
                };

                // Same pattern as the history pair, using MatchPanel in place of HistoryPanel.
                showMatchingStoryboard = (Storyboard)this.FindResource("ShowMatching");
                showMatchingStoryboard.Completed += delegate
                {
                    MainPanel.Visibility = System.Windows.Visibility.Collapsed;
                };
                hideMatchingStoryboard = (Storyboard)this.FindResource("HideMatching");
                hideMatchingStoryboard.Completed += delegate
                {
                    MatchPanel.Visibility = System.Windows.Visibility.Collapsed;
                };

                // A user pick and an explicit match found by the comparison panel both go to
                // MatchSelected, so the header and selection update the same way.
                MatchComparisonPanel.OnMatchSelected += MatchSelected;
                MatchComparisonPanel.OnExplicitMatchFound += MatchSelected;

            // This is needed to prevent the toggle buttons from triggering when the pull outs open.
            DataPanel.Visibility = System.Windows.Visibility.Collapsed;

            // Every pullout starts collapsed; SyncPulloutPanel makes a panel visible only when it
            // is about to be animated in.
            this.StudentsAddedPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.FamilyMembersAddedPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.FacultyStaffAlumniAddedPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.UpdatesPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.RecentPastStudentsPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.RecentAlumniPanel.Visibility = System.Windows.Visibility.Collapsed;
            // Visible only when the view was constructed with initialProcessing set.
            this.CongratulationsMessage.Visibility = initialProcessing ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// When the popup is shown, loading waits until BusinessProcessingOptionFormClosed calls
        /// Load.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // If we need to have the user confirm the "business processing" vs "CRM" processing, then do that.
            if (!CheckBusinessProcessingOption())
            {
                // Load is only reached here when no business-processing popup is shown.
                this.Load();
            }
        }

        private void Load()
        {
            // Replaces the view model before the worker starts; the populated one arrives later
            // through e.Result.
            this.ViewModel = new ReviewChangesViewModel();
            LoadData();

            // There are certainly better ways to do this, but we need to make sure the Loaded event is no longer
            // hooked in case we are allowing the user to change the data from the settings screen.
            this.Loaded -= MainWindow_Loaded;
        }

        /// <summary>
        /// Returns true only when the option has not been shown yet and legacy business processing
        /// is on; the caller then skips loading.
        /// </summary>
        private bool CheckBusinessProcessingOption()
        {
            if (!IntegrationManager.BusinessProcessingOptionShown && IntegrationManager.UseLegacyBusinessProcessing)
            {
                // The modal is attached to this view's content, and closing it raises OnFormClose,
                // which triggers Load.
                ModalWindow popup = new ModalWindow(this.Content as UIElement);
                popup.Show(new BusinessProcessingOptionView(popup));

                popup.OnFormClose += BusinessProcessingOptionFormClosed;
                return true;
            }

            return false;
        }

        private void BusinessProcessingOptionFormClosed(object sender, EventArgs e)
        {
            Load();
        }
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Sends grid wheel events to the outer scroller so the page scrolls instead of the
            // grid. Integer Delta/3 means a notch of -120 (wheel down) adds 40 to the offset, and
            // +120 subtracts 40.
            this.MainScrollViewer.ScrollToVerticalOffset(this.MainScrollViewer.VerticalOffset - e.Delta / 3);
        }

        private void LoadData()
        {
            // A new WorkerProcess is built on every load, including the reload after processing.
            loadDataWorker = new WorkerProcess(
                loadDataWorker_Initialize, loadDataWorker_DoWork, loadDataWorker_Completed, loadDataWorker_Canceled
            );

            // The handler from GetCancelHandler is added to Unloaded, so it runs if the view
            // leaves the tree while loading.
            Unloaded += loadDataWorker.GetCancelHandler();
            loadDataWorker.Run();
        }

        WorkerProcess loadDataWorker;
        private void loadDataWorker_Initialize()
        {
            // The cache is cleared before the worker builds its view model so the data is read
            // fresh; errorMessage is reset so an old message is not shown again.
            IntegrationManager.ClearCache();
            this.errorMessage = null;

            this.BusyIndicator.IsBusy = true;
        }
        /// <summary>
        /// Builds its own view model instead of using ViewModel and returns it through e.Result for
        /// the Completed handler to assign.
        /// </summary>
        private void loadDataWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Detached in finally so the handler is removed whether Load succeeds or throws.
                IntegrationManager.OnProgress += loadDataWorker_OnProgress;

                ReviewChangesViewModel viewModel = new ReviewChangesViewModel();
                viewModel.Load();

                // Set only when Load returns normally, so a null result tells the Completed
                // handler the load failed.
                e.Result = viewModel;
            }
            catch (Exception ex)
            {
                // If loading throws, the exception is logged, e.Result stays null and the
                // completion handler shows the message.
                CommonLog.LogEvent(ex);
                this.errorMessage = ex.Message;
            }
            finally
            {
                IntegrationManager.OnProgress -= loadDataWorker_OnProgress;
            }
        }
        /// <summary>
        /// Turns each progress report into BusyIndicator text. BeginInvoke marshals the update to
        /// the dispatcher because the report can come from the worker. Null args and unlisted
        /// phases are ignored. With "N0" formatting, Index 1234 and TotalCount 5000 show as "(1,234
        /// of 5,000)" under an en-US culture.
        /// </summary>
        private void loadDataWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                switch (args.Phase)
                {
                    case IntegrationPhase.DownloadingTorbeRaData:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // A total of zero shows only the headline instead of "(0 of 0)".
                            if (args.TotalCount == 0)
                            {
                                this.BusyIndicator.BusyContent = "Just looking for all the changes to process from the \"on\" products!";
                            }
                            else
                            {
                                this.BusyIndicator.BusyContent = "Just looking for all the changes to process from the \"on\" products!" + Environment.NewLine + Environment.NewLine + "Downloading the \"on\" products data." + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + ")";
                            }
                        }));
                        break;
                    case IntegrationPhase.MatchingRecords:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Matching the changes to the appropriate records" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + " : " + args.Description + ")";
                        }));
                        break;
                    case IntegrationPhase.LoadingDifferences:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Looking for differences" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + " : " + args.Description + ")";
                        }));
                        break;
                    case IntegrationPhase.LoadingDifferences_RecentAlumni:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Looking for recent alumni" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + " : " + args.Description + ")";
                        }));
                        break;
                    case IntegrationPhase.LoadingDifferences_RecentPastStudents:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Looking for recently withdrawn students" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + " : " + args.Description + ")";
                        }));
                        break;
                    case IntegrationPhase.SavingRecords:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Adding and updating records based on the \"on\" products changes" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + " : " + args.Description + ")";
                        }));
                        break;
                    case IntegrationPhase.SavingHistory:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Saving history" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0")  + " : " + args.Description + ")";
                        }));
                        break;
                    case IntegrationPhase.LoadingSchoolInfo:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Loading school information";
                        }));
                        break;
                    case IntegrationPhase.LoadingHistory:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Loading previous updates";
                        }));
                        break;
                    case IntegrationPhase.UpdatingRelationshipAddresses:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Updating relationship addresses" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + ")";
                        }));
                        break;
                    case IntegrationPhase.SavingRelationships:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Adding and updating relationships based on your matches" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + " : " + args.Description + ")";
                        }));
                        break;
                    case IntegrationPhase.MatchingNewRecords:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.BusyIndicator.BusyContent = "Finding potential matches for new records" + Environment.NewLine + "(" + args.Index.ToString("N0") + " of " + args.TotalCount.ToString("N0") + " : " + args.Description + ")";
                        }));
                        break;
                }
            }
        }
        private void loadDataWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A null result, from a failed load, also clears ViewModel through the setter.
            this.ViewModel = (ReviewChangesViewModel)e.Result;
            if (this.ViewModel != null)
            {
                this.DataPanel.Visibility = System.Windows.Visibility.Visible;
                this.BusyIndicator.IsBusy = false;

                UpdateProcessButtonVisibility(this.ViewModel);

                // Closes any pullout left open from before the reload.
                SyncPulloutPanel(null);

                RefreshLists();
                RefreshMatching();

                // Enables the button again after processing has disabled it.
                this.ProcessButton.IsEnabled = true;

                // "g" gives the culture's short date and time; when no sync date exists, the label
                // is hidden instead.
                DateTimeOffset? lastSyncDate = PluginMain.ConnectionSettings.LastSyncDate;
                if (lastSyncDate != null)
                {
                    this.LastProcessedDate.Text = lastSyncDate.Value.ToString("g");
                    this.LastProcessedDate.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.LastProcessedDate.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (this.ViewModel.UnlinkedSpouseFound)
                {
                    System.Windows.MessageBox.Show("Oops!  We found some additional records that need to be linked.  Please use the matching information to match these records at your earliest convenience.", "Matching candidates found", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
            }
            else
            {
                this.BusyIndicator.IsBusy = false;
                // If loading failed without an exception message, the indicator simply closes with
                // nothing shown.
                if (!String.IsNullOrEmpty(errorMessage))
                {
                    System.Windows.Forms.MessageBox.Show(errorMessage);
                }
            }
        }

        private void loadDataWorker_Canceled()
        {
            IntegrationManager.CancelLoad();
        }




        /// <summary>
        /// The warnings come from RefreshLists, which shows one when any added record still has
        /// potential matches. The prompt defaults to No, so only an explicit Yes continues.
        /// </summary>
        private void ProcessRecords(object sender, RoutedEventArgs e)
        {
            bool process = false;
            if (StudentsAddedWarning.Visibility == Visibility.Visible || FamilyMembersAddedWarning.Visibility == Visibility.Visible || FacultyStaffAlumniAddedWarning.Visibility == Visibility.Visible)
            {
                process = MessageBox.Show("There are potential duplicates you have not reviewed. Continuing could create duplicates in the system. Are you sure you want to continue?", "Duplicates found", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes;
            }
            else
            {
                process = true;
            }

            if (process)
            {
                processRecordsWorker = new WorkerProcess(
                    processRecordsWorker_Initialize, processRecordsWorker_DoWork, processRecordsWorker_Completed, processRecordsWorker_Canceled
                );

                // Like LoadData, this ties the cancel handler to Unloaded for this processing run.
                Unloaded += processRecordsWorker.GetCancelHandler();
                processRecordsWorker.Run();
            }
        }

        WorkerProcess processRecordsWorker;
        private void processRecordsWorker_Initialize()
        {
            // Disabled here and enabled again only after a successful reload, so the button cannot
            // start a second run while one is active.
            this.ProcessButton.IsEnabled = false;
            this.BusyIndicator.IsBusy = true;
        }
        private void processRecordsWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            IList<Exception> exceptions = null;
            this.processingFailed = false;

            try
            {
                // Uses the same progress handler as loading, so the saving phases appear in the
                // busy text.
                IntegrationManager.OnProgress += loadDataWorker_OnProgress;
                // Per-record failures come back as a list. A thrown exception is logged and
                // reported as the error message.
                exceptions = IntegrationManager.ProcessRecords(saveSyncDate: true);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
                exceptions = new List<Exception> { ex };
                this.processingFailed = true;
            }
            finally
            {
                IntegrationManager.OnProgress -= loadDataWorker_OnProgress;
            }

            // Example: two failures, "A" and "B", produce "2 error(s)", then "A" and "B", each on
            // its own line. A null or empty list clears errorMessage.
            if (exceptions != null && exceptions.Count > 0)
            {
                System.Text.StringBuilder errors = new System.Text.StringBuilder(100);
                errors.AppendLine(String.Format("{0} error(s)", exceptions.Count));
                foreach (Exception ex in exceptions)
                {
                    errors.AppendLine(ex.Message);
                }

                this.errorMessage = errors.ToString();
            }
            else
            {
                this.errorMessage = null;
            }
        }
        private void processRecordsWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Stored match choices are cleared and saved after every processing run that did not
            // throw, whether or not errors were reported.
            if (!this.processingFailed)
            {
                // Runs before LoadData, so the reload no longer sees the matches that were just
                // applied.
                PluginMain.NewRecordMatches.SelectionList.Clear();
                PluginMain.NewRecordMatches.Save(PluginMain.SessionContext);
            }

            if (!String.IsNullOrEmpty(errorMessage))
            {
                System.Windows.Forms.MessageBox.Show(errorMessage);
            }

            // Always reloads, even after a failure, which clears the cache and shows the busy
            // indicator again.
            LoadData();
        }

        private void processRecordsWorker_Canceled()
        {
            IntegrationManager.CancelProcessing();
        }

        





        /// <summary>
        /// Pushes every view model collection into its list control, then updates the count tiles
        /// and duplicate warnings. Counts use "N0" grouping. Updates, withdrawn and graduated use
        /// separate count properties rather than collection sizes.
        /// </summary>
        private void RefreshLists()
        {
            this.StudentsAdded.Refresh(this.ViewModel.StudentsAdded);
            this.FamilyMembersAdded.Refresh(this.ViewModel.FamilyMembersAdded);
            this.FacultyStaffAlumniAdded.Refresh(this.ViewModel.FacultyStaffAlumniAdded);
            this.Updates.Refresh(this.ViewModel.Updates);
            this.RecentAlumni.Refresh(this.ViewModel.RecentAlumni);
            this.RecentPastStudents.Refresh(this.ViewModel.RecentPastStudents);
            this.PreviousChangeSetsOverview.Refresh(this.ViewModel.ChangeSets);
            this.PreviousChangeSet.Refresh(this.ViewModel.PreviousChangeSet);

            StudentsAddedCount.SetValue(this.ViewModel.StudentsAdded.Count.ToString("N0"));
            FamilyMembersAddedCount.SetValue(this.ViewModel.FamilyMembersAdded.Count.ToString("N0"));
            FacultyStaffAlumniAddedCount.SetValue(this.ViewModel.FacultyStaffAlumniAdded.Count.ToString("N0"));
            this.UpdatesCount.SetValue(this.ViewModel.UpdateCount.ToString("N0"));
            this.StudentsWithdrawnCount.SetValue(this.ViewModel.RecentPastStudentsCount.ToString("N0"));
            this.StudentsGraduatedCount.SetValue(this.ViewModel.RecentAlumniCount.ToString("N0"));

            // Hidden rather than Collapsed, so the tile keeps its layout when no record in the
            // list has a match value.
            this.StudentsAddedWarning.Visibility = this.ViewModel.StudentsAdded.Any(q => q.MatchValues.Count > 0) ? Visibility.Visible : Visibility.Hidden;
            this.FamilyMembersAddedWarning.Visibility = this.ViewModel.FamilyMembersAdded.Any(q => q.MatchValues.Count > 0) ? Visibility.Visible : Visibility.Hidden;
            this.FacultyStaffAlumniAddedWarning.Visibility = this.ViewModel.FacultyStaffAlumniAdded.Any(q => q.MatchValues.Count > 0) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// When any unconfirmed records exist, shows the matching summary and hides the key-metrics
        /// gear; otherwise it does the reverse.
        /// </summary>
        private void RefreshMatching()
        {
            UnconfirmedRecords records = PluginMain.UnconfirmedRecords;
            if (records.RecordList.Any())
            {
                this.MatchingPanel.Visibility = System.Windows.Visibility.Visible;
                this.SettingsGearKeyMetrics.Visibility = System.Windows.Visibility.Collapsed;
                this.NeedsRefreshLabel.Visibility = records.NeedsRefresh ? Visibility.Visible : Visibility.Collapsed;

                int WHID = 0;
                // Counts keys that have a linked user whose ID is not among the unconfirmed
                // records. WHID is set by TryGetValue and read by Any within the same predicate
                // call. For example, keys {1,2,3}, links {1→10, 2→20} and an unconfirmed
                // TorbeRaID of 20 give 1.
                this.LinkedRecordsCount.Text = IntegrationManager.RecordConstituencies.Keys.Where(k => IntegrationManager.LinkedUsers.TryGetValue(k, out WHID) && !PluginMain.UnconfirmedRecords.RecordList.Any(u => WHID == u.TorbeRaID)).Count().ToString("N0");
                this.SingleMatchesCount.Text = records.SingleMatches.ToString("N0");
                this.MultipleMatchesCount.Text = records.MultipleMatches.ToString("N0");
                this.NoMatchesCount.Text = records.NoMatches.ToString("N0");
                // When no refresh date is known, the label keeps whatever text it had before.
                if (records.LastRefreshedDate != null)
                {
                    this.MatchingLastRefreshedDate.Text = records.LastRefreshedDate.Value.ToString("g");
                }
            }
            else
            {
                this.MatchingPanel.Visibility = System.Windows.Visibility.Collapsed;
                this.SettingsGearKeyMetrics.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void OldUI_Click(object sender, RoutedEventArgs e)
        {
            // Replaces this page with the Main page on the same host.
            this.host.LoadPage(new Main(host));
        }

        private void MatchingUI_Click(object sender, RoutedEventArgs e)
        {
            // Both calls happen before MatchRecordsView is constructed, so anything read while it
            // is built sees the flag set and an empty cache.
            IntegrationManager.LoadFromUnmatchedRecords = true;
            IntegrationManager.ClearCache();
            this.host.LoadPage(new MatchRecordsView(this.host));
        }

        private void InitialUI_Click(object sender, RoutedEventArgs e)
        {
            // The stage is saved before navigating, so the splash page starts from connection
            // settings.
            PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.ConnectionSettings;
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            this.host.LoadPage(new SplashView(this.host));
        }

        private void ClosePullout(object sender, RoutedEventArgs e)
        {
            this.SyncPulloutPanel(null);
        }

        private void StudentsAddedCount_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(this.StudentsAddedPanel);
        }

        private void FamilyMembersAddedCount_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(this.FamilyMembersAddedPanel);
        }

        private void FacultyStaffAlumniAddedCount_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(this.FacultyStaffAlumniAddedPanel);
        }

        private void UpdatesCount_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(this.UpdatesPanel);
        }

        private void StudentsWithdrawnCount_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(this.RecentPastStudentsPanel);
        }

        private void StudentsGraduatedCount_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(this.RecentAlumniPanel);
        }

        private void ShowPanel(StackPanel panelToShow)
        {
            // Ignored while a transition is queued or when the requested panel is already open;
            // this prevents repeated clicks from stacking animations.
            if (this.targetPanel == null && panelToShow != this.displayedPanel)
            {
                this.SyncPulloutPanel(panelToShow);
            }
        }

        /// <summary>
        /// A null argument closes the open pullout. With a panel already open, only the hide
        /// starts, and its Completed handler opens targetPanel. With nothing open, the requested
        /// panel appears at once. A null request with nothing open only clears targetPanel.
        /// </summary>
        private void SyncPulloutPanel(StackPanel panelToShow)
        {
            this.targetPanel = panelToShow;

            if (this.displayedPanel != null)
            {
                this.hidePanelStoryboard.Begin();
            }
            else if (panelToShow != null)
            {
                panelToShow.Visibility = System.Windows.Visibility.Visible;
                this.showPanelStoryboard.Begin();
            }
        }

        /// <summary>
        /// Hidden keeps both elements' layout space while swapping which one is seen.
        /// </summary>
        private void UpdateProcessButtonVisibility(ReviewChangesViewModel viewModel)
        {
            if (viewModel.HasData)
            {
                this.ProcessButton.Visibility = System.Windows.Visibility.Visible;
                this.NoData.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                this.ProcessButton.Visibility = System.Windows.Visibility.Hidden;
                this.NoData.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void OpenRERecordCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int ID;
            // The parameter is parsed from its ToString form; unparseable, zero or negative IDs
            // are ignored, but the event is still marked handled.
            if (e.Parameter != null &&
                int.TryParse(e.Parameter.ToString(), out ID) &&
                ID > 0)
            {
                try
                {
                    // The record is disposed when ShowForm returns. Any exception on construction
                    // or display is reported as the record no longer existing.
                    using (Record record = new Record(PluginMain.SessionContext, ID))
                    {
                        record.ShowForm();
                    }
                }
                catch (Exception ex)
                {
                    CommonLog.LogEvent("Unable to open record because it no longer exists.", ex);
                    System.Windows.Forms.MessageBox.Show("Unable to open record because it no longer exists.", PluginMain.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            e.Handled = true;
        }

        private void OpenHistory(object sender, RoutedEventArgs e)
        {
            // The hyperlink's Tag must be a Guid; Single throws when no change set or more than
            // one has that ID.
            ChangeSetSummary historyItem = this.ViewModel.ChangeSets.Where(q => q.ID == (Guid)((Hyperlink)sender).Tag).Single();

            // Change sets are stored under "ChangeSet\" followed by the Guid's default string
            // form.
            ChangeSet changeSet = RE7Streamable.Load<ChangeSet>(PluginMain.SessionContext, @"ChangeSet\" + historyItem.ID.ToString());
            this.ViewModel.PreviousChangeSet = changeSet.Changes;

            this.PreviousUpdatesHeader.Content = string.Format("Previous updates from {0}", historyItem.ChangeDateDisplay);
            this.PreviousChangeSet.Refresh(this.ViewModel.PreviousChangeSet);

            this.HistoryPanel.Visibility = Visibility.Visible;
            this.showHistoryStoryboard.Begin();
        }

        private void CloseHistory(object sender, RoutedEventArgs e)
        {
            // MainPanel is made visible before the history slides out so it is already underneath;
            // hideHistoryStoryboard collapses HistoryPanel when it finishes.
            this.MainPanel.Visibility = Visibility.Visible;
            this.hideHistoryStoryboard.Begin();
        }

        public void SelectNewRecord(object sender, SelectionChangedEventArgs e)
        {
            // Only the first added item is used. Clearing SelectedItem below raises
            // SelectionChanged again with no added items, and that second call does nothing.
            RecordAddition recordAddition = e.AddedItems.Count > 0 ? (RecordAddition)e.AddedItems[0] : null;
            if (recordAddition != null)
            {
                this.OpenMatchPanel(recordAddition);

                ((DataGrid)sender).SelectedItem = null;
            }
        }

        private void OpenMatchPanel(RecordAddition recordAddition)
        {
            SummaryItem key = recordAddition.MatchKey;
            IList<SummaryItem> values = recordAddition.MatchValues;

            // The first potential match is preselected; with no matches the selection is null, and
            // confirming then treats the record as new.
            SummaryItem selectedMatch = values.FirstOrDefault();

            this.ViewModel.MatchingRecord = recordAddition;
            this.ViewModel.SelectedMatch = selectedMatch;

            MatchComparisonPanel.Update(null, key, values, false, selectedMatch);

            SetMatchHeader();

            this.MatchPanel.Visibility = Visibility.Visible;
            showMatchingStoryboard.Begin();
        }

        private void SetMatchHeader(bool forceDisplayRecords = false, bool forceDisplaySearch = false)
        {
            // Example: forceDisplaySearch gives 0, so the header reads "Find a match", the link is
            // hidden and the button reads "This is a new record". forceDisplayRecords with no
            // values gives 1, the singular header. Three values give the plural header.
            int matches = forceDisplaySearch ? 0 : Math.Max(this.ViewModel.MatchingRecord.MatchValues.Count, forceDisplayRecords ? 1 : 0);
            SummaryItem key = this.ViewModel.MatchingRecord.MatchKey;

            string text = matches > 0 ? (matches > 1 ? "We found matches for {0}!" : "We found a match for {0}!") : "Find a match for {0}";
            // The name falls back from FirstName to Name to "someone".
            MatchHeader.Content = string.Format(text, key.FirstName ?? key.Name ?? "someone");

            FindMatchLink.Visibility = matches > 0 ? Visibility.Visible : Visibility.Collapsed;

            MatchConfirmButton.Content = matches > 0 ? "Link these records" : "This is a new record";
        }

        private void CloseMatchPanel()
        {
            // MainPanel is made visible first so it shows beneath the sliding match panel.
            this.MainPanel.Visibility = Visibility.Visible;
            hideMatchingStoryboard.Begin();
        }

        private void MatchSelected(object sender, MatchSummaryEventArgs e)
        {
            // Update the selected match.
            this.ViewModel.SelectedMatch = e.SummaryItem;

            // If a search is being shown, make sure to flip back to display all results.
            SetMatchHeader(forceDisplayRecords: true);
        }

        private void FindOtherMatch(object sender, RoutedEventArgs e)
        {
            this.FindMatchLink.Visibility = Visibility.Collapsed;
            // With no selection, confirming records the item as a new record unless a match is
            // picked from the search.
            this.ViewModel.SelectedMatch = null;

            SetMatchHeader(forceDisplaySearch: true);

            MatchComparisonPanel.ToggleDisplaySearch();
        }

        private void ConfirmMatch(object sender, RoutedEventArgs e)
        {
            // Ignored while the panel is still sliding in, so a half-opened panel cannot confirm.
            if (showMatchingStoryboard.GetCurrentState() != ClockState.Active)
            {
                SummaryItem selectedMatch = this.ViewModel.SelectedMatch;
                RecordAddition record = this.ViewModel.MatchingRecord;

                // Add the list item and save the matching record.
                int? id = null;
                if (selectedMatch != null)
                {
                    // Linking removes the addition and reloads updates, because the record now
                    // counts as an update to the matched record.
                    record.SyncItem.Link(selectedMatch.ID);
                    this.ViewModel.RemoveRecordAddition(record);
                    this.ViewModel.LoadUpdates();
                    id = selectedMatch.ID;
                }
                else
                {
                    // Emptying the match values removes this record from the duplicate warning
                    // count that RefreshLists computes.
                    record.MatchValues.Clear();
                }

                // Removing before adding keeps at most one choice per TorbeRaID. .Value throws if
                // the sync item has no user ID.
                PluginMain.NewRecordMatches.SelectionList.RemoveAll(s => s.TorbeRaID == record.SyncItem.TorbeRaUserId.Value);
                PluginMain.NewRecordMatches.SelectionList.Add(new MatchSelection()
                {
                    TorbeRaID = record.SyncItem.TorbeRaUserId.Value,
                    RaisersEdgeID = id
                });

                // The choice list is saved on each confirmation, not only when processing runs.
                PluginMain.NewRecordMatches.Save(PluginMain.SessionContext);

                // Need to update the lists with any new matches, which could result in changes to the statuses.
                RefreshLists();

                CloseMatchPanel();
            }
        }

        private void CancelMatch(object sender, RoutedEventArgs e)
        {
            // Uses the same guard as ConfirmMatch, so the panel cannot close before it has
            // finished opening.
            if (showMatchingStoryboard.GetCurrentState() != ClockState.Active)
            {
                CloseMatchPanel();
            }
        }

        private void SettingsGear_Click(object sender, RoutedEventArgs e)
        {
            // The settings page receives this view as well as the host.
            host.LoadPage(new ReviewDataSettingsView(host, this));
        }
    }
}
