using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;

using clBusLogic = clBLL;

using BelraNor.RE7DataObjects;
using BelraNor.Settings;
using BelraNor.Shell.Controls;

namespace BelraNor.Shell.InitialReview
{
	/// <summary>
	/// Interaction logic for InitialDataSettingsView.xaml
	/// </summary>
	public partial class InitialDataSettingsView : UserControl
	{
		private WPFHost host;
		private bool _ignoreSelectStep;
		private bool _loadDataFailed;
		WorkerProcess loadDataWorker;
		public InitialDataSettingsView(WPFHost host)
		{
			this.host = host;

			CodeTableServer.ClearCache();
			this.InitializeComponent();
			this.Loaded += OnLoaded;

			// Visibility must be set before choosing a step, since SelectDefaultStep and the line
			// logic in SelectStep read the buttons' Visibility.
			HandleConditionalDisplayItems();

			// determine where in the flow we are and load that step
			switch (PluginMain.ConnectionSettings.ConfigurationStage)
			{
				case ConfigurationStage.ParentSettings: SelectStep(Step.Parents); break;
				case ConfigurationStage.StudentSettings: SelectStep(Step.Students); break;
				case ConfigurationStage.EmployeeSettings: SelectStep(Step.Employees); break;
				case ConfigurationStage.AddressSettings: SelectStep(Step.Addresses); break;
				case ConfigurationStage.DataScrubbing: SelectStep(Step.DataScrubbing); break;
				case ConfigurationStage.SentBackToSettings:
					Toast.Visibility = Visibility.Visible;
					SelectDefaultStep();
					break;
				default: SelectDefaultStep(); break;
			}

			QAQuickBar.Initialize(host);
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			LoadData();
		}

		private void SelectDefaultStep()
		{
			// Picks the first visible step button; First throws if all are hidden, though
			// Addresses and DataScrubbing are never collapsed by HandleConditionalDisplayItems.
			Step visibleStep = (Step)this.StepButtons.IndexOf(this.StepButtons.First(s => s.Visibility == Visibility.Visible));
			this.SelectStep(visibleStep);
		}

		/// <summary>
		/// Hides or shows UI elements based on the configuration settings
		/// </summary>
		private void HandleConditionalDisplayItems()
		{
			// only display this step if they have any roles in this category
			this.Parents.Visibility = PluginMain.RoleSettings.AnyRelationshipRoles ? Visibility.Visible : Visibility.Collapsed;
			// only display this step if they have any roles in this category
			this.Students.Visibility = PluginMain.RoleSettings.AnyStudentRoles ? Visibility.Visible : Visibility.Collapsed;
			// only display this step if they have any roles in this category
			this.Employees.Visibility = PluginMain.RoleSettings.AnyEmployeeRoles ? Visibility.Visible : Visibility.Collapsed;

			if (this.Parents.Visibility == Visibility.Visible)
			{
				// Builds e.g. "How do you want to handle parents and grandparents?" when both role
				// kinds exist, or just one of them otherwise.
				this.ParentStepHeader.Content = "Answer a few questions to let Raiser's Edge know how to handle things" + Environment.NewLine + "How do you want to handle ";
				if (PluginMain.RoleSettings.AnyParentRoles)
				{
					this.ParentStepHeader.Content += "parents";
					if (PluginMain.RoleSettings.AnyGrandparentRoles)
					{
						this.ParentStepHeader.Content += " and ";
					}
				}
				if (PluginMain.RoleSettings.AnyGrandparentRoles)
				{
					this.ParentStepHeader.Content += "grandparents";
				}
				this.ParentStepHeader.Content += "?";
			}
		}
		private void DismissToolTip(object sender, RoutedEventArgs e)
		{
			Toast.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Returns a list of the toggle buttons in the order they're displayed in the UI
		/// </summary>
		private List<ToggleButton> StepButtons
		{
			get { return new List<ToggleButton> { Parents, Students, Employees, Addresses, DataScrubbing }; }
		}

		/// <summary>
		/// Returns a list of the line adorners (the lines that show between the step buttons) in the order they're displayed in the UI
		/// </summary>
		private List<Rectangle> StepLines
		{
			get { return new List<Rectangle> { StudentsLine, EmployeesLine, AddressesLine, DataScrubbingLine }; }
		}

		/// <summary>
		/// Returns a list of the panels depending on what step they're on in the UI
		/// </summary>
		private List<StackPanel> StepPanels
		{
			get { return new List<StackPanel> { ParentStep, StudentStep, EmployeeStep, AddressStep, DataScrubbingStep }; }
		}

		/// <summary>
		/// This is the controlling method for this page.  It shows and hides the different panels
		/// depending on what step the user is currently on.
		/// </summary>
		private void SelectStep(Step step)
		{
			// The guard stops re-entry: setting IsChecked below raises the step button's Checked
			// handler, which calls SelectStep again; without it that nested call would redo the
			// loop and save again mid-update.
			if (_ignoreSelectStep == false)
			{
				_ignoreSelectStep = true;

				// The Step value doubles as an index into StepButtons, StepPanels and (minus one)
				// StepLines, so the enum order must match the order of those three lists and of
				// the buttons in the XAML.
				int targetStepIndex = (int)step;

				// loop through the buttons; only enable the buttons before the targeted step
				for (int i = 0; i < this.StepButtons.Count; i++)
				{
					this.StepButtons[i].IsChecked = i == targetStepIndex;
					// Only earlier steps are clickable, so the user can go back but never jump
					// ahead of the saved stage.
					this.StepButtons[i].IsEnabled = i < targetStepIndex;
					this.StepPanels[i].Visibility = i == targetStepIndex ? Visibility.Visible : Visibility.Collapsed;
					if (i > 0)
					{
						// StepLines has one fewer entry than StepButtons; line i-1 sits before
						// button i. It collapses with a hidden button, shows up to the current
						// step, and is Hidden (keeping its space) after it.
						this.StepLines[i - 1].Visibility = this.StepButtons[i].Visibility == Visibility.Visible ? (i <= targetStepIndex ? Visibility.Visible : Visibility.Hidden) : Visibility.Collapsed;
					}
				}
				// Previous is offered only when some visible step lies before the target; if every
				// earlier step is hidden by role settings there is nowhere to go back to.
				this.Previous.IsEnabled = targetStepIndex > 0 && this.StepButtons.Take(targetStepIndex).Any(s => s.Visibility == Visibility.Visible);
				this.Previous.Visibility = this.Previous.IsEnabled ? Visibility.Visible : Visibility.Hidden;
				this.Next.Content = targetStepIndex < this.StepButtons.Count - 1 ? "Next step" : "Let's match some people";

				switch (step)
				{
					case Step.Students: PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.StudentSettings; break;
					case Step.Parents: PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.ParentSettings; break;
					case Step.Employees: PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.EmployeeSettings; break;
					case Step.Addresses: PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.AddressSettings; break;
					case Step.DataScrubbing: PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.DataScrubbing; break;
				}
				// Saving here stores the stage on every step change, so reopening the wizard
				// resumes at this step through the constructor switch.
				PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
				this._ignoreSelectStep = false;
			}
			this.MainScrollViewer.ScrollToHome();
		}

		private void Parents_Checked(object sender, RoutedEventArgs e)
		{
			this.SelectStep(Step.Parents);
		}

		private void Students_Checked(object sender, RoutedEventArgs e)
		{
			this.SelectStep(Step.Students);
		}

		private void Employees_Checked(object sender, RoutedEventArgs e)
		{
			this.SelectStep(Step.Employees);
		}

		private void Addresses_Checked(object sender, RoutedEventArgs e)
		{
			this.SelectStep(Step.Addresses);
		}

		private void DataScrubbing_Checked(object sender, RoutedEventArgs e)
		{
			this.SelectStep(Step.DataScrubbing);
		}

		private enum Step { Parents = 0, Students = 1, Employees = 2, Addresses = 3,  DataScrubbing = 4 }

		private void Previous_Click(object sender, RoutedEventArgs e)
		{
			int currentStep = this.StepButtons.FindIndex(b => (b.IsChecked ?? false) == true);
			// Last picks the nearest visible earlier step, skipping steps hidden by role settings;
			// it relies on Previous being shown only when such a step exists.
			int targetStep = this.StepButtons.IndexOf(this.StepButtons.Take(currentStep).Last(s => s.Visibility == Visibility.Visible));
			this.SelectStep((Step)targetStep);
		}

		private void Next_Click(object sender, RoutedEventArgs e)
		{
			// save the settings
			PluginMain.AddressSettings.Save(PluginMain.SessionContext);
			PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
			PluginMain.DataScrubbingSettings.Save(PluginMain.SessionContext);
			PluginMain.EmployeeSettings.Save(PluginMain.SessionContext);
			PluginMain.ParentSettings.Save(PluginMain.SessionContext);
			PluginMain.StudentSettings.Save(PluginMain.SessionContext);

			// The checked button marks the current step; SelectStep keeps exactly one checked.
			int currentStep = this.StepButtons.FindIndex(b => (b.IsChecked ?? false) == true);
			// Skips hidden steps; a null result means the current step was the last visible one,
			// which sends the user to matching.
			ToggleButton nextStep = this.StepButtons.Skip(currentStep + 1).FirstOrDefault(s => s.Visibility == Visibility.Visible);
			if (nextStep != null)
			{
				// there are more steps so display that
				int targetStep = this.StepButtons.IndexOf(nextStep);
				this.SelectStep((Step)targetStep);
			}
			else
			{
				// that was the last step; go on to matching
				LoadMatchRecords();
			}
		}

		private void LoadMatchRecords()
		{
			// disable the UI
			this.Next.IsEnabled = false;
			this.Previous.IsEnabled = false;
			foreach (ToggleButton tb in this.StepButtons) { tb.IsEnabled = false; }
			this.NavigationPanel.Visibility = Visibility.Collapsed;

			// set the stage
			PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.Matching;
			PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);

			// load the page
			host.LoadPage(new Matching.MatchRecordsView(host));

			// close this page
			this.MainPanel.Visibility = Visibility.Collapsed;
		}

		#region Worker Loading
		private void LoadData()
		{
			this.loadDataWorker = new WorkerProcess(this.loadDataWorker_Initialize,
				this.loadDataWorker_DoWork,
				this.loadDataWorker_Completed, null);
			// Unloading the control cancels the download so it does not finish against a page that
			// is gone.
			this.Unloaded += WorkerProcessExtensions.GetCancelHandler(this.loadDataWorker);
			this.loadDataWorker.Run();
		}

		#region loadDataWorker
		private void loadDataWorker_Initialize()
		{
			this.BusyIndicator.IsBusy = true;
			this.BusyIndicator.BusyContent = "Downloading the \"on\" products data.";
		}

		private void loadDataWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			this._loadDataFailed = false;
			try
			{
				// The handler is removed in finally, so a failed download does not leave this view
				// subscribed to the static event.
				IntegrationManager.OnProgress += new EventHandler<IntegrationManagerProgressEventArgs>(this.loadDataWorker_OnProgress);
				e.Result = IntegrationManager.TorbeRaData;
			}
			catch (Exception ee)
			{
				// On failure e.Result stays unset and the Completed handler reports the error
				// instead of loading address data.
				CommonLog.LogEvent(ee);
				this._loadDataFailed = true;
			}
			finally
			{
				IntegrationManager.OnProgress -= this.loadDataWorker_OnProgress;
			}
		}

		private void loadDataWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
		{
			if (args != null)
			{
				string msg = null;

				// A zero total means the count is not yet known, so no "x of y" figure is shown,
				// which also avoids showing "0 of 0".
				if (args.TotalCount == 0)
				{
					msg = "Downloading the \"on\" products data.";
				}
				else
				{
					msg = string.Format("Downloading the \"on\" products data.{0}({1:N0} of {2:N0})", Environment.NewLine, args.Index, args.TotalCount);
				}

				if (msg != null)
				{
					// Progress arrives on the worker thread; BusyIndicator may only be touched on
					// the UI thread.
					this.Dispatcher.BeginInvoke(new Action(() => { this.BusyIndicator.BusyContent = msg; }));
				}
			}
		}

		private void loadDataWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
		{
			// The navigation and main panels start collapsed in the XAML and appear only after the
			// download, so no step is used before address data is loaded.
			if (this._loadDataFailed)
			{
				this.BusyIndicator.IsBusy = false;
				MessageBox.Show("The \"on\" products data could not be downloaded. Please try again later.", "Download failed", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			this.AddressSettings.Load((List<clBusLogic.nSync.UserExtendedSync>)e.Result, PluginMain.SessionContext);

			this.NavigationPanel.Visibility = Visibility.Visible;
			this.MainPanel.Visibility = Visibility.Visible;
			this.BusyIndicator.IsBusy = false;
		}
		#endregion loadDataWorker
		#endregion Worker Loading
	}
}
