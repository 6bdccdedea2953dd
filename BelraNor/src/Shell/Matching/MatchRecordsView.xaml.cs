/*
 * Drives the record-matching screen. On load, a background worker builds a MatchRecordsViewModel
 * with a RecordMatcher. The view then shows single-match, multiple-match and no-match lists, split
 * by record type, where the user confirms, declines or searches matches. A second worker autosaves
 * the selections in a loop. Long operations run through WorkerProcess instances whose cancel
 * handlers are attached to Unloaded, and their progress handlers post busy text through
 * Dispatcher.BeginInvoke. List-changing actions go through HandleMatchListChanges so a sensible
 * row stays selected. Processing saves selections, hands confirmed matches to IntegrationManager,
 * logs which selections were processed and opens ReviewChangesView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Shell.Controls;
using BelraNor.Shell.ReviewChanges;
using Timer = System.Timers.Timer;
using System.Windows.Input;
using System.Text;

namespace BelraNor.Shell.Matching
{
    public partial class MatchRecordsView : UserControl
    {
        /// <summary>
        /// Host passed in by the caller; it initializes QAQuickBar and is later used to load
        /// ReviewChangesView once processing succeeds.
        /// </summary>
        private WPFHost host;
        private MatchRecordsViewModel _viewModel;
        /// <summary>
        /// The getter caches the DataContext cast on first use and returns null while no
        /// DataContext is set; the setter writes both, so bindings and code-behind always refer to
        /// the same model instance.
        /// </summary>
        private MatchRecordsViewModel ViewModel
        {
            get
            {
                if (_viewModel == null && DataContext != null)
                {
                    _viewModel = (MatchRecordsViewModel) DataContext;
                }
                return _viewModel;
            }
            set
            {
                DataContext = value;
                _viewModel = value;
            }
        }


        /// <summary>
        /// Maps a button group's click index to a grouping mode. The reverse lookup uses Single, so
        /// each mode must appear exactly once here.
        /// </summary>
        static IDictionary<int, GroupingMode> buttonIndexes = new Dictionary<int, GroupingMode>
            {
                {0, GroupingMode.Student},
                {1, GroupingMode.Family},
                {2, GroupingMode.FacultyStaffAlumni},
            };
        
        /// <summary>
        /// Each template takes a recordTypeDescriptions value as {0}; HandleMatchButtonClick
        /// upper-cases the first letter of the result.
        /// </summary>
        static IDictionary<MatchCountType, string> headerTemplates = new Dictionary<MatchCountType, string>
            {
                {MatchCountType.SingleMatch, "{0} with a single match"},
                {MatchCountType.MultipleMatch, "{0} with multiple matches"},
                {MatchCountType.NoMatch, "New {0} to add"}
            };

        /// <summary>
        /// Created and disposed inside loadDataWorker_DoWork; loadDataWorker_Canceled calls
        /// CancelLoad on it.
        /// </summary>
        private RecordMatcher recordMatcher;

        static IDictionary<GroupingMode, string> recordTypeDescriptions = new Dictionary<GroupingMode, string>
            {
                {GroupingMode.Student, "students"},
                {GroupingMode.Family, "family members"},
                {GroupingMode.FacultyStaffAlumni, "faculty/staff and alumni"},
            };

        /// <summary>
        /// Loop flag for the autosave worker; it is cleared on cancel, on a failed save, on a
        /// failure in loadDataWorker_Completed and just before processing.
        /// </summary>
        bool autoSaveActive = false;
        /// <summary>
        /// The model the autosave loop saves; it is set only after a successful load.
        /// </summary>
        private MatchRecordsViewModel autoSaveViewModel;
        /// <summary>
        /// Serializes SaveMatchSelections between the autosave worker and the final save in
        /// ProcessMatches.
        /// </summary>
        object autoSaveLock = new object();
        /// <summary>
        /// Written by processRecordsWorker_DoWork and read by processRecordsWorker_Completed; null
        /// means no errors were reported.
        /// </summary>
        string _errorMessage;

        /// <summary>
        /// Subject pronoun and matching verb for the conflict messages; for example, Female gives
        /// "she has" and Unknown gives "they have".
        /// </summary>
        private static Dictionary<Gender, Tuple<string, string>> pronounLookup = new Dictionary<Gender, Tuple<string, string>>
            {
                {Gender.Male, new Tuple<string, string>("he", "has")},
                {Gender.Female, new Tuple<string, string>("she", "has")},
                {Gender.Unknown, new Tuple<string, string>("they", "have")},
                {Gender.Other, new Tuple<string, string>("they", "have")},
            };


        public MatchRecordsView(WPFHost host)
        {
            this.host = host;

            // The Loaded handler is attached before InitializeComponent; the model itself is
            // created in OnLoaded, not here.
            Loaded += OnLoaded;

            InitializeComponent();
            QAQuickBar.Initialize(host);

            // Each of the three button groups reports only a click index, and each handler adds
            // its own count type.
            SingleMatchButton.OnButtonClick += delegate(object s, MatchButtonGroupClickEventArgs e)
            {
                HandleMatchButtonClick(MatchCountType.SingleMatch, e.ClickIndex);
            };

            MultipleMatchButton.OnButtonClick += delegate(object s, MatchButtonGroupClickEventArgs e)
            {
                HandleMatchButtonClick(MatchCountType.MultipleMatch, e.ClickIndex);
            };

            NoMatchButton.OnButtonClick += delegate(object s, MatchButtonGroupClickEventArgs e)
            {
                HandleMatchButtonClick(MatchCountType.NoMatch, e.ClickIndex);
            };


            MatchComparisonPanel.OnScroll += delegate(object s, MouseWheelEventArgs e)
            {
                ChildElement_PreviewMouseWheel(s, e);
            };

            // On a MatchingException, the panel is redrawn with a null selection before
            // HandleMatchExceptions unconfirms the conflicting records and shows the message.
            MatchComparisonPanel.OnMatchSelected += delegate(object s, MatchSummaryEventArgs e)
            {
                try
                {
                    ViewModel.SelectMatch(e.SummaryItem);
                }
                catch (MatchingException ex)
                {
                    MatchComparisonPanel.Update(ViewModel, ViewModel.SelectedSummary, ViewModel.SelectedMatchOptions, ViewModel.IsConfirmed(ViewModel.SelectedSummary), null);
                    HandleMatchExceptions(ex);
                }
            };

            // Raised when the user picks a record through the panel's search; failures are handled
            // the same way as in OnMatchSelected.
            MatchComparisonPanel.OnExplicitMatchFound += delegate(object s, MatchSummaryEventArgs e)
            {
                try
                {
                    ViewModel.SetSearchedRecord(e.SummaryItem);
                }
                catch (MatchingException ex)
                {
                    MatchComparisonPanel.Update(ViewModel, ViewModel.SelectedSummary, ViewModel.SelectedMatchOptions, ViewModel.IsConfirmed(ViewModel.SelectedSummary), null);
                    HandleMatchExceptions(ex);
                }
            };

            MatchComparisonPanel.OnRecordLinkClicked += delegate(object s, MatchSummaryEventArgs e)
            {
                GoToDependencyMatch(e.SummaryItem);
            };

            // These stay hidden until loading finishes: loadDataWorker_Completed shows DataPanel
            // and FloatingSave, and SelectRow shows CompareGrid once a row is selected.
            CompareGrid.Visibility = Visibility.Collapsed;
            DataPanel.Visibility = Visibility.Collapsed;
            FloatingSave.Visibility = Visibility.Collapsed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // An empty model is assigned before loading starts. loadDataWorker_Completed replaces
            // it with the loaded one, and loadDataWorker_Canceled calls CancelLoad on whichever
            // model is current.
            ViewModel = new MatchRecordsViewModel();
            LoadData();
        }

        /// <summary>
        /// One worker per long operation; each is created fresh when its operation starts.
        /// </summary>
        private WorkerProcess loadDataWorker;
        private WorkerProcess autoSaveWorker;
        private WorkerProcess confirmAllMatchesWorker;
        private WorkerProcess processRecordsWorker;
        private void LoadData()
        {
            loadDataWorker = new WorkerProcess(loadDataWorker_Initialize, loadDataWorker_DoWork, loadDataWorker_Completed, loadDataWorker_Canceled);
            // Leaving the page raises Unloaded, which cancels the load through this handler.
            this.Unloaded += loadDataWorker.GetCancelHandler();
            loadDataWorker.Run();
        }

        private void loadDataWorker_Initialize()
        {
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Just looking for matches.";
        }

        private void loadDataWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // A connection setting chooses whether existing links decide a match outright or only
            // guide it.
            var matchBehavior = PluginMain.ConnectionSettings.TrustLinkedRecordsForMatching ? RecordMatcherLinkBehavior.TrustLinkCompletely : RecordMatcherLinkBehavior.TreatLinkAsAHint;
            recordMatcher = new RecordMatcher(new RecordMatcherOptions() { LinkBehavior = matchBehavior });
            try
            {
                recordMatcher.OnProgress += loadDataWorker_OnProgress;
                IntegrationManager.OnProgress += loadDataWorker_OnProgress;
                // A separate model is built here and handed back through e.Result. If anything
                // throws, Result stays null and loadDataWorker_Completed reports a load error.
                var model = new MatchRecordsViewModel();
                model.OnLoadProgress += loadDataWorker_OnProgress;
                model.Load(recordMatcher);
                e.Result = model;
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
            finally
            {
                // The finally block always unhooks both progress sources and disposes the matcher,
                // after success as well, because the model has finished loading from it by then.
                recordMatcher.OnProgress -= loadDataWorker_OnProgress;
                IntegrationManager.OnProgress -= loadDataWorker_OnProgress;
                recordMatcher.Dispose();
            }
        }

        /// <summary>
        /// Shared progress handler for the matcher, IntegrationManager and the model. Phases not
        /// listed leave busyMessage null, so the busy text stays as it was. For example,
        /// MatchingRecords with index 1200, total 5000 and description "Smith" shows "(1,200 of
        /// 5,000 : Smith)", with separators set by the current culture.
        /// </summary>
        void loadDataWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                string busyMessage = null;
                switch (args.Phase)
                {
                    case IntegrationPhase.DownloadingTorbeRaData:
                        // With a zero total, the count line is left out rather than showing "(0 of
                        // 0)".
                        if (args.TotalCount == 0)
                        {
                            busyMessage = string.Format("Just looking for matches.");
                        }
                        else
                        {
                            busyMessage = string.Format("Just looking for matches.{0}{0}Downloading the \"on\" products data.{0}({1:N0} of {2:N0})", Environment.NewLine, args.Index, args.TotalCount);
                        }
                        break;
                    case IntegrationPhase.MatchingRecords:
                        busyMessage = string.Format("Matching the changes to the appropriate records{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.LoadingSavedMatches:
                        busyMessage = string.Format("Loading your saved matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.LoadingDependencies:
                        busyMessage = string.Format("Loading dependencies{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                }

                if (busyMessage != null)
                {
                    // These events are raised from the worker's DoWork, so the text is posted to
                    // the UI thread asynchronously.
                    Dispatcher.BeginInvoke(new Action(() => { BusyIndicator.BusyContent = busyMessage; }));
                }
            }
        }

        private void loadDataWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                // e.Result is null when DoWork failed; the setter then clears DataContext and the
                // else branch reports the error.
                ViewModel = (MatchRecordsViewModel) e.Result;
                if (ViewModel != null)
                {
                    // The comparison radio may have changed before the loaded model existed, so
                    // its current state is copied onto the new model.
                    ViewModel.MatchComparisonMode = SummaryMode.IsChecked == true ? MatchComparisonMethod.DifferentData : MatchComparisonMethod.AllData;
                    SingleMatchButton.InitializeButtons();
                    MultipleMatchButton.InitializeButtons();
                    NoMatchButton.InitializeButtons();

                    DataPanel.Visibility = Visibility.Visible;

                    FloatingSave.Visibility = Visibility.Visible;

                    BusyIndicator.IsBusy = false;

                    // Opens on the single-match list for index 0, which buttonIndexes maps to
                    // Student.
                    HandleMatchButtonClick(MatchCountType.SingleMatch, 0);

                    if (ViewModel.ErrorInProcessing)
                    {
                        MessageBox.Show("Something went wrong with processing your matches, but your data is still safe!\nIn order to get things back on track, you'll need to look through some of your matches again to make sure they are correct.", "Error processing matches", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }

                    // Writes the unconfirmed counts and marks them as not needing a refresh.
                    SaveUnconfirmedTotals(ViewModel);

                    // Autosave starts only here, after a successful load, and works on this model.
                    autoSaveViewModel = ViewModel;
                    BeginAutoSave();
                }
                else
                {
                    BusyIndicator.IsBusy = false;
                    MessageBox.Show("There was an error loading the matches.", "Error loading matches", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
                // Clears the autosave flag so that no autosave loop keeps running after a failure
                // here.
                autoSaveActive = false;
            }
        }

        /// <summary>
        /// Cancels both the matcher and the current model.
        /// </summary>
        private void loadDataWorker_Canceled()
        {
            recordMatcher.CancelLoad();
            ViewModel.CancelLoad();
        }




        private void BeginAutoSave()
        {
            // No completed callback is given; the worker ends when its loop sees autoSaveActive
            // false.
            autoSaveWorker = new WorkerProcess(autoSaveWorker_Initialize, autoSaveWorker_DoWork, null, autoSaveWorker_Canceled);
            this.Unloaded += autoSaveWorker.GetCancelHandler();
            autoSaveWorker.Run();
        }

        private void autoSaveWorker_Initialize()
        {
            // Set before DoWork runs its loop, which tests this flag.
            autoSaveActive = true;
        }

        private void autoSaveWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            // Each pass saves, then waits 15 seconds plus ten times the time the save took. For
            // example, a 200 ms save gives a 17,000 ms sleep. The flag is tested only after the
            // sleep, so a stop takes effect at the next check.
            while (autoSaveActive)
            {
                stopwatch.Start();
                SaveMatchSelections(autoSaveViewModel);
                stopwatch.Stop();
                Thread.Sleep(15000 + (Convert.ToInt32(stopwatch.ElapsedMilliseconds * 10)));
                stopwatch.Reset();
            }
        }

        private void autoSaveWorker_Canceled()
        {
            autoSaveActive = false;
        }





        /// <summary>
        /// The prompt reuses the header text in lower case, for example "students with a single
        /// match". Lists of more than 1000 items are confirmed on a worker behind the busy
        /// indicator; smaller lists are confirmed inline under a wait cursor.
        /// </summary>
        private void ConfirmAllMatches(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(string.Format("Are you sure you want to confirm all your {0}?", MatchHeader.Text.ToLower()), "Confirm matches", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                var count = ViewModel.CurrentMatchListCount;

                if (count > 0)
                {
                    HandleMatchListChanges(() =>
                    {
                        if (count > 1000)
                        {
                            confirmAllMatchesWorker = new WorkerProcess(confirmAllMatchesWorker_Initialize, confirmAllMatchesWorker_DoWork, confirmAllMatchesWorker_Completed, confirmAllMatchesWorker_Canceled);
                            this.Unloaded += confirmAllMatchesWorker.GetCancelHandler();
                            confirmAllMatchesWorker.Run();
                        }
                        else
                        {
                            // The previous override cursor is saved and then restored once the
                            // inline confirmation returns.
                            var cursor = Mouse.OverrideCursor;
                            Mouse.OverrideCursor = Cursors.Wait;
                            var exceptions = ViewModel.ConfirmAllMatches();
                            Mouse.OverrideCursor = cursor;
                            // ConfirmAllMatches returns the conflicts it found; they are passed as
                            // the params array.
                            if (exceptions.Count > 0) HandleMatchExceptions(exceptions.ToArray());
                        }
                    });
                }
            }
        }

        private void confirmAllMatchesWorker_Initialize()
        {
            // Hides the data and save panels so the list cannot be changed while the worker
            // confirms.
            DataPanel.Visibility = Visibility.Collapsed;
            FloatingSave.Visibility = Visibility.Collapsed;
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Confirming matches.";
        }

        private void confirmAllMatchesWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Progress is hooked only for the duration of the call. If the call throws, Result
                // stays null and the completed handler shows nothing.
                ViewModel.OnLoadProgress += confirmAllMatchesWorker_OnProgress;
                e.Result = ViewModel.ConfirmAllMatches();
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
            finally
            {
                ViewModel.OnLoadProgress -= confirmAllMatchesWorker_OnProgress;
            }
        }

        void confirmAllMatchesWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                // Every progress report here uses the same format and is posted to the UI thread.
                var busyMessage = string.Format("Confirming matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);

                if (busyMessage != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => { BusyIndicator.BusyContent = busyMessage; }));
                }
            }
        }

        private void confirmAllMatchesWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            BusyIndicator.IsBusy = false;
            DataPanel.Visibility = Visibility.Visible;
            FloatingSave.Visibility = Visibility.Visible;

            // This is the list returned by ViewModel.ConfirmAllMatches, or null when DoWork threw.
            var exceptions = (IList<MatchingException>) e.Result;
            if (exceptions != null && exceptions.Count > 0) HandleMatchExceptions(exceptions.ToArray());
        }

        private void confirmAllMatchesWorker_Canceled()
        {
            ViewModel.CancelLoad();
        }



        /// <summary>
        /// Three overloads: one maps a click index to a mode, one maps a mode back to its index,
        /// and both feed the third, which does the work.
        /// </summary>
        private void HandleMatchButtonClick(MatchCountType countType, int buttonIndex)
        {
            var groupingMode = buttonIndexes[buttonIndex];
            HandleMatchButtonClick(countType, buttonIndex, groupingMode);
        }

        private void HandleMatchButtonClick(MatchCountType countType, GroupingMode groupingMode)
        {
            // Single throws if the mode is missing from buttonIndexes or appears more than once.
            var buttonIndex = buttonIndexes.Single(b => b.Value == groupingMode).Key;
            HandleMatchButtonClick(countType, buttonIndex, groupingMode);
        }

        private void HandleMatchButtonClick(MatchCountType countType, int buttonIndex, GroupingMode groupingMode)
        {
            // Only the group matching countType gets the index; the others receive -1, which
            // clears their selection.
            SingleMatchButton.SetSelected(countType == MatchCountType.SingleMatch ? buttonIndex : -1);
            MultipleMatchButton.SetSelected(countType == MatchCountType.MultipleMatch ? buttonIndex : -1);
            NoMatchButton.SetSelected(countType == MatchCountType.NoMatch ? buttonIndex : -1);
            // For example, SingleMatch with Student gives "students with a single match", which
            // becomes "Students with a single match". NoMatch with Family gives "New family
            // members to add", which is already capitalized.
            var headerText = string.Format(headerTemplates[countType], recordTypeDescriptions[groupingMode]);
            MatchHeader.Text = headerText.First().ToString().ToUpper() + headerText.Substring(1);
            // The ConfirmAll button is hidden for the multiple-match list and shown for the other
            // two.
            ConfirmAll.Visibility = countType == MatchCountType.MultipleMatch ? Visibility.Collapsed : Visibility.Visible;

            // The buttons and header update even while no model is set; the list is switched only
            // once a model exists.
            if (ViewModel != null)
            {
                ViewModel.SetCurrentMatchList(countType, groupingMode);
            }
        }




        /// <summary>
        /// Takes the first newly selected row, converted from MatchListItem to SummaryItem. A
        /// deselection passes null to the model and collapses CompareGrid.
        /// </summary>
        public void SelectRow(object sender, SelectionChangedEventArgs e)
        {
            var item = (e.AddedItems.Count > 0) ? (SummaryItem) (MatchListItem) e.AddedItems[0] : null;
            ViewModel.SelectSummary(item);

            UpdateMatchComparisonPanel();

            CompareGrid.Visibility = item != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs an action that may change or refilter the list, then picks a row to select. It
        /// reselects the same item if it is still listed, moving one row down when forceIncrement
        /// is set. Otherwise it selects the row after the closest surviving item that was above the
        /// old selection.
        /// </summary>
        public void HandleMatchListChanges(Action action, bool forceIncrement = false)
        {
            var item = (SummaryItem)(MatchListItem)MatchList.SelectedItem;
            var index = MatchList.SelectedIndex;
            // These are the items above the old selection. With nothing selected, the index is -1
            // and the list is empty.
            var originalList = MatchList.Items.Cast<MatchListItem>().Where((q, i) => i < index).Select(q => (SummaryItem)q).ToList();

            action();

            // If the list is now empty, the selection is left untouched.
            if (MatchList.Items.Count > 0)
            {
                var items = MatchList.Items.Cast<MatchListItem>().Select(q => (SummaryItem)q).ToList();

                if (items.Contains(item))
                {
                    MatchList.SelectedIndex = items.IndexOf(item);

                    // With forceIncrement set, the selection moves to the next row unless the item
                    // still has unfulfilled dependencies. Math.Min keeps the last row selected, so
                    // in a 10-row list the row at index 9 stays at 9.
                    if (forceIncrement && !item.HasUnfulfilledDependencies)
                    {
                        MatchList.SelectedIndex = Math.Min(MatchList.SelectedIndex + 1, MatchList.Items.Count - 1);
                    }
                }
                else
                {
                    // Example: the item at index 5 is gone and rows 0 to 4 remain. The last
                    // surviving earlier item is at index 4, so index 5, the row that followed, is
                    // selected. If none survive, the first row is selected.
                    var originalItem = items.Where(q => originalList.Contains(q)).LastOrDefault();
                    if (originalItem != null)
                    {
                        MatchList.SelectedIndex = Math.Min(items.IndexOf(originalItem) + 1, items.Count - 1);
                    }
                    else
                    {
                        MatchList.SelectedIndex = 0;
                    }
                }
            }
        }

        private void MatchListSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var textBox = (TextBox) sender;
            // Every text change reapplies the search through HandleMatchListChanges.
            HandleMatchListChanges(() => ViewModel.SearchValue = textBox.Text);
        }

        private void MatchFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the change while MatchList is still null, as it is before InitializeComponent
            // has connected it.
            if (MatchList != null)
            {
                // The combo box items are filter-type and label pairs; only the Key reaches the
                // model.
                HandleMatchListChanges(() => ViewModel.MatchFilterType = ((KeyValuePair<MatchFilterType, string>)((ComboBox)sender).SelectedItem).Key);
            }
        }





        void UpdateMatchComparisonPanel()
        {
            if (MatchComparisonPanel != null) 
            {
                // Passes the panel the current summary, its match options, whether it is confirmed
                // and its saved selection.
                MatchComparisonPanel.Update(ViewModel, ViewModel.SelectedSummary, ViewModel.SelectedMatchOptions, ViewModel.IsConfirmed(ViewModel.SelectedSummary), ViewModel.GetSelection(ViewModel.SelectedSummary));
            }
        }

        private void ConfirmMatch(object sender, RoutedEventArgs e)
        {
            try
            {
                // The argument is true when the panel has no match selected. forceIncrement moves
                // the selection to the next row after a confirm. A MatchingException escapes
                // HandleMatchListChanges before any reselection, and HandleMatchExceptions then
                // adjusts the list itself.
                HandleMatchListChanges(() => ViewModel.ConfirmCurrentMatch(!MatchComparisonPanel.IsMatchSelected), true);
            }
            catch (MatchingException ex)
            {
                HandleMatchExceptions(ex);
            }
        }

        private void DeclineMatch(object sender, RoutedEventArgs e)
        {
            HandleMatchListChanges(delegate
                {
                    // If DeclineCurrentMatch returns true, the panel is refreshed. Otherwise the
                    // panel's search display is toggled, and its new state is stored on the model.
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
            Toast.Visibility = Visibility.Collapsed;
        }

        private void MatchLater(object sender, RoutedEventArgs e)
        {
            ViewModel.MatchLater();
        }

        /// <summary>
        /// Switches to the item's list, resets the filter to All and searches by first and last
        /// name; setting the search text raises MatchListSearchTextChanged, which filters the list.
        /// The item is then selected by its position in the filtered list, and -1, which clears the
        /// selection, is used if it is absent.
        /// </summary>
        void GoToDependencyMatch(SummaryItem item)
        {
            // Both nullable properties must have values, or .Value throws.
            HandleMatchButtonClick(item.MatchCountType.Value, item.GroupingMode.Value);
            MatchFilter.SelectedValue = MatchFilterType.All;
            Keyboard.Focus(MatchSearch);
            MatchSearch.Text = string.Format("{0} {1}", item.FirstName, item.LastName);

            var items = MatchList.Items.Cast<MatchListItem>().Select(q => (SummaryItem)q).ToList();
            MatchList.SelectedIndex = items.IndexOf(item);
        }





        private void ComparisonModeChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // The checked radio fires while InitializeComponent runs, before there is a view model;
            // loadDataWorker_Completed gives the loaded model the mode of the checked radio.
            if (ViewModel != null)
            {
                // A checked summary radio means only differing data is compared; otherwise all
                // data is shown.
                ViewModel.MatchComparisonMode = SummaryMode.IsChecked == true ? MatchComparisonMethod.DifferentData : MatchComparisonMethod.AllData;
            }
            UpdateMatchComparisonPanel();
        }





        /// <summary>
        /// Shows the confirmation totals in a borderless modal window while a ModalWindow adorner
        /// covers this view's content. Only a true dialog result goes on to save, hand over the
        /// confirmations and start processing.
        /// </summary>
        private void ProcessMatches(object sender, RoutedEventArgs e)
        {
            var totals = ViewModel.ConfirmationNumbers();

            var contentElement = Content as UIElement;
            var layer = AdornerLayer.GetAdornerLayer(contentElement);
            var adorner = new ModalWindow(contentElement);
            layer.Add(adorner);

            // ShowDialog blocks until the window closes and returns a nullable bool.
            var result = new Window
                {
                    Content = new MatchConfirmationView(totals),
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInTaskbar = false
                }.ShowDialog();

            layer.Remove(adorner);

            if (result.HasValue && result.Value)
            {
                // Autosave is stopped first. The lock in SaveMatchSelections keeps this final save
                // from overlapping an autosave that is already writing.
                autoSaveActive = false;
                SaveMatchSelections(ViewModel);
                IntegrationManager.LoadFromConfirmedMatches(ViewModel.MatchConfirmations);
                ProcessRecords();
            }
        }

        /// <summary>
        /// Called from both the autosave worker and ProcessMatches, so the body runs under
        /// autoSaveLock. A failed save is logged and also stops autosave.
        /// </summary>
        private void SaveMatchSelections(MatchRecordsViewModel viewModel)
        {
            lock (autoSaveLock)
            {
                try
                {
                    var section = PluginMain.MatchSelections;
                    section.SelectionList = viewModel.MatchSelections;
                    section.Save(PluginMain.SessionContext);
                }
                catch (Exception ex)
                {
                    CommonLog.LogEvent(ex);
                    autoSaveActive = false;
                }
            }
        }

        /// <summary>
        /// Saves only the unconfirmed counts and marks them as fresh. The record list is saved by
        /// SaveUnconfirmedRecords after processing.
        /// </summary>
        private static void SaveUnconfirmedTotals(MatchRecordsViewModel viewModel)
        {
            try
            {
                var unconfirmed = PluginMain.UnconfirmedRecords;
                unconfirmed.SingleMatches = viewModel.UnconfirmedSingleMatchCount;
                unconfirmed.MultipleMatches = viewModel.UnconfirmedMultipleMatchCount;
                unconfirmed.NoMatches = viewModel.UnconfirmedNoMatchCount;
                unconfirmed.LastRefreshedDate = DateTime.Now;
                unconfirmed.NeedsRefresh = false;
                unconfirmed.Save(PluginMain.SessionContext);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        /// <summary>
        /// Stores the unconfirmed record list along with the counts; NeedsRefresh is not changed
        /// here.
        /// </summary>
        private static void SaveUnconfirmedRecords(MatchRecordsViewModel viewModel)
        {
            try
            {
                var unconfirmed = PluginMain.UnconfirmedRecords;
                unconfirmed.RecordList = viewModel.UnconfirmedRecords;
                unconfirmed.SingleMatches = viewModel.UnconfirmedSingleMatchCount;
                unconfirmed.MultipleMatches = viewModel.UnconfirmedMultipleMatchCount;
                unconfirmed.NoMatches = viewModel.UnconfirmedNoMatchCount;
                unconfirmed.LastRefreshedDate = DateTime.Now;
                unconfirmed.Save(PluginMain.SessionContext);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        /// <summary>
        /// Builds one message for all the conflicts, unconfirms each conflicting RERecord inside
        /// HandleMatchListChanges so the selection is kept sensible, and then shows the message.
        /// </summary>
        private void HandleMatchExceptions(params MatchingException[] exceptions)
        {
            string message = null, caption = null;
            // A single exception that is not a DuplicateMatchException is reported as an
            // already-linked record, with its name and ID.
            if (exceptions.Length == 1)
            {
                if (exceptions.First() is DuplicateMatchException)
                {
                    message = GetDuplicateMatchExceptionMessage((DuplicateMatchException)exceptions.First());
                    caption = "Conflicted Match";
                }
                else
                {
                    message = string.Format("Oops! This Raiser's Edge record is already linked: {0} {1}.", exceptions.First().RERecord.Name, exceptions.First().RERecord.ID);
                    caption = "Record Already Linked";
                }
            }
            else if (!exceptions.Any(e => e is DuplicateMatchException))
            {
                // Reached when there are zero exceptions or more than one and none is a duplicate;
                // an empty array adds this message but unconfirms nothing.
                message = "Oops!  There are some people who are matched to records that are linked to another person.  Please review the list of unconfirmed matches.";
                caption = "Conflicted Matches";
            }
            else if (!exceptions.Any(e => e is AlreadyLinkedException))
            {
                // Every exception here is a duplicate; they are grouped by the ID of the record
                // that received several matches.
                var summaries = exceptions.GroupBy(q => q.RERecord.ID);
                if (summaries.Count() > 1)
                {
                    message = string.Format("Oops!  There were {0:N0} people who had more than one record matched to them.  Please review the list of unconfirmed matches to make sure each has only one match.", summaries.Count());
                    caption = "Conflicted Matches";
                }
                else
                {
                    var summaryItem = exceptions[0].RERecord;
                    // With one group, that record got the exception count plus one matches. For
                    // example, 3 exceptions on one record gives "You've matched 3 different
                    // people".
                    message = string.Format("Oops!  You've matched {0:N0} different people to {1}.\n\nPlease review your matches to make sure {2} only {3} one match.", exceptions.Length + 1, FormatRecordForErrorMessage(summaryItem, true), pronounLookup[summaryItem.Gender].Item1, pronounLookup[summaryItem.Gender].Item2);
                    caption = "Conflicted Matches";
                }
            }
            else
            {
                // Reached when the exceptions include both duplicates and already-linked records.
                message = "Oops!  There are some people who are matched to records that are linked to another person and some people who had more than one record matched to them.  Please review the list of unconfirmed matches.";
                caption = "Conflicted Matches";
            }

            HandleMatchListChanges(() =>
            {
                foreach (var exception in exceptions)
                {
                    ViewModel.UnconfirmMatch(exception.RERecord);
                }
            });
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Names the earlier and the current record matched to the same RERecord and picks the
        /// pronoun from the RERecord's gender.
        /// </summary>
        private static string GetDuplicateMatchExceptionMessage(DuplicateMatchException ex)
        {
            var priorWHItem = ex.PriorWHRecord;
            var currentWHItem = ex.CurrentWHRecord;
            var reItem = ex.RERecord;
            return string.Format("Oops!  You've matched both {0} and {1} to {2}.\n\nPlease review your matches to make sure {3} only {4} one match.", FormatRecordForErrorMessage(priorWHItem, false), FormatRecordForErrorMessage(currentWHItem, false), FormatRecordForErrorMessage(reItem, true), pronounLookup[reItem.Gender].Item1, pronounLookup[reItem.Gender].Item2);
        }

        /// <summary>
        /// Returns the name, followed by a parenthetical with a system label chosen by isRERecord
        /// and the LookupID. When LookupID is null or empty, the name alone is returned.
        /// </summary>
        private static string FormatRecordForErrorMessage(SummaryItem summaryItem, bool isRERecord)
        {
            return string.Format("{0}{1}", summaryItem.Name, (!string.IsNullOrEmpty(summaryItem.LookupID) ? string.Format(" ({0} {1})", isRERecord ? "Raiser's Edge" : "the \"on\" products", summaryItem.LookupID) : ""));
        }


        /// <summary>
        /// Scrolls the outer viewer by a third of the wheel delta, using integer division. A
        /// standard notch of 120 moves the offset by 40; a positive delta, from a wheel turned away
        /// from the user, scrolls up.
        /// </summary>
        private void ChildElement_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - (e.Delta / 3));
        }

        private void ProcessRecords()
        {
            // Like the other workers, cancelling happens on Unloaded.
            processRecordsWorker = new WorkerProcess(processRecordsWorker_Initialize, processRecordsWorker_DoWork, processRecordsWorker_Completed, processRecordsWorker_Canceled);
            this.Unloaded += processRecordsWorker.GetCancelHandler();
            processRecordsWorker.Run();
        }

        private void processRecordsWorker_Initialize()
        {
            DataPanel.Visibility = Visibility.Collapsed;
            FloatingSave.Visibility = Visibility.Collapsed;
            // The ProcessingMatches flag is saved before processing starts. Only the success path
            // of processRecordsWorker_Completed sets it back to false.
            PluginMain.MatchSelections.ProcessingMatches = true; 
            PluginMain.MatchSelections.Save(PluginMain.SessionContext);
            BusyIndicator.IsBusy = true;
        }

        private void processRecordsWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Errors returned by ProcessRecords are gathered into _errorMessage. A thrown
            // exception is put in e.Result instead, which processRecordsWorker_Completed checks
            // first.
            IList<Exception> errors = null;
            try
            {
                IntegrationManager.OnProgress += processRecordsWorker_OnProgress;
                errors = IntegrationManager.ProcessRecords(false);
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
                e.Result = ex;
            }
            finally
            {
                IntegrationManager.OnProgress -= processRecordsWorker_OnProgress;
            }

            if (errors != null && errors.Count > 0)
            {
                var sb = new StringBuilder(100);
                // For example, two errors give a "2 error(s)" line followed by one line per error
                // message.
                sb.AppendLine(string.Format("{0} error(s)", errors.Count));
                foreach (var error in errors)
                {
                    sb.AppendLine(error.Message);
                }
                _errorMessage = sb.ToString();
            }
            else
            {
                _errorMessage = null;
            }
        }

        void processRecordsWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                string busyMessage = null;
                switch (args.Phase)
                {
                    // The school-information phase reports no counts, so it shows a fixed message.
                    case IntegrationPhase.LoadingSchoolInfo:
                        busyMessage = string.Format("Loading school information");
                        break;
                    case IntegrationPhase.SavingRecords:
                        busyMessage = string.Format("Adding and updating records based on your matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                    case IntegrationPhase.SavingRelationships:
                        busyMessage = string.Format("Adding and updating relationships based on your matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description);
                        break;
                  case IntegrationPhase.UpdatingRelationshipAddresses:
                        busyMessage = string.Format("Updating relationship addresses{0}({1:N0} of {2:N0})", Environment.NewLine, args.Index, args.TotalCount);
                        break;
                    // The link-saving and history phases set no message, so the busy text stays
                    // unchanged during them.
                    case IntegrationPhase.SaveTorbeRaLinks:
                        break;
                    case IntegrationPhase.SavingHistory:
                        break;
                }

                if (busyMessage != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => { BusyIndicator.BusyContent = busyMessage; }));
                }
            }
        }

        private void processRecordsWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // After a thrown exception the panels are restored and an error is shown. Nothing is
            // saved and the page does not change.
            if (e.Result is Exception)
            {
                BusyIndicator.IsBusy = false;
                DataPanel.Visibility = Visibility.Visible;
                FloatingSave.Visibility = Visibility.Visible;
                MessageBox.Show("There was an error processing the matches.", "Error processing matches", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Saves the records still unconfirmed after processing. The selections computed below
            // are judged against this saved list.
            SaveUnconfirmedRecords(ViewModel);

            if (!string.IsNullOrEmpty(_errorMessage))
            {
                System.Windows.Forms.MessageBox.Show(_errorMessage);
            }

            // Only when the stage was Matching is the integration's LastSyncDate copied. Every
            // successful run moves the stage to SetupComplete.
            var initialProcessing = PluginMain.ConnectionSettings.ConfigurationStage == BelraNor.Settings.ConfigurationStage.Matching;
            if (initialProcessing)
            {
                PluginMain.ConnectionSettings.LastSyncDate = IntegrationManager.LastSyncDate;
            }
            PluginMain.ConnectionSettings.ConfigurationStage = BelraNor.Settings.ConfigurationStage.SetupComplete;
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);

            // A selection counts as processed unless its TorbeRaID is still among the unconfirmed
            // records. Example: 10 selections with 2 still unconfirmed gives 8 processed. The 8
            // are logged and removed from the selection list, and the 2 remain.
            var actuallyProcessed = PluginMain.MatchSelections.SelectionList.Where(m => !PluginMain.UnconfirmedRecords.RecordList.Any(u => u.TorbeRaID == m.TorbeRaID)).ToList();

            // The processed selections are logged as one group stamped with the current UTC time.
            PluginMain.ProcessedMatches.MatchGroupList.Add(new ProcessedMatchGroup() { ProcessedTime = DateTime.UtcNow, MatchList = actuallyProcessed });
            PluginMain.ProcessedMatches.Save(PluginMain.SessionContext);
            PluginMain.MatchSelections.ProcessingMatches = false; 
            // Removes the processed selections from the list by matching TorbeRaID, then saves it
            // with the processing flag cleared.
            PluginMain.MatchSelections.SelectionList.RemoveAll(m => actuallyProcessed.Any(a => a.TorbeRaID == m.TorbeRaID));
            PluginMain.MatchSelections.Save(PluginMain.SessionContext);

            // Opens the review page and tells it whether this was the first processing run.
            host.LoadPage(new ReviewChangesView(host, initialProcessing));
        }

        private void processRecordsWorker_Canceled()
        {
            // Cancelling asks IntegrationManager to stop processing.
            IntegrationManager.CancelProcessing();
        }
    }
}
