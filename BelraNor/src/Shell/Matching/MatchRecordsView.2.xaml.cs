/*
 * Runs the record-matching screen: it loads candidate matches in the background, lets the user
 * browse and resolve them by group, and then sends the confirmed matches off for processing. Once
 * the control is loaded, a worker builds a MatchRecordsViewModel with a RecordMatcher and reports
 * progress to the busy indicator through the dispatcher. When loading finishes, that view model
 * replaces the placeholder, the first match list is selected, unconfirmed totals are saved, and a
 * background auto-save loop starts. User actions that change the list go through
 * HandleMatchListChanges so the selection stays in a sensible place. Saving matches runs a
 * confirmation dialog, a final save under the same lock the auto-save uses, the processing worker,
 * and then navigation to the review page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.RE7DataObjects.DataObjects;
using BelraNor.Shell.Controls;
using BelraNor.Shell.ReviewChanges;
using BelraNor.Shell.Mapping;
using BelraNor.Shell.Setup;
using BelraNor.Shell.Setup.BBConnectSetup;
using BelraNor.BusinessLogicLayer;
using BelraNor.BusinessLogicLayer.Matching;
using BelraNor.BusinessLogicLayer.Synchronization;
using BelraNor.DataAccessLayer;
using BelraNor.DataAccessLayer.Matching;
using BelraNor.Settings;
using BelraNor.BusinessLogicLayer.Log;

namespace BelraNor.Shell.Matching
{
    public partial class MatchRecordsView : UserControl
    {
        #region Record Grouping Resources
        /// <summary>
        /// Maps a button position within each match-count button group to the grouping it shows;
        /// HandleMatchButtonClick also searches it in reverse to turn a grouping back into an
        /// index.
        /// </summary>
        private static IDictionary<int, GroupingMode> buttonIndexes = new Dictionary<int, GroupingMode>()
        {
            { 0, GroupingMode.Student },
            { 1, GroupingMode.Family },
            { 2, GroupingMode.FacultyStaffAlumni }
        };

        /// <summary>
        /// Header formats keyed by match-count type; {0} is filled from recordTypeDescriptions, and
        /// the result's first letter is upper-cased in HandleMatchButtonClick.
        /// </summary>
        private static IDictionary<MatchCountType, string> headerTemplates = new Dictionary<MatchCountType, string>()
        {
            { MatchCountType.SingleMatch, "{0} with a single match" },
            { MatchCountType.MultipleMatch, "{0} with multiple matches" },
            { MatchCountType.NoMatch, "New {0} to add" },
        };

        /// <summary>
        /// Plural nouns placed into the headers, so NoMatch with Family gives "New family members
        /// to add" and SingleMatch with Student gives "students with a single match", shown as
        /// "Students with a single match".
        /// </summary>
        private static IDictionary<GroupingMode, string> recordTypeDescriptions = new Dictionary<GroupingMode, string>()
        {
            { GroupingMode.Student, "students" },
            { GroupingMode.Family, "family members" },
            { GroupingMode.FacultyStaffAlumni, "faculty/staff and alumni" }
        };

        /// <summary>
        /// Subject pronoun and matching verb used in the conflict messages; None and Unspecified
        /// both map to the plural form, so a message reads "they only have one match".
        /// </summary>
        private static Dictionary<BelraNor.RE7DataObjects.Contracts.Gender, Tuple<string, string>> pronounLookup =
            new Dictionary<BelraNor.RE7DataObjects.Contracts.Gender, Tuple<string, string>>()
            {
                { RE7DataObjects.Contracts.Gender.Female, new Tuple<string, string>("she", "has") },
                { RE7DataObjects.Contracts.Gender.Male, new Tuple<string, string>("he", "has") },
                { RE7DataObjects.Contracts.Gender.None, new Tuple<string, string>("they", "have") },
                { RE7DataObjects.Contracts.Gender.Unspecified, new Tuple<string, string>("they", "have") }
            };
        #endregion

        /// <summary>
        /// Shell host; it is passed to the quick bar and used at the end of processing to load the
        /// review page.
        /// </summary>
        WPFHost host;

        #region Main View
        private MatchRecordsViewModel _viewModel;
        /// <summary>
        /// Keeps DataContext and the cached field in step; the getter lazily takes the view model
        /// from DataContext if the field has not been set yet.
        /// </summary>
        private MatchRecordsViewModel ViewModel
        {
            get
            {
                if (_viewModel == null && DataContext != null)
                {
                    _viewModel = (MatchRecordsViewModel)DataContext;
                }
                return _viewModel;
            }
            set
            {
                DataContext = value;
                _viewModel = value;
            }
        }
        #endregion

        /// <summary>
        /// Wires the child controls to this view's handlers; the comparison grid, data panel and
        /// save bar stay hidden until loading completes.
        /// </summary>
        public MatchRecordsView(WPFHost host)
        {
            this.host = host;
            // Subscribed before InitializeComponent so OnLoaded is in place before the control can
            // be loaded.
            this.Loaded += new RoutedEventHandler(OnLoaded);
            this.InitializeComponent();
            this.QAQuickBar.Initialize(host);
            // Each button group reports only a click index; the lambda adds its own match-count
            // type, and HandleMatchButtonClick turns the index into a grouping through
            // buttonIndexes.
            this.SingleMatchButton.OnButtonClick += (s, e) => { this.HandleMatchButtonClick(MatchCountType.SingleMatch, e.ClickIndex); };
            this.MultipleMatchButton.OnButtonClick += (s, e) => { this.HandleMatchButtonClick(MatchCountType.MultipleMatch, e.ClickIndex); };
            this.NoMatchButton.OnButtonClick += (s, e) => { this.HandleMatchButtonClick(MatchCountType.NoMatch, e.ClickIndex); };
            this.MatchComparisonPanel.OnScroll += (s, e) => { this.ChildElement_PreviewMouseWheel(s, e); };
            // If the view model rejects the match, the panel is redrawn from the view model's
            // current state with a null selection so it does not keep showing the rejected choice,
            // and then the conflict is reported.
            this.MatchComparisonPanel.OnMatchSelected += (s, e) =>
            {
                try
                {
                    this.ViewModel.SelectMatch(e.SummaryItem);
                }
                catch (MatchingException ex)
                {
                    this.MatchComparisonPanel.Update(this.ViewModel, this.ViewModel.SelectedSummary, this.ViewModel.SelectedMatchOptions, this.ViewModel.IsConfirmed(this.ViewModel.SelectedSummary), null);
                    HandleMatchExceptions(ex);
                }
            };
            // Same recovery as for a selected match: on a MatchingException the panel is redrawn
            // without a selection before the error message appears.
            this.MatchComparisonPanel.OnExplicitMatchFound += (s, e) =>
            {
                try
                {
                    this.ViewModel.SetSearchedRecord(e.SummaryItem);
                }
                catch (MatchingException ex)
                {
                    this.MatchComparisonPanel.Update(this.ViewModel, this.ViewModel.SelectedSummary, this.ViewModel.SelectedMatchOptions, this.ViewModel.IsConfirmed(this.ViewModel.SelectedSummary), null);
                    HandleMatchExceptions(ex);
                }
            };
            // A link to a related record jumps to that record's list and selects it.
            this.MatchComparisonPanel.OnRecordLinkClicked += (s, e) => { GoToDependencyMatch(e.SummaryItem); };
            this.CompareGrid.Visibility = Visibility.Collapsed;
            this.DataPanel.Visibility = Visibility.Collapsed;
            this.FloatingSave.Visibility = Visibility.Collapsed;
        }

        // Fired when the control is loaded, creates the view model and starts loading the matches
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.ViewModel = new MatchRecordsViewModel();
            LoadData();
        }

        #region Data Loading

        /// <summary>
        /// Serializes SaveMatchSelections between the auto-save worker thread and the final save in
        /// ProcessMatches, so the two never write the selections at the same time.
        /// </summary>
        private object autoSaveLock = new object();
        /// <summary>
        /// Starts the load worker and hooks the worker's cancel handler to Unloaded, so leaving the
        /// view can stop an unfinished load.
        /// </summary>
        private void LoadData()
        {
            loadDataWorker = new WorkerProcess(loadDataWorker_Initialize, loadDataWorker_DoWork, loadDataWorker_Completed, loadDataWorker_Canceled);
            Unloaded += loadDataWorker.GetCancelHandler();
            loadDataWorker.Run();
        }

        private WorkerProcess loadDataWorker;
        private WorkerProcess autoSaveWorker;
        private RecordMatcher recordMatcher;
        /// <summary>
        /// Controls the auto-save loop: set true when the worker starts, and set false on cancel,
        /// on a failed save, on a load error, or when the user processes matches.
        /// </summary>
        private bool autoSaveActive = false;
        /// <summary>
        /// View model the auto-save loop saves; it is set once, after a successful load.
        /// </summary>
        private MatchRecordsViewModel autoSaveViewModel;
        private void loadDataWorker_Initialize()
        {
            this.BusyIndicator.IsBusy = true;
            this.BusyIndicator.BusyContent = "Just looking for matches.";
        }

        private void loadDataWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The connection setting decides whether existing record links are trusted outright or
            // only treated as hints during matching.
            var lineageType = PluginMain.ConnectionSettings.TrustLinkedRecordsForMatching ? RecordMatcherLinkBehavior.TrustLinkCompletely : RecordMatcherLinkBehavior.TreatLinkAsAHint;
            
            recordMatcher = new RecordMatcher(new RecordMatcherOptions { LinkBehavior = lineageType });
            try
            {
                recordMatcher.OnProgress += loadDataWorker_OnProgress;
                IntegrationManager.OnProgress += loadDataWorker_OnProgress;
                // Builds a separate view model on the worker thread instead of using the bound
                // one; it reaches the UI only through e.Result in loadDataWorker_Completed.
                var viewModel = new MatchRecordsViewModel();
                viewModel.OnLoadProgress += loadDataWorker_OnProgress;
                viewModel.Load(recordMatcher);
                e.Result = viewModel;
            }
            catch (Exception ex)
            {
                // When loading throws, e.Result stays unset, so the completed handler receives
                // null and shows the loading error.
                CommonLog.LogEvent(ex);
            }
            finally
            {
                // The progress handlers are detached before the matcher is disposed, so a later
                // IntegrationManager progress event cannot reach this view through the static
                // event.
                recordMatcher.OnProgress -= loadDataWorker_OnProgress;
                IntegrationManager.OnProgress -= loadDataWorker_OnProgress;
                recordMatcher.Dispose();
            }
        }

        /// <summary>
        /// Called on the worker thread; it turns a progress report into banner text, and phases
        /// that are not listed here leave the banner unchanged.
        /// </summary>
        private void loadDataWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                string progressMessage = null;
                switch (args.Phase)
                {
                    case IntegrationPhase.DownloadingTorbeRaData:
                        // A total of zero means no download count is known yet, so only the base
                        // text is shown.
                        if (args.TotalCount == 0)
                        {
                            progressMessage = string.Format("Just looking for matches.");
                        }
                        else
                        {
                            // N0 formats with group separators and no decimals, so Index 1234 and
                            // TotalCount 5000 appear as "(1,234 of 5,000)" in an English culture.
                            progressMessage = string.Format("Just looking for matches.{0}{0}Downloading the \"on\" products data.{0}({1:N0} of {2:N0})", Environment.NewLine, args.Index, args.TotalCount);
                        }
                        break;
                    case IntegrationPhase.MatchingRecords:
                        progressMessage = string.Format("Matching the changes to the appropriate records{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.LoadingSavedMatches:
                        progressMessage = string.Format("Loading your saved matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.LoadingDependencies:
                        progressMessage = string.Format("Loading dependencies{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                }

                if (progressMessage != null)
                {
                    // BeginInvoke moves the update onto the UI thread without blocking the worker
                    // while it waits for the UI.
                    this.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            this.BusyIndicator.BusyContent = progressMessage;
                        }
                        ));
                }
            }
        }

        private void loadDataWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A null result also clears DataContext through the setter, so the getter returns
                // null and the else branch shows the loading error.
                this.ViewModel = (MatchRecordsViewModel)e.Result;
                if (this.ViewModel != null)
                {
                    this.SingleMatchButton.InitializeButtons();
                    this.MultipleMatchButton.InitializeButtons();
                    this.NoMatchButton.InitializeButtons();
                    this.DataPanel.Visibility = Visibility.Visible;
                    this.FloatingSave.Visibility = Visibility.Visible;
                    this.BusyIndicator.IsBusy = false;
                    // Button index 0 maps to Student, so the view opens on students with a single
                    // match.
                    HandleMatchButtonClick(MatchCountType.SingleMatch, 0);
                    if (this.ViewModel.ErrorInProcessing)
                    {
                        MessageBox.Show("Something went wrong with processing your matches, but your data is still safe!\nIn order to get things back on track, you'll need to look through some of your matches again to make sure they are correct.", "Error processing matches", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    // Totals are saved as soon as loading succeeds, and NeedsRefresh is cleared
                    // there.
                    SaveUnconfirmedTotals(this.ViewModel);
                    autoSaveViewModel = this.ViewModel;
                    // Auto-save starts only after a successful load, so it never runs against an
                    // empty or placeholder view model.
                    BeginAutoSave();
                }
                else
                {
                    this.BusyIndicator.IsBusy = false;
                    MessageBox.Show("There was an error loading the matches.", "Error loading matches", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
                // Stops any auto-save loop that is already running so it does not keep saving
                // after a failed completion.
                autoSaveActive = false;
            }
        }

        /// <summary>
        /// Cancels both the matcher and the bound view model's load.
        /// </summary>
        private void loadDataWorker_Canceled()
        {
            recordMatcher.CancelLoad();
            this.ViewModel.CancelLoad();
        }

        private void BeginAutoSave()
        {
            // No completed callback is needed, because the loop ends only when autoSaveActive
            // turns false.
            autoSaveWorker = new WorkerProcess(autoSaveWorker_Initialize, autoSaveWorker_DoWork, null, autoSaveWorker_Canceled);
            Unloaded += autoSaveWorker.GetCancelHandler();
            autoSaveWorker.Run();
        }

        private void autoSaveWorker_Initialize()
        {
            autoSaveActive = true;
        }

        private void autoSaveWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The base interval between saves is 15,000 ms.
            int autoSaveSleepTime = 15000; // 15 seconds
            var stopwatch = new Stopwatch();
            while (autoSaveActive)
            {
                stopwatch.Start();
                SaveMatchSelections(autoSaveViewModel);
                stopwatch.Stop();
                // Slows the loop when saves are slow: a save taking 200 ms leads to a sleep of
                // 15000 + 2000 = 17000 ms. The flag is checked only after the sleep, so a stopped
                // loop can still wait one full interval before it exits.
                System.Threading.Thread.Sleep(autoSaveSleepTime + Convert.ToInt32(stopwatch.ElapsedMilliseconds * 10));
                stopwatch.Reset();
            }
        }

        private void autoSaveWorker_Canceled()
        {
            autoSaveActive = false;
        }
        #endregion

        #region Confirm All Matches

        /// <summary>
        /// The prompt reuses the header text in lower case, so the wording matches the list that is
        /// showing; only a Yes answer continues, and No is the default button.
        /// </summary>
        private void ConfirmAllMatches(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show($"Are you sure you want to confirm all your {this.MatchHeader.Text.ToLower()}?", "Confirm matches", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                var currentMatchListCount = this.ViewModel.CurrentMatchListCount;
                if (currentMatchListCount > 0)
                {
                    this.HandleMatchListChanges(() =>
                    {
                        // Lists with more than 1000 items are confirmed on a worker with progress
                        // text; smaller lists are confirmed on the UI thread under a wait cursor.
                        if (currentMatchListCount > 1000)
                        {
                            confirmAllMatchesWorker = new WorkerProcess(confirmAllMatchesWorker_Initialize, confirmAllMatchesWorker_DoWork, confirmAllMatchesWorker_Completed, confirmAllMatchesWorker_Canceled);
                            Unloaded += confirmAllMatchesWorker.GetCancelHandler();
                            confirmAllMatchesWorker.Run();
                        }
                        else
                        {
                            var oldCursor = Mouse.OverrideCursor;
                            Mouse.OverrideCursor = Cursors.Wait;
                            // Confirmations that conflict come back as a list of exceptions rather
                            // than being thrown, and they are reported together.
                            var exceptions = this.ViewModel.ConfirmAllMatches();
                            Mouse.OverrideCursor = oldCursor;
                            if (exceptions.Count > 0)
                            {
                                HandleMatchExceptions(exceptions.ToArray());
                            }
                        }
                    });
                }
            }
        }
        
        WorkerProcess confirmAllMatchesWorker;
        private void confirmAllMatchesWorker_Initialize()
        {
            // The data panel and save bar are hidden so the user cannot change matches while bulk
            // confirmation runs.
            this.DataPanel.Visibility = Visibility.Collapsed;
            this.FloatingSave.Visibility = Visibility.Collapsed;
            this.BusyIndicator.IsBusy = true;
            this.BusyIndicator.BusyContent = "Confirming matches.";
        }

        private void confirmAllMatchesWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Progress is subscribed only for the length of this call and removed in finally.
                this.ViewModel.OnLoadProgress += confirmAllMatchesWorker_OnProgress;
                e.Result = this.ViewModel.ConfirmAllMatches();
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
            finally
            {
                this.ViewModel.OnLoadProgress -= confirmAllMatchesWorker_OnProgress;
            }
        }

        private void confirmAllMatchesWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                string progressMessage = string.Format("Confirming matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                if (progressMessage != null)
                {
                    this.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            this.BusyIndicator.BusyContent = progressMessage;
                        }
                        ));
                }
            }
        }

        private void confirmAllMatchesWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            this.BusyIndicator.IsBusy = false;
            this.DataPanel.Visibility = Visibility.Visible;
            this.FloatingSave.Visibility = Visibility.Visible;
            // The result is null when ConfirmAllMatches threw, because e.Result was never set; the
            // null check covers that case.
            var exceptions = (IList<MatchingException>)e.Result;
            if (exceptions != null && exceptions.Count > 0)
            {
                HandleMatchExceptions(exceptions.ToArray());
            }
        }

        private void confirmAllMatchesWorker_Canceled()
        {
            this.ViewModel.CancelLoad();
        }

        #endregion

        #region Grouping Button Click

        private void HandleMatchButtonClick(MatchCountType countType, int buttonIndex)
        {
            // Turns a click index into a grouping; an index not in buttonIndexes throws
            // KeyNotFoundException.
            var matchType = buttonIndexes[buttonIndex];
            HandleMatchButtonClick(countType, buttonIndex, matchType);
        }

        private void HandleMatchButtonClick(MatchCountType countType, GroupingMode groupingMode)
        {
            // Single needs exactly one entry with that grouping; the three entries map to three
            // different modes.
            int buttonIndex = buttonIndexes.Single(b => b.Value == groupingMode).Key;
            HandleMatchButtonClick(countType, buttonIndex, groupingMode);
        }

        private void HandleMatchButtonClick(MatchCountType countType, int buttonIndex, GroupingMode groupingMode)
        {
            // Passing -1 clears the selection in the two groups that were not clicked, so only one
            // button across all three groups stays highlighted.
            this.SingleMatchButton.SetSelected(countType == MatchCountType.SingleMatch ? buttonIndex : -1);
            this.MultipleMatchButton.SetSelected(countType == MatchCountType.MultipleMatch ? buttonIndex : -1);
            this.NoMatchButton.SetSelected(countType == MatchCountType.NoMatch ? buttonIndex : -1);

            var headerBase = string.Format(headerTemplates[countType], recordTypeDescriptions[groupingMode]);
            // Only the first character is upper-cased and the rest is kept as it is.
            this.MatchHeader.Text = headerBase.First().ToString().ToUpper() + headerBase.Substring(1);
            // Confirm-all is hidden for the multiple-match lists, where each record has more than
            // one candidate to choose from.
            this.ConfirmAll.Visibility = countType == MatchCountType.MultipleMatch ? Visibility.Collapsed : Visibility.Visible;

            // Null only before loading finishes, such as during the first selection made in the
            // completed handler before a view model is bound.
            if (this.ViewModel != null)
            {
                this.ViewModel.SetCurrentMatchList(countType, groupingMode);
            }
        }
        #endregion

        #region Match List Events, Search and Filtering
        public void SelectRow(object sender, SelectionChangedEventArgs e)
        {
            // Deselecting gives no added items, so the summary becomes null and the comparison
            // grid is hidden.
            var item = e.AddedItems.Count > 0 ? (SummaryItem)(MatchListItem)e.AddedItems[0] : null;
            ViewModel.SelectSummary(item);
            UpdateMatchComparisonPanel();
            this.CompareGrid.Visibility = item != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs an action that may rebuild the match list, then restores a reasonable selection.
        /// For example, with A, B, C, D and C selected, originalList is A, B; if confirming removes
        /// C, the list becomes A, B, D, the last surviving earlier item is B at index 1, and index
        /// 2 (D) is selected. If C remains, it stays selected, or with forceIncrement the next row
        /// is chosen.
        /// </summary>
        public void HandleMatchListChanges(Action action, bool forceIncrement = false)
        {
            var currentSelection = (SummaryItem)(MatchListItem)this.MatchList.SelectedItem;
            var index = this.MatchList.SelectedIndex;
            // Keeps only the items that came before the selection; with no selection (index -1)
            // the list is empty.
            var originalList = this.MatchList.Items.Cast<MatchListItem>().Where((q, i) => i < index).Select(q => (SummaryItem)q).ToList();
            action.Invoke();
            if (this.MatchList.Items.Count > 0)
            {
                var newList = this.MatchList.Items.Cast<MatchListItem>().Select(q => (SummaryItem)q).ToList();
                if (newList.Contains(currentSelection))
                {
                    this.MatchList.SelectedIndex = newList.IndexOf(currentSelection);
                    // The selection does not move past an item that still has unfulfilled
                    // dependencies, so the user stays on it.
                    if (forceIncrement && !currentSelection.HasUnfulfilledDependencies)
                    {
                        // Math.Min stops the selection from moving past the last row.
                        this.MatchList.SelectedIndex = Math.Min(this.MatchList.SelectedIndex + 1, this.MatchList.Items.Count - 1);
                    }
                }
                else
                {
                    // When nothing earlier survives, such as when the first row was removed or the
                    // list was filtered, the selection falls back to the first row.
                    var item = newList.Where(q => originalList.Contains(q)).LastOrDefault();
                    if (item != null)
                    {
                        this.MatchList.SelectedIndex = Math.Min(newList.IndexOf(item) + 1, newList.Count - 1);
                    }
                    else
                    {
                        this.MatchList.SelectedIndex = 0;
                    }
                }
            }
        }

        private void MatchListSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            var matchSearch = (TextBox)sender;
            this.HandleMatchListChanges(() =>
            {
                this.ViewModel.SearchValue = matchSearch.Text;
            });
        }

        private void MatchFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the filter raising SelectionChanged before MatchList exists.
            if (this.MatchList != null)
            {
                this.HandleMatchListChanges(() =>
                {
                    // The combo box items are key/value pairs; only the key is sent to the view
                    // model.
                    this.ViewModel.MatchFilterType = ((KeyValuePair<MatchFilterType, string>)((ComboBox)sender).SelectedItem).Key;
                });
            }
        }
        #endregion

        #region Comparison Panel Events

        private void UpdateMatchComparisonPanel()
        {
            // Passes the current summary, its candidate options, whether it is confirmed and its
            // current selection, so the panel fully redraws from view model state.
            if (this.MatchComparisonPanel != null)
            {
                this.MatchComparisonPanel.Update(this.ViewModel, this.ViewModel.SelectedSummary, this.ViewModel.SelectedMatchOptions, this.ViewModel.IsConfirmed(this.ViewModel.SelectedSummary), this.ViewModel.GetSelection(this.ViewModel.SelectedSummary));
            }
        }

        private void ConfirmMatch(object sender, RoutedEventArgs e)
        {
            try
            {
                // The inverse of IsMatchSelected is passed to ConfirmCurrentMatch; forceIncrement
                // moves the list to the next row after a successful confirm.
                this.HandleMatchListChanges(() => ViewModel.ConfirmCurrentMatch(!MatchComparisonPanel.IsMatchSelected), true);
            }
            catch (MatchingException ex)
            {
                HandleMatchExceptions(ex);
            }
        }

        private void DeclineMatch(object sender, RoutedEventArgs e)
        {
            this.HandleMatchListChanges(() =>
            {
                // When declining is refused, the panel switches its search display instead, and
                // the view model records whether searching is now on.
                if (ViewModel.DeclineCurrentMatch())
                {
                    UpdateMatchComparisonPanel();
                }
                else
                {
                    ViewModel.Searching = MatchComparisonPanel.ToggleDisplaySearch();
                }
            });
        }

        private void DismissToolTip(object sender, RoutedEventArgs e)
        {
            this.Toast.Visibility = Visibility.Collapsed;
        }

        private void MatchLater(object sender, RoutedEventArgs e)
        {
            this.ViewModel.MatchLater();
        }

        private void GoToDependencyMatch(SummaryItem item)
        {
            // Value throws if the item has no match-count type or grouping.
            this.HandleMatchButtonClick(item.MatchCountType.Value, item.GroupingMode.Value);
            // Resetting the filter to All makes sure a filter does not hide the target.
            this.MatchFilter.SelectedValue = MatchFilterType.All;
            Keyboard.Focus(this.MatchSearch);
            // Setting the text raises MatchListSearchTextChanged, which narrows the list to
            // matching names before the index is looked up.
            this.MatchSearch.Text = $"{item.FirstName} {item.LastName}";
            var newList = MatchList.Items.Cast<MatchListItem>().Select(q => (SummaryItem)q).ToList();
            // IndexOf returns -1 if the item is not in the narrowed list, which clears the
            // selection.
            MatchList.SelectedIndex = newList.IndexOf(item);
        }

        private void ComparisonModeChanged(object sender, RoutedEventArgs e)
        {
            UpdateMatchComparisonPanel();
        }
        #endregion

        #region Floating Save Events
        private void ProcessMatches(object sender, RoutedEventArgs e)
        {
            // Counts for the confirmation dialog are gathered before the modal appears.
            var confirmNumbers = this.ViewModel.ConfirmationNumbers();
            var mainView = this.Content as UIElement;
            // An adorner over the main content dims the view while the dialog is open; it is
            // removed once the dialog closes, whatever the answer.
            var adornerLayer = AdornerLayer.GetAdornerLayer(mainView);
            var modalWindow = new ModalWindow(mainView);
            adornerLayer.Add(modalWindow);
            var confirmationWindow = new Window()
            {
                Content = new MatchConfirmationView(confirmNumbers),
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false
            };
            var result = confirmationWindow.ShowDialog();
            adornerLayer.Remove(modalWindow);
            // ShowDialog returns a nullable bool, and only an explicit true continues.
            if (result.HasValue && result.Value)
            {
                // Auto-save is stopped before the final save so the worker does not write again
                // afterwards; the shared lock makes this save wait for any save already in
                // progress.
                autoSaveActive = false;
                SaveMatchSelections(this.ViewModel);
                // The confirmed matches are handed to IntegrationManager before the processing
                // worker starts, because that worker reads from IntegrationManager.
                IntegrationManager.LoadFromConfirmedMatches(this.ViewModel.MatchConfirmations);
                ProcessRecords();
            }
        }

        private void SaveMatchSelections(MatchRecordsViewModel viewModel)
        {
            // This can run on the auto-save worker thread or on the UI thread; the lock keeps the
            // two from writing at once.
            lock (autoSaveLock)
            {
                try
                {
                    var selections = PluginMain.MatchSelections;
                    selections.SelectionList = viewModel.MatchSelections;
                    selections.Save(PluginMain.SessionContext);
                }
                catch (Exception ex)
                {
                    CommonLog.LogEvent(ex);
                    // A failed save stops the auto-save loop instead of retrying every interval.
                    autoSaveActive = false;
                }
            }
        }

        /// <summary>
        /// Saves only the three counts and the refresh time, and clears NeedsRefresh; the record
        /// list is left as it is.
        /// </summary>
        private static void SaveUnconfirmedTotals(MatchRecordsViewModel viewModel)
        {
            try
            {
                var unconfirmedRecords = PluginMain.UnconfirmedRecords;
                unconfirmedRecords.SingleMatches = viewModel.UnconfirmedSingleMatchCount;
                unconfirmedRecords.MultipleMatches = viewModel.UnconfirmedMultipleMatchCount;
                unconfirmedRecords.NoMatches = viewModel.UnconfirmedNoMatchCount;
                unconfirmedRecords.LastRefreshedDate = DateTime.Now;
                unconfirmedRecords.NeedsRefresh = false;
                unconfirmedRecords.Save(PluginMain.SessionContext);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        /// <summary>
        /// Unlike SaveUnconfirmedTotals, this also stores the unconfirmed record list and does not
        /// touch NeedsRefresh.
        /// </summary>
        private static void SaveUnconfirmedRecords(MatchRecordsViewModel viewModel)
        {
            try
            {
                var unconfirmedRecords = PluginMain.UnconfirmedRecords;
                unconfirmedRecords.RecordList = viewModel.UnconfirmedRecords;
                unconfirmedRecords.SingleMatches = viewModel.UnconfirmedSingleMatchCount;
                unconfirmedRecords.MultipleMatches = viewModel.UnconfirmedMultipleMatchCount;
                unconfirmedRecords.NoMatches = viewModel.UnconfirmedNoMatchCount;
                unconfirmedRecords.LastRefreshedDate = DateTime.Now;
                unconfirmedRecords.Save(PluginMain.SessionContext);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        /// <summary>
        /// Builds one message for one or more conflicts, unconfirms every Raiser's Edge record
        /// involved, and then shows the error.
        /// </summary>
        private void HandleMatchExceptions(params MatchingException[] exceptions)
        {
            string msg = null;
            string title = null;
            if (exceptions.Length == 1)
            {
                if (exceptions[0] is DuplicateMatchException)
                {
                    msg = GetDuplicateMatchExceptionMessage((DuplicateMatchException)exceptions[0]);
                    title = "Conflicted Match";
                }
                else
                {
                    // Any single exception that is not a duplicate is reported as an
                    // already-linked record.
                    msg = $"Oops! This Raiser's Edge record is already linked: {exceptions[0].RERecord.Name} {exceptions[0].RERecord.ID}.";
                    title = "Record Already Linked";
                }
            }
            else
            {
                // With several exceptions, the message depends on which kinds are present: only
                // linked, only duplicates, or both.
                if (!exceptions.Any(e => e is DuplicateMatchException))
                {
                    msg = "Oops!  There are some people who are matched to records that are linked to another person.  Please review the list of unconfirmed matches.";
                    title = "Conflicted Matches";
                }
                else if (!exceptions.Any(e => e is AlreadyLinkedException))
                {
                    // Duplicates are grouped by the target record's ID; more than one group means
                    // several records each have more than one match.
                    var grped = exceptions.GroupBy(q => q.RERecord.ID);
                    if (grped.Count() > 1)
                    {
                        msg = $"Oops!  There were {grped.Count():N0} people who had more than one record matched to them.  Please review the list of unconfirmed matches to make sure each has only one match.";
                        title = "Conflicted Matches";
                    }
                    else
                    {
                        var rerecord = exceptions[0].RERecord;
                        // All duplicates share one target here; the count is the number of
                        // exceptions plus one, so two exceptions read as 3 different people.
                        msg = $"Oops!  You've matched {exceptions.Length + 1:N0} different people to {FormatRecordForErrorMessage(rerecord, true)}.\n\nPlease review your matches to make sure {pronounLookup[rerecord.Gender].Item1} only {pronounLookup[rerecord.Gender].Item2} one match.";
                        title = "Conflicted Matches";
                    }
                }
                else
                {
                    msg = "Oops!  There are some people who are matched to records that are linked to another person and some people who had more than one record matched to them.  Please review the list of unconfirmed matches.";
                    title = "Conflicted Matches";
                }
            }

            // The unconfirm step runs through HandleMatchListChanges because unconfirming can move
            // items between lists and change the selection.
            this.HandleMatchListChanges(() =>
            {
                foreach (var exception in exceptions)
                {
                    this.ViewModel.UnconfirmMatch(exception.RERecord);
                }
            });

            MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        
        /// <summary>
        /// The prior and current records are the two people matched to the same target record.
        /// </summary>
        private static string GetDuplicateMatchExceptionMessage(DuplicateMatchException ex)
        {
            var wh = ex.PriorWHRecord;
            var wh2 = ex.CurrentWHRecord;
            var re = ex.RERecord;
            return $"Oops!  You've matched both {FormatRecordForErrorMessage(wh, false)} and {FormatRecordForErrorMessage(wh2, false)} to {FormatRecordForErrorMessage(re, true)}.\n\nPlease review your matches to make sure {pronounLookup[re.Gender].Item1} only {pronounLookup[re.Gender].Item2} one match.";
        }

        /// <summary>
        /// Appends the source label and lookup ID in parentheses only when LookupID is not empty; a
        /// Name of N with LookupID 42 becomes N followed by the label and 42 in parentheses, while
        /// an empty LookupID leaves just N.
        /// </summary>
        private static string FormatRecordForErrorMessage(SummaryItem summaryItem, bool isRERecord)
        {
            return $"{summaryItem.Name}{(!string.IsNullOrEmpty(summaryItem.LookupID) ? $" ({(isRERecord ? "Raiser's Edge" : "the \"on\" products")} {summaryItem.LookupID})" : "")}";
        }

        #endregion

        #region Scrolling Events
        private void ChildElement_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A child control's wheel event scrolls the outer viewer by a third of the delta, so a
            // standard notch of 120 moves the offset by 40, upward for a positive delta.
            this.MainScrollViewer.ScrollToVerticalOffset(this.MainScrollViewer.VerticalOffset - e.Delta/3);
        }
        #endregion

        #region Process Records Worker
        private void ProcessRecords()
        {
            processRecordsWorker = new WorkerProcess(processRecordsWorker_Initialize, processRecordsWorker_DoWork, processRecordsWorker_Completed, processRecordsWorker_Canceled);
            Unloaded += processRecordsWorker.GetCancelHandler();
            processRecordsWorker.Run();
        }

        private WorkerProcess processRecordsWorker;
        private string _errorMessage;
        /// <summary>
        /// ProcessingMatches is saved as true before processing starts, so the saved selections
        /// show that processing is under way.
        /// </summary>
        private void processRecordsWorker_Initialize()
        {
            this.DataPanel.Visibility = Visibility.Collapsed;
            this.FloatingSave.Visibility = Visibility.Collapsed;
            PluginMain.MatchSelections.ProcessingMatches = true;
            PluginMain.MatchSelections.Save(PluginMain.SessionContext);
            this.BusyIndicator.IsBusy = true;
        }

        private void processRecordsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            IList<Exception> exceptions = null;
            try
            {
                IntegrationManager.OnProgress += processRecordsWorker_OnProgress;
                // Returns the errors for each record; a thrown exception is replaced below by a
                // one-item list.
                exceptions = IntegrationManager.ProcessRecords(false);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
                exceptions = new List<Exception> { ex };
                // Storing the exception as the result tells the completed handler to stay on this
                // view.
                e.Result = ex;
            }
            finally
            {
                IntegrationManager.OnProgress -= processRecordsWorker_OnProgress;
            }
            
            // The text is passed to the completed handler through _errorMessage; with two errors
            // it starts "2 error(s)" and then lists each message on its own line.
            if (exceptions.Count > 0)
            {
                var sb = new StringBuilder(100);
                sb.AppendLine($"{exceptions.Count} error(s)");
                foreach (var ex in exceptions)
                {
                    sb.AppendLine(ex.Message);
                }
                _errorMessage = sb.ToString();
            }
            else
            {
                _errorMessage = null;
            }
        }

        private void processRecordsWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                string progressMessage = null;
                switch (args.Phase)
                {
                    case IntegrationPhase.LoadingSchoolInfo:
                        progressMessage = string.Format("Loading school information");
                        break;
                    case IntegrationPhase.SavingRecords:
                        progressMessage = string.Format("Adding and updating records based on your matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.SavingRelationships:
                        progressMessage = string.Format("Adding and updating relationships based on your matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.UpdatingRelationshipAddresses:
                        progressMessage = string.Format("Updating relationship addresses{0}({1:N0} of {2:N0})", Environment.NewLine, args.Index, args.TotalCount);
                        break;
                    // These phases set no message, so the banner keeps showing the previous
                    // phase's text.
                    case IntegrationPhase.SaveTorbeRaLinks:
                        break;
                    case IntegrationPhase.SavingHistory:
                        break;
                }

                if (progressMessage != null)
                {
                    this.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            this.BusyIndicator.BusyContent = progressMessage;
                        }
                        ));
                }
            }
        }

        private void processRecordsWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Unconfirmed records are saved first, before the outcome is checked.
            SaveUnconfirmedRecords(this.ViewModel);
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                System.Windows.Forms.MessageBox.Show(_errorMessage);
            }
            // After a thrown failure, the match view is shown again and the rest of the completion
            // steps are skipped.
            if (e.Result is Exception)
            {
                this.BusyIndicator.IsBusy = false;
                this.DataPanel.Visibility = Visibility.Visible;
                this.FloatingSave.Visibility = Visibility.Visible;
                return;
            }

            // The last sync date is recorded only when this run is part of the matching setup
            // stage; either way the stage then becomes SetupComplete.
            var isSetup = PluginMain.ConnectionSettings.ConfigurationStage == ConfigurationStage.Matching;
            if (isSetup)
            {
                PluginMain.ConnectionSettings.LastSyncDate = IntegrationManager.LastSyncDate;
            }
            PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.SetupComplete;
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            //Find matches that are applied and match to unconfirmed records.
            var actuallyProcessed = PluginMain.MatchSelections.SelectionList.Where(m => !PluginMain.UnconfirmedRecords.RecordList.Any(u => u.TorbeRaID == m.TorbeRaID)).ToList();
            // Processed selections are stored as a timestamped group with the time in UTC.
            PluginMain.ProcessedMatches.MatchGroupList.Add(new ProcessedMatchGroup() { ProcessedTime = DateTime.UtcNow, MatchList = actuallyProcessed });
            PluginMain.ProcessedMatches.Save(PluginMain.SessionContext);
            PluginMain.MatchSelections.ProcessingMatches = false;
            // Removes the processed selections by their ID, so only the matches that are still
            // unconfirmed stay saved for a later session.
            PluginMain.MatchSelections.SelectionList.RemoveAll(m => actuallyProcessed.Any(a => a.TorbeRaID == m.TorbeRaID));
            PluginMain.MatchSelections.Save(PluginMain.SessionContext);
            // isSetup tells the review page whether this run finished setup.
            this.host.LoadPage(new ReviewChangesView(this.host, isSetup));
        }

        private void processRecordsWorker_Canceled()
        {
            // Cancelling asks IntegrationManager to stop processing.
            IntegrationManager.CancelProcessing();
        }
        #endregion
    }
}
