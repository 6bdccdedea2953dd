/*
 * Code-behind for a WPF review screen. It loads pending record changes into a
 * ReviewChangesViewModel on a background worker, then fills the grids, counters, duplicate
 * warnings and matching metrics from that model. The user can slide detail panels in and out, open
 * a saved change set in a history panel, and open a matching panel to link a new record to an
 * existing one or keep it as new. Each choice is saved in PluginMain.NewRecordMatches. On Process,
 * a second worker runs IntegrationManager.ProcessRecords and then reloads everything through
 * LoadData. The Loaded handler starts the flow, optionally after a business-processing dialog;
 * both workers report progress through the same handler, and errorMessage carries errors from a
 * worker to its completion callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using BelraNor.Shell.Controls;
using BelraNor.Shell.Matching;
using BelraNor.Shell.InitialReview;
using System.Windows.Documents;

namespace BelraNor.Shell.ReviewChanges
{
	public partial class ReviewChangesView : UserControl
	{
		#region Fields
		/// <summary>
		/// Static so the style metadata override runs only once per process; WPF throws if
		/// OverrideMetadata is called a second time for the same type, which would happen when a
		/// second instance of this view is built.
		/// </summary>
		private static bool MetadataLoaded = false;

		/// <summary>
		/// Used for page navigation and passed to QAQuickBar and to the views this one opens.
		/// </summary>
		private WPFHost host;
		/// <summary>
		/// Written inside the worker DoWork methods and read in their completion callbacks; null or
		/// empty means nothing to show.
		/// </summary>
		private string errorMessage;
		/// <summary>
		/// True only when ProcessRecords threw; errors returned in its list leave it false.
		/// </summary>
		private bool processingFailed;
		/// <summary>
		/// displayedPanel is the pullout panel currently shown. targetPanel is non-null only while
		/// an animation is moving toward a panel, and ShowPanel uses that to ignore clicks
		/// mid-animation.
		/// </summary>
		private StackPanel displayedPanel;
		private StackPanel targetPanel;
		private Storyboard showPanelStoryboard;
		private Storyboard hidePanelStoryboard;

		/// <summary>
		/// Pairs of storyboards for the history and matching overlays. Each show collapses
		/// MainPanel when it completes, and each hide collapses its own overlay when it completes.
		/// </summary>
		private Storyboard showHistoryStoryboard;
		private Storyboard hideHistoryStoryboard;
		private Storyboard showMatchingStoryboard;
		private Storyboard hideMatchingStoryboard;

		private ReviewChangesViewModel _viewModel;
		#endregion

		#region "Construction / Destruction"
		/// <summary>
		/// initialProcessing only decides whether the congratulations message starts visible.
		/// </summary>
		public ReviewChangesView( WPFHost host, bool initialProcessing = false )
		{
			this.host = host;
			// Hooked before InitializeComponent; the handler detaches itself in Load so the data
			// load runs only once, even if the control is loaded again.
			this.Loaded += new RoutedEventHandler( MainWindow_Loaded );

			this.InitializeComponent();
			QAQuickBar.Initialize( host );

			if ( !MetadataLoaded )
			{
				// The default style is the resource keyed by this type, so it must be resolvable
				// through FindResource at this point or construction fails.
				FrameworkElement.StyleProperty.OverrideMetadata(
				typeof( ReviewChangesView ),
				new FrameworkPropertyMetadata { DefaultValue = FindResource( typeof( ReviewChangesView ) ) } );

				MetadataLoaded = true;
			}

			showPanelStoryboard = ( Storyboard )this.FindResource( "ShowPulloutPanel" );
			// When a show animation finishes, the panel it was moving toward becomes the displayed
			// panel and the pending target is cleared, which unblocks ShowPanel.
			showPanelStoryboard.Completed += ( object e, EventArgs a ) =>
			{
				this.displayedPanel = this.targetPanel;
				this.targetPanel = null;
			};

			hidePanelStoryboard = ( Storyboard )this.FindResource( "HidePulloutPanel" );
			// This handler assumes displayedPanel was set, which SyncPulloutPanel guarantees by
			// starting the hide only when it is non-null.
			hidePanelStoryboard.Completed += ( object e, EventArgs a ) =>
			{
				// When the panel is animated out of screen, then we actually collapse it and display whatever was that we wished to display afterwards.
				this.displayedPanel.Visibility = Visibility.Collapsed;
				this.displayedPanel = null;
				if ( this.targetPanel != null )
				{
					this.targetPanel.Visibility = Visibility.Visible;
					// Calling SyncPulloutPanel again here finds no displayed panel, so it takes
					// its show branch for the pending target.
					this.SyncPulloutPanel( this.targetPanel );
				}
			};

			this.showHistoryStoryboard = ( Storyboard )this.FindResource( "ShowHistory" );
			this.showHistoryStoryboard.Completed += ( object e, EventArgs a ) =>
			{
				this.MainPanel.Visibility = Visibility.Collapsed;
			};

			this.hideHistoryStoryboard = ( Storyboard )this.FindResource( "HideHistory" );
			this.hideHistoryStoryboard.Completed += ( object e, EventArgs a ) =>
			{
				this.HistoryPanel.Visibility = Visibility.Collapsed;
			};

			this.showMatchingStoryboard = ( Storyboard )this.FindResource( "ShowMatching" );
			this.showMatchingStoryboard.Completed += ( object sender, EventArgs e ) =>
			{
				this.MainPanel.Visibility = Visibility.Collapsed;
			};
			this.hideMatchingStoryboard = ( Storyboard )this.FindResource( "HideMatching" );
			this.hideMatchingStoryboard.Completed += ( object e, EventArgs a ) =>
			{
				this.MatchPanel.Visibility = Visibility.Collapsed;
			};

			// Both a user-picked match and an explicit match found by the comparison panel lead to
			// the same header and selection update.
			this.MatchComparisonPanel.OnMatchSelected += this.MatchSelected;
			this.MatchComparisonPanel.OnExplicitMatchFound += this.MatchSelected;

			// All detail panels start collapsed. DataPanel appears after a successful load, and
			// the pullout panels appear only through SyncPulloutPanel.
			this.DataPanel.Visibility = Visibility.Collapsed;
			this.StudentsAddedPanel.Visibility = Visibility.Collapsed;
			this.FamilyMembersAddedPanel.Visibility = Visibility.Collapsed;
			this.FacultyStaffAlumniAddedPanel.Visibility = Visibility.Collapsed;
			this.UpdatesPanel.Visibility = Visibility.Collapsed;
			this.RecentPastStudentsPanel.Visibility = Visibility.Collapsed;
			this.RecentAlumniPanel.Visibility = Visibility.Collapsed;

			this.CongratulationsMessage.Visibility = initialProcessing ? Visibility.Visible : Visibility.Collapsed;
		}
		#endregion

		#region "Properties"
		/// <summary>
		/// The getter lazily adopts DataContext when no model was set directly. The setter keeps
		/// DataContext and the field in step, so bindings and code see the same model; setting null
		/// clears both.
		/// </summary>
		public ReviewChangesViewModel ViewModel
		{
			get
			{
				if ( this._viewModel == null && this.DataContext != null )
				{
					this._viewModel = ( ReviewChangesViewModel )this.DataContext;
				}

				return this._viewModel;
			}
			set
			{
				this.DataContext = value;
				this._viewModel = value;
			}
		}

		#endregion

		#region "Events"
		#region "Page handlers"
		/// <summary>
		/// When the business-processing dialog is shown, loading is deferred until that dialog
		/// closes, so data is never loaded while it is open.
		/// </summary>
		private void MainWindow_Loaded( object sender, RoutedEventArgs e )
		{
			if ( !CheckBusinessProcessingOption() )
			{
				Load();
			}
		}

		/// <summary>
		/// A fresh empty model is assigned first so ViewModel is non-null while the worker runs;
		/// the loaded model replaces it in loadDataWorker_Completed.
		/// </summary>
		private void Load()
		{
			this.ViewModel = new ReviewChangesViewModel();
			this.LoadData();
			this.Loaded -= new RoutedEventHandler( MainWindow_Loaded );
		}

		private bool CheckBusinessProcessingOption()
		{
			// The dialog is shown only when legacy processing is in use and it has not been shown
			// yet. Returning true tells the caller to skip the immediate Load.
			if ( !IntegrationManager.BusinessProcessingOptionShown && IntegrationManager.UseLegacyBusinessProcessing )
			{
				var root = this.Content as UIElement;
				var window = new ModalWindow( root );
				window.Show( new BusinessProcessingOptionView( window ) );
				window.OnFormClose += this.BusinessProcessingOptionFormClosed;
				return true;
			}

			return false;
		}

		private void BusinessProcessingOptionFormClosed( object sender, EventArgs e )
		{
			this.Load();
		}
		#endregion

		#region "Data Grid Event Handlers"
		/// <summary>
		/// Scrolls the outer scroll viewer instead of the grid. Delta is positive when the wheel
		/// rolls away, so a notch of 120 becomes 120 / 3 = 40 with integer division and moves the
		/// view up by 40.
		/// </summary>
		private void DataGrid_PreviewMouseWheel( object sender, MouseWheelEventArgs e )
		{
			MainScrollViewer.ScrollToVerticalOffset( MainScrollViewer.VerticalOffset - e.Delta / 3 );
		}
		#endregion

		#region "Load data flows and event handlers"
		private WorkerProcess loadDataWorker;
		/// <summary>
		/// A new worker is created on every call, and each one adds its own cancel handler to
		/// Unloaded. This method runs again after each processing run.
		/// </summary>
		private void LoadData()
		{
			loadDataWorker = new WorkerProcess(
				initialize: this.loadDataWorker_Initialize,
				work: this.loadDataWorker_DoWork,
				complete: this.loadDataWorker_Completed,
				cancel: this.loadDataWorker_Canceled
			);
			this.Unloaded += loadDataWorker.GetCancelHandler();
			loadDataWorker.Run();
		}

		private void loadDataWorker_Initialize()
		{
			// The cache is cleared before loading so the model is built from fresh data, and the
			// old errorMessage is cleared so a previous failure is not shown again.
			IntegrationManager.ClearCache();
			this.errorMessage = null;
			this.BusyIndicator.IsBusy = true;
		}

		/// <summary>
		/// Runs as the worker's DoWork. If vm.Load throws, e.Result stays unset, so the completion
		/// callback gets null and shows errorMessage instead of binding a model.
		/// </summary>
		private void loadDataWorker_DoWork( object sender, DoWorkEventArgs e )
		{
			try
			{
				// The progress handler is attached only for the duration of the load; the finally
				// block detaches it even on failure, so progress events after the load do not
				// update the busy text.
				IntegrationManager.OnProgress += this.loadDataWorker_OnProgress;

				var vm = new ReviewChangesViewModel();
				vm.Load();

				e.Result = vm;
			}
			catch ( Exception ex )
			{
				CommonLog.LogEvent( ex );
				this.errorMessage = ex.Message;
			}
			finally
			{
				IntegrationManager.OnProgress -= this.loadDataWorker_OnProgress;
			}
		}

		/// <summary>
		/// Shared by the load and processing workers. Each phase maps to a busy message, and phases
		/// not listed leave busyContent null so the current text stays. For example,
		/// MatchingRecords with Index 3, TotalCount 1200 and Description "x" gives a second line
		/// "(3 of 1,200 : x)" under an English culture.
		/// </summary>
		private void loadDataWorker_OnProgress( object sender, IntegrationManagerProgressEventArgs args )
		{
			if ( args != null )
			{
				string busyContent = null;
				switch ( args.Phase )
				{
					case IntegrationPhase.DownloadingTorbeRaData:
						// A zero total means the download size is not known yet, so no count is
						// shown.
						if ( args.TotalCount == 0 )
						{
							busyContent = "Just looking for all the changes to process from the \"on\" products!";
						}
						else
						{
							busyContent = string.Format( "Just looking for all the changes to process from the \"on\" products!{0}{0}Downloading the \"on\" products data.{0}({1:N0} of {2:N0})", Environment.NewLine, args.Index, args.TotalCount );
						}
						break;
					case IntegrationPhase.MatchingRecords:
						busyContent = string.Format( "Matching the changes to the appropriate records{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
					case IntegrationPhase.LoadingDifferences:
						busyContent = string.Format( "Looking for differences{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
					case IntegrationPhase.LoadingDifferences_RecentAlumni:
						busyContent = string.Format( "Looking for recent alumni{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
					case IntegrationPhase.LoadingDifferences_RecentPastStudents:
						busyContent = string.Format( "Looking for recently withdrawn students{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
					case IntegrationPhase.SavingRecords:
						busyContent = string.Format( "Adding and updating records based on the \"on\" products changes{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
					case IntegrationPhase.SavingHistory:
						busyContent = string.Format( "Saving history{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
					case IntegrationPhase.LoadingSchoolInfo:
						busyContent = string.Format( "Loading school information" );
						break;
					case IntegrationPhase.LoadingHistory:
						busyContent = string.Format( "Loading previous updates" );
						break;
					case IntegrationPhase.UpdatingRelationshipAddresses:
						busyContent = string.Format( "Updating relationship addresses{0}({1:N0} of {2:N0})", Environment.NewLine, args.Index, args.TotalCount );
						break;
					case IntegrationPhase.SavingRelationships:
						busyContent = string.Format( "Adding and updating relationships based on your matches{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
					case IntegrationPhase.MatchingNewRecords:
						busyContent = string.Format( "Finding potential matches for new records{0}({1:N0} of {2:N0} : {3})", Environment.NewLine, args.Index, args.TotalCount, args.Description );
						break;
				}

				if ( busyContent != null )
				{
					// Events can arrive from the worker thread, so the update is queued on the
					// control's dispatcher instead of touching BusyIndicator directly.
					this.Dispatcher.BeginInvoke( new Action( () => { this.BusyIndicator.BusyContent = busyContent; } ) );
				}
			}
		}

		private void loadDataWorker_Completed( object sender, RunWorkerCompletedEventArgs e )
		{
			// A null result from a failed load also clears DataContext through the ViewModel
			// setter.
			this.ViewModel = ( ReviewChangesViewModel )e.Result;

			if ( this.ViewModel != null )
			{
				this.DataPanel.Visibility = Visibility.Visible;
				this.BusyIndicator.IsBusy = false;

				this.UpdateProcessButtonVisibility( this.ViewModel );

				// Passing null closes any open pullout panel so a reload starts with none shown.
				this.SyncPulloutPanel( null );
				this.RefreshLists();
				this.RefreshMatching();
				// This is where the Process button is enabled again after processing, because the
				// processing completion always ends in LoadData.
				this.ProcessButton.IsEnabled = true;

				if ( PluginMain.ConnectionSettings.LastSyncDate != null )
				{
					// The nullable value is unboxed and shown with the "g" format, the culture's
					// short date and short time.
					this.LastProcessedDate.Text = ( ( DateTimeOffset )PluginMain.ConnectionSettings.LastSyncDate ).ToString( "g" );
					this.LastProcessedDate.Visibility = Visibility.Visible;
				}
				else
				{
					this.LastProcessedDate.Visibility = Visibility.Collapsed;
				}

				if ( this.ViewModel.UnlinkedSpouseFound )
				{
					MessageBox.Show( "Oops!  We found some additional records that need to be linked.  Please use the matching information to match these records at your earliest convenience.", "Matching candidates found", MessageBoxButton.OK, MessageBoxImage.Exclamation );
				}
			}
			else
			{
				this.BusyIndicator.IsBusy = false;
				if ( !string.IsNullOrEmpty( this.errorMessage ) )
				{
					MessageBox.Show( this.errorMessage );
				}
			}
		}

		private void loadDataWorker_Canceled()
		{
			IntegrationManager.CancelLoad();
		}
		#endregion

		#region "Process Records flows and event handlers"
		private WorkerProcess processRecordsWorker;
		/// <summary>
		/// The confirmation is asked only when a duplicate warning label is visible. Those labels
		/// are set in RefreshLists from records that still have candidate matches, and the dialog
		/// defaults to No.
		/// </summary>
		private void ProcessRecords( object sender, RoutedEventArgs e )
		{
			bool shouldContinue = false;

			if ( this.StudentsAddedWarning.Visibility == Visibility.Visible ||
				this.FamilyMembersAddedWarning.Visibility == Visibility.Visible ||
				this.FacultyStaffAlumniAddedWarning.Visibility == Visibility.Visible )
			{
				var result = MessageBox.Show( "There are potential duplicates you have not reviewed. Continuing could create duplicates in the system. Are you sure you want to continue?", "Duplicates found", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No );

				shouldContinue = ( result == MessageBoxResult.Yes );
			}
			else
			{
				shouldContinue = true;
			}

			if ( shouldContinue )
			{
				this.processRecordsWorker = new WorkerProcess(
					initialize: this.processRecordsWorker_Initialize,
					work: this.processRecordsWorker_DoWork,
					complete: this.processRecordsWorker_Completed,
					cancel: this.processRecordsWorker_Canceled
				);
				this.Unloaded += processRecordsWorker.GetCancelHandler();
				processRecordsWorker.Run();
			}
		}

		/// <summary>
		/// The button stays disabled through the processing run and the reload that follows it.
		/// </summary>
		private void processRecordsWorker_Initialize()
		{
			this.ProcessButton.IsEnabled = false;
			this.BusyIndicator.IsBusy = true;
		}

		/// <summary>
		/// The list returned by ProcessRecords counts as errors, but processingFailed is set only
		/// by an exception, so returned errors still let the saved match choices be cleared.
		/// </summary>
		private void processRecordsWorker_DoWork( object sender, DoWorkEventArgs e )
		{
			IList<Exception> errors = null;
			this.processingFailed = false;

			try
			{
				// The load worker's progress handler is reused, so processing phases such as
				// SavingRecords show their messages.
				IntegrationManager.OnProgress += this.loadDataWorker_OnProgress;
 				// If ProcessRecords throws, the exception is logged and reported to the user as
 				// the error message.
 				errors = IntegrationManager.ProcessRecords( removeAdditions: true );
			}
			catch ( Exception ex )
			{
				CommonLog.LogEvent( ex );
				errors = new List<Exception> { ex };
				this.processingFailed = true;
			}
			finally
			{
				IntegrationManager.OnProgress -= this.loadDataWorker_OnProgress;
			}

			// For two errors the message reads "2 error(s)" followed by one line per error
			// message. An empty or null list clears any earlier message.
			if ( errors != null && errors.Count > 0 )
			{
				var sb = new System.Text.StringBuilder( 100 );
				sb.AppendLine( string.Format( "{0} error(s)", errors.Count ) );
				foreach ( Exception ex in errors )
				{
					sb.AppendLine( ex.Message );
				}
				this.errorMessage = sb.ToString();
			}
			else
			{
				this.errorMessage = null;
			}
		}

		private void processRecordsWorker_Completed( object sender, RunWorkerCompletedEventArgs e )
		{
			// The saved match choices are cleared and saved once processing finishes without an
			// exception. They apply only to the batch that was just processed.
			if ( !this.processingFailed )
			{
				PluginMain.NewRecordMatches.SelectionList.Clear();
				PluginMain.NewRecordMatches.Save( PluginMain.SessionContext );
			}

			if ( !string.IsNullOrEmpty( errorMessage ) )
			{
				// This uses the Windows Forms message box, unlike the WPF MessageBox used in the
				// rest of this view.
				var alert = System.Windows.Forms.MessageBox.Show( errorMessage );
			}

			// Reloading rebuilds the model and lists after processing, so records just saved are
			// gone from the review.
			this.LoadData();      
		}

		private void processRecordsWorker_Canceled()
		{
			IntegrationManager.CancelProcessing();
		}
		#endregion

		#region "Helpers"
		/// <summary>
		/// Must run after ViewModel holds a loaded model, because every grid, counter and warning
		/// reads from it.
		/// </summary>
		private void RefreshLists()
		{
			// Refresh the UI Data grids
			this.StudentsAdded.Refresh( this.ViewModel.StudentsAdded );
			this.FamilyMembersAdded.Refresh( this.ViewModel.FamilyMembersAdded );
			this.FacultyStaffAlumniAdded.Refresh( this.ViewModel.FacultyStaffAlumniAdded );
			this.Updates.Refresh( this.ViewModel.Updates );
			this.RecentAlumni.Refresh( this.ViewModel.RecentAlumni );
			this.RecentPastStudents.Refresh( this.ViewModel.RecentPastStudents );
			this.PreviousChangeSetsOverview.Refresh( this.ViewModel.ChangeSets );
			this.PreviousChangeSet.Refresh( this.ViewModel.PreviousChangeSet );

			// Refresh the counters
			this.StudentsAddedCount.SetValue( this.ViewModel.StudentsAdded.Count.ToString("N0") );
			this.FamilyMembersAddedCount.SetValue( this.ViewModel.FamilyMembersAdded.Count.ToString("N0") );
			this.FacultyStaffAlumniAddedCount.SetValue( this.ViewModel.FacultyStaffAlumniAdded.Count.ToString("N0") );
			this.UpdatesCount.SetValue( this.ViewModel.UpdateCount.ToString("N0") );
			this.StudentsWithdrawnCount.SetValue( this.ViewModel.RecentPastStudentsCount.ToString("N0") );
			this.StudentsGraduatedCount.SetValue( this.ViewModel.RecentAlumniCount.ToString("N0") );

			// Refresh the Warning labels
			this.StudentsAddedWarning.Visibility = this.ViewModel.StudentsAdded.Any( q => q.MatchValues.Count > 0 ) ? Visibility.Visible : Visibility.Hidden;
			this.FamilyMembersAddedWarning.Visibility = this.ViewModel.FamilyMembersAdded.Any( q => q.MatchValues.Count > 0 ) ? Visibility.Visible : Visibility.Hidden;
			this.FacultyStaffAlumniAddedWarning.Visibility = this.ViewModel.FacultyStaffAlumniAdded.Any( q => q.MatchValues.Count > 0 ) ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// The matching metrics replace the settings gear key metrics only when there are
		/// unconfirmed records; otherwise the gear metrics show.
		/// </summary>
		private void RefreshMatching()
		{
			var unconfirmedRecords = PluginMain.UnconfirmedRecords;
			if ( unconfirmedRecords.RecordList.Any() )
			{
				this.MatchingPanel.Visibility = Visibility.Visible;
				this.SettingsGearKeyMetrics.Visibility = Visibility.Collapsed;

				this.NeedsRefreshLabel.Visibility = unconfirmedRecords.NeedsRefresh ? Visibility.Visible : Visibility.Collapsed;

				// How many records are linked and no longer awaiting confirmation?
				int WHID = 0;
				this.LinkedRecordsCount.Text = IntegrationManager.RecordConstituencies.Keys
					.Where( delegate( string k ) 
						{ 
							return IntegrationManager.LinkedUsers.TryGetValue( k, out WHID ) && !PluginMain.UnconfirmedRecords.RecordList.Any( u => WHID == u.TorbeRaID );
						} ).Count().ToString( "N0" );
				
				// How many matches did we find?
				this.SingleMatchesCount.Text = unconfirmedRecords.SingleMatches.ToString( "N0" );
				this.MultipleMatchesCount.Text = unconfirmedRecords.MultipleMatches.ToString( "N0" );
				this.NoMatchesCount.Text = unconfirmedRecords.NoMatches.ToString( "N0" );

				// What was the most recently updated date?
				if (unconfirmedRecords.LastRefreshedDate != null)
					this.MatchingLastRefreshedDate.Text = unconfirmedRecords.LastRefreshedDate.Value.ToString( "g" );
			}
			else
			{
				this.MatchingPanel.Visibility = Visibility.Collapsed;
				this.SettingsGearKeyMetrics.Visibility = Visibility.Visible;
			}
		}
		#endregion
		#endregion

		#region "Event handlers"
		#region "Top link event handlers"
		private void OldUI_Click( object sender, RoutedEventArgs e )
		{
			this.host.LoadPage( new Main( host ) );																	// Load the original main UI screen.
		}

		/// <summary>
		/// The flag and cache reset are set before the matching view is created, so that view
		/// starts from the unmatched records.
		/// </summary>
		private void MatchingUI_Click( object sender, RoutedEventArgs e )
		{
			IntegrationManager.LoadFromUnmatchedRecords = true;
			IntegrationManager.ClearCache();
			this.host.LoadPage( new MatchRecordsView( host ) );
		}

		private void InitialUI_Click( object sender, RoutedEventArgs e )
		{
			// The configuration stage is saved before navigating so the splash view starts again
			// at the connection settings step.
			PluginMain.ConnectionSettings.ConfigurationStage = Settings.ConfigurationStage.ConnectionSettings;
			PluginMain.ConnectionSettings.Save( PluginMain.SessionContext );

			this.host.LoadPage( new SplashView( host ) );									// Load the original splash UI screen.
		}
		#endregion

		#region "Pullout panel event handlers"
		private void ClosePullout( object sender, RoutedEventArgs e )
		{
			this.SyncPulloutPanel( null );
		}
		#endregion

		#region "Warning event handlers"
		private void StudentsAddedCount_Click( object sender, RoutedEventArgs e )
		{
			this.ShowPanel( this.StudentsAddedPanel );
		}

		private void FamilyMembersAddedCount_Click( object sender, RoutedEventArgs e )
		{
			this.ShowPanel( this.FamilyMembersAddedPanel );
		}

		private void FacultyStaffAlumniAddedCount_Click( object sender, RoutedEventArgs e )
		{
			this.ShowPanel( this.FacultyStaffAlumniAddedPanel );
		}

		private void UpdatesCount_Click( object sender, RoutedEventArgs e )
		{
			this.ShowPanel( this.UpdatesPanel );
		}

		private void StudentsWithdrawnCount_Click( object sender, RoutedEventArgs e )
		{
			this.ShowPanel( this.RecentPastStudentsPanel );
		}

		private void StudentsGraduatedCount_Click( object sender, RoutedEventArgs e )
		{
			this.ShowPanel( this.RecentAlumniPanel );
		}

		/// <summary>
		/// A click is ignored while an animation is pending, since targetPanel is then non-null,
		/// and also when the panel asked for is already displayed.
		/// </summary>
		private void ShowPanel( StackPanel panelToShow )
		{
			if ( this.targetPanel == null && panelToShow != this.displayedPanel )
			{
				this.SyncPulloutPanel( panelToShow );
			}
		}
		#endregion

		#region "Handles the showing and hiding of panels on the pullout "
		/// <summary>
		/// Showing a panel while another is displayed is a two-step chain. For example, with
		/// StudentsAddedPanel shown and UpdatesPanel requested, the target becomes UpdatesPanel and
		/// the hide starts. When the hide completes, StudentsAddedPanel collapses and UpdatesPanel
		/// is made visible, then shown through this method again. When the show completes,
		/// UpdatesPanel becomes displayed and the target clears. Passing null only hides.
		/// </summary>
		private void SyncPulloutPanel( StackPanel panelToShow )
		{
			this.targetPanel = panelToShow;

			// The panel is on the displayed.
			// First hide the displayedPanel and THEN show the target panel.
			if ( this.displayedPanel != null )
			{
				this.hidePanelStoryboard.Begin();
			}

			// No panel is displayed, if we want to show a panel,
			// we show that immediatly,
			// otherwise nothing happens
			else if ( panelToShow != null )
			{
				panelToShow.Visibility = Visibility.Visible;
				this.showPanelStoryboard.Begin();
			}
		}
		#endregion

		#region "Main Button Event Handlers"
		/// <summary>
		/// Hidden instead of Collapsed keeps the button's space in the layout when there is nothing
		/// to process.
		/// </summary>
		private void UpdateProcessButtonVisibility( ReviewChangesViewModel viewModel )
		{
			if ( viewModel.HasData )
			{
				this.ProcessButton.Visibility = Visibility.Visible;
				this.NoData.Visibility = Visibility.Hidden;
			}
			else
			{
				this.ProcessButton.Visibility = Visibility.Hidden;
				this.NoData.Visibility = Visibility.Visible;
			}
		}
		#endregion

		#region "History event handlers"
		/// <summary>
		/// The hyperlink's Tag must hold the change set's Guid, and Single throws unless exactly
		/// one summary has that ID. The full set is then loaded from storage under the key
		/// "ChangeSet\" followed by the ID.
		/// </summary>
		private void OpenHistory( object sender, RoutedEventArgs e )
		{
			var hyperlink = ( Hyperlink )sender;
			var summary = this.ViewModel.ChangeSets.Where( q => q.ID == ( Guid )hyperlink.Tag ).Single();
			var changeSet = RE7Streamable.Load<ChangeSet>( PluginMain.SessionContext, "ChangeSet\\" + summary.ID );

			this.ViewModel.PreviousChangeSet = changeSet.Changes;
			this.PreviousUpdatesHeader.Content = string.Format( "Previous updates from {0}", summary.ChangeDateDisplay );
			this.PreviousChangeSet.Refresh( this.ViewModel.PreviousChangeSet );

			// The history panel is made visible before its animation. MainPanel is collapsed only
			// when the animation completes, so both are present while it runs.
			this.HistoryPanel.Visibility = Visibility.Visible;
			this.showHistoryStoryboard.Begin();
		}

		private void CloseHistory( object sender, RoutedEventArgs e )
		{
			// MainPanel is restored before the hide animation so it is already visible behind the
			// history panel as that panel slides away.
			this.MainPanel.Visibility = Visibility.Visible;
			this.hideHistoryStoryboard.Begin();
		}
		#endregion

		#region "Match processing event handlers"
		/// <summary>
		/// Only the first added item is used. Clearing the selection afterwards lets the same row
		/// be chosen again, and the SelectionChanged that the clearing raises has no added items,
		/// so it does nothing.
		/// </summary>
		public void SelectNewRecord( object sender, SelectionChangedEventArgs e )
		{
			var recordAddition = e.AddedItems.Count > 0 ? ( RecordAddition )e.AddedItems[ 0 ] : null;
			if ( recordAddition != null )
			{
				this.OpenMatchPanel( recordAddition );
				( ( DataGrid )sender ).SelectedItem = null;
			}
		}

		private void OpenMatchPanel( RecordAddition recordAddition )
		{
			var matchKey = recordAddition.MatchKey;
			var matchValues = recordAddition.MatchValues;

			// The first candidate is preselected; a record with no candidates starts with a null
			// selection, which ConfirmMatch treats as a new record.
			var selectedItem = matchValues.FirstOrDefault();

			this.ViewModel.MatchingRecord = recordAddition;
			this.ViewModel.SelectedMatch = selectedItem;
			this.MatchComparisonPanel.Update( null, matchKey, matchValues, false, selectedItem );

			this.SetMatchHeader();

			this.MatchPanel.Visibility = Visibility.Visible;
			this.showMatchingStoryboard.Begin();
		}

		private void SetMatchHeader( bool forceDisplayRecords = false, bool forceDisplaySearch = false )
		{
			// forceDisplaySearch forces 0. Otherwise the candidate count is used, raised to at
			// least 1 when forceDisplayRecords is set. For example, 0 candidates with
			// forceDisplayRecords gives "We found a match for {0}!", and 3 candidates gives "We
			// found matches for {0}!".
			int count = forceDisplaySearch ? 0 : Math.Max( this.ViewModel.MatchingRecord.MatchValues.Count, forceDisplayRecords ? 1 : 0 );
			var recordAddition = this.ViewModel.MatchingRecord.MatchKey;

			string headerMessage = count == 0 ? "Find a match for {0}" : ( count > 1 ? "We found matches for {0}!" : "We found a match for {0}!" );
			// The name falls back from FirstName to Name to "someone".
			this.MatchHeader.Content = string.Format( headerMessage, recordAddition.FirstName ?? recordAddition.Name ?? "someone" );
			this.FindMatchLink.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
			// The confirm button's label shows the user which path ConfirmMatch will take: linking
			// when a match is selected, a new record when it is not.
			this.MatchConfirmButton.Content = count > 0 ? "Link these records" : "This is a new record";
		}

		private void CloseMatchPanel()
		{
			this.MainPanel.Visibility = Visibility.Visible;
			this.hideMatchingStoryboard.Begin();
		}
		#endregion
		#endregion

		/// <summary>
		/// forceDisplayRecords keeps the header in "match found" form even when the record had no
		/// candidates, since the selection may come from a search.
		/// </summary>
		private void MatchSelected( object sender, MatchSummaryEventArgs e )
		{
			this.ViewModel.SelectedMatch = e.SummaryItem;
			this.SetMatchHeader( forceDisplayRecords: true );
		}

		private void FindOtherMatch( object sender, RoutedEventArgs e )
		{
			this.FindMatchLink.Visibility = Visibility.Collapsed;
			// Clearing the selection means confirming without picking a result keeps the record as
			// new.
			this.ViewModel.SelectedMatch = null;
			this.SetMatchHeader( forceDisplaySearch: true );
			this.MatchComparisonPanel.ToggleDisplaySearch();
		}

		private void ConfirmMatch( object sender, RoutedEventArgs e )
		{
			// Acts only when the show-matching storyboard's clock is not in the Stopped state,
			// which ties the confirmation to a match panel opened through OpenMatchPanel.
			if ( this.showMatchingStoryboard.GetCurrentState() != ClockState.Stopped )
			{
				var selected = this.ViewModel.SelectedMatch;
				var matchingRecord = this.ViewModel.MatchingRecord;
				int? relationshipId = null;

				if (selected != null)
				{
					// A chosen match links the sync item to that record's ID, removes the addition
					// from the model and reloads the updates, so the record moves from the added
					// lists to the updates.
					matchingRecord.SyncItem.Link( selected.ID );

					this.ViewModel.RemoveRecordAddition( matchingRecord );
					this.ViewModel.LoadUpdates();

					relationshipId = selected.ID;
				}
				else
				{
					// Clearing the candidates marks the record as reviewed for RefreshLists, so
					// its duplicate warning disappears.
					matchingRecord.MatchValues.Clear();
				}

				// Save match, new or linked, to make it stick after data refresh.
				PluginMain.NewRecordMatches.SelectionList.RemoveAll( s => s.TorbeRaID == matchingRecord.SyncItem.TorbeRaUserId.Value );
				PluginMain.NewRecordMatches.SelectionList.Add( new MatchSelection { TorbeRaID = matchingRecord.SyncItem.TorbeRaUserId.Value, RaisersEdgeID = relationshipId } );
				PluginMain.NewRecordMatches.Save( PluginMain.SessionContext );

				// Refresh matches and close
				this.RefreshLists();
				this.CloseMatchPanel();
			}
		}

		private void CancelMatch( object sender, RoutedEventArgs e )
		{
			// The same state check as ConfirmMatch; cancelling closes the panel and leaves the
			// model and the saved choices unchanged.
			if ( this.showMatchingStoryboard.GetCurrentState() != ClockState.Stopped )
			{
				this.CloseMatchPanel();
			}
		}

		private void SettingsGear_Click( object sender, RoutedEventArgs e )
		{
			// This view is passed along with the host to the settings view.
			host.LoadPage( new ReviewDataSettingsView( host, this ) );
		}
	}
}
