/*
 * Hosts two start-up views: SplashView, which opens clicked links through Process.Start and moves
 * on to InstructionsView, and InitialDataSettingsView, a stepped settings wizard. The wizard's
 * constructor hides steps for absent role types and resumes at the step saved in
 * ConnectionSettings.ConfigurationStage. Once Loaded, a WorkerProcess reads
 * IntegrationManager.TorbeRaData in the background, with progress shown in BusyIndicator. When
 * that read completes, the result goes to AddressSettings and the panels are revealed. SelectStep
 * keeps buttons, connector lines and panels in step by index and saves the stage on every change.
 * Next saves all settings, then advances to the next visible step or, after the last one, hands
 * off to MatchRecordsView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Windows.Shapes;
using BelraNor.Shell.Controls;
using BelraNor.Shell.Matching;
using BelraNor.Settings;
using clDAL;
using BelraNor.RE7DataObjects;
using clEnum;

namespace BelraNor.Shell.InitialReview
{
    public partial class SplashView : UserControl
    {
        /// <summary>
        /// Page host, used here only to swap in the next page.
        /// </summary>
        private WPFHost host;
        public SplashView(WPFHost host)
        {
            this.host = host;

            InitializeComponent();
            QAQuickBar.Initialize(host);
        }

        /// <summary>
        /// Hands the link's absolute URI to Process.Start, then marks the event handled so the
        /// navigation goes no further.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Setup_Click(object sender, RoutedEventArgs e)
        {
            this.host.LoadPage(new InstructionsView(this.host));
        }
    }

    public partial class InitialDataSettingsView : UserControl
    {
        private WPFHost host;
        /// <summary>
        /// Re-entrancy guard: SelectStep sets IsChecked, which raises the Checked handlers, which
        /// call SelectStep again; while this is true those nested calls skip the update.
        /// </summary>
        bool _ignoreSelectStep = false;
        WorkerProcess loadDataWorker;
        /// <summary>
        /// Values double as indices into StepButtons and StepPanels, so the enum order and the list
        /// order must stay identical.
        /// </summary>
        enum Step
        {
            Parents = 0,
            Students = 1,
            Employees = 2,
            Addresses = 3,
            DataScrubbing = 4
        }
        public InitialDataSettingsView(WPFHost host)
        {
            this.host = host;
            CodeTableServer.ClearCache();
            InitializeComponent();
            Loaded += new RoutedEventHandler(OnLoaded);

            // Must run before the step is chosen, because SelectDefaultStep picks the first
            // visible button and SelectStep derives line visibility from button visibility.
            HandleConditionalDisplayItems();
            switch (PluginMain.ConnectionSettings.ConfigurationStage)
            {
                case ConfigurationStage.ParentSettings:
                    SelectStep(Step.Parents);
                    break;
                case ConfigurationStage.StudentSettings:
                    SelectStep(Step.Students);
                    break;
                case ConfigurationStage.EmployeeSettings:
                    SelectStep(Step.Employees);
                    break;
                case ConfigurationStage.AddressSettings:
                    SelectStep(Step.Addresses);
                    break;
                case ConfigurationStage.DataScrubbing:
                    SelectStep(Step.DataScrubbing);
                    break;
                // Shows the toast, which DismissToolTip hides again, and starts from the first
                // visible step rather than a specific one.
                case ConfigurationStage.SentBackToSettings:
                    Toast.Visibility = Visibility.Visible;
                    SelectDefaultStep();
                    break;
                default:
                    SelectDefaultStep();
                    break;
            }

            QAQuickBar.Initialize(host);
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        private void SelectDefaultStep()
        {
            // First throws InvalidOperationException if no button is visible. For example, with
            // Parents and Students collapsed and Employees visible, index 2 becomes
            // Step.Employees.
            ToggleButton first = StepButtons.First(s => s.Visibility == Visibility.Visible);
            var stepIndex = StepButtons.IndexOf(first);
            SelectStep((Step)stepIndex);
        }
        private void HandleConditionalDisplayItems()
        {
            // Each of the three role-dependent steps shows only when matching roles exist;
            // Addresses and DataScrubbing are not touched here.
            Parents.Visibility = PluginMain.RoleSettings.AnyRelationshipRoles ? Visibility.Visible : Visibility.Collapsed;
            Students.Visibility = PluginMain.RoleSettings.AnyStudentRoles ? Visibility.Visible : Visibility.Collapsed;
            Employees.Visibility = PluginMain.RoleSettings.AnyEmployeeRoles ? Visibility.Visible : Visibility.Collapsed;

            if (Parents.Visibility == Visibility.Visible)
            {
                // Builds the question from role flags, e.g. with both parent and grandparent
                // roles: "...How do you want to handle parents and grandparents?".
                ParentStepHeader.Content = "Answer a few questions to let Raiser's Edge know how to handle things" + Environment.NewLine + "How do you want to handle ";
                if (PluginMain.RoleSettings.AnyParentRoles)
                {
                    ParentStepHeader.Content += "parents";
                    if (PluginMain.RoleSettings.AnyGrandparentRoles)
                        ParentStepHeader.Content += " and ";
                }
                if (PluginMain.RoleSettings.AnyGrandparentRoles)
                    ParentStepHeader.Content += "grandparents";

                ParentStepHeader.Content += "?";
            }
        }
        private void DismissToolTip(object sender, RoutedEventArgs e)
        {
            Toast.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a new list on each access, in Step order.
        /// </summary>
        List<ToggleButton> StepButtons
        {
            get
            {
                return new List<ToggleButton>()
                {
                    Parents,
                    Students,
                    Employees,
                    Addresses,
                    DataScrubbing
                };
            }
        }
        /// <summary>
        /// Holds four lines for five buttons: the line at i-1 sits before button i, so Parents has
        /// none.
        /// </summary>
        List<Rectangle> StepLines
        {
            get
            {
                return new List<Rectangle>()
                {
                    StudentsLine,
                    EmployeesLine,
                    AddressesLine,
                    DataScrubbingLine
                };
            }
        }
        List<StackPanel> StepPanels
        {
            get
            {
                return new List<StackPanel>()
                {
                    ParentStep,
                    StudentStep,
                    EmployeeStep,
                    AddressStep,
                    DataScrubbingStep
                };
            }
        }

        /// <summary>
        /// Buttons before the current step are enabled for jumping back, the current one is checked
        /// and later ones are disabled. For example, at stepIndex 2 (Employees), Parents and
        /// Students are enabled, StudentsLine and EmployeesLine are Visible, and the later lines
        /// are Hidden, which keeps their space. A line whose button is collapsed is Collapsed too.
        /// </summary>
        private void SelectStep(Step step)
        {
            if (!_ignoreSelectStep)
            {
                _ignoreSelectStep = true;
                var stepIndex = (int)step;
                var stepButtons = StepButtons;
                var stepLines = StepLines;
                var stepPanels = StepPanels;
                for (var index = 0; index < stepButtons.Count; index++)
                {
                    stepButtons[index].IsChecked = (index == stepIndex);
                    stepButtons[index].IsEnabled = index < stepIndex;
                    stepPanels[index].Visibility = index == stepIndex ? Visibility.Visible : Visibility.Collapsed;
                    if (index > 0)
                    {
                        stepLines[index - 1].Visibility = stepButtons[index].Visibility == Visibility.Visible ? (index <= stepIndex ? Visibility.Visible : Visibility.Hidden) : Visibility.Collapsed;
                    }
                }
                // Previous is offered only if some visible step precedes the current one. At
                // Employees with Parents and Students both collapsed, it is disabled and hidden.
                Previous.IsEnabled = stepIndex > 0 && StepButtons.Take(stepIndex).Any(s => s.Visibility == Visibility.Visible);
                Previous.Visibility = Previous.IsEnabled ? Visibility.Visible : Visibility.Hidden;

                // Goes by list position, not visibility, so only index 4 gets the final label.
                Next.Content = (stepIndex < StepButtons.Count - 1 ? "Next step" : "Let's match some people");

                switch(step)
                {
                    case Step.Students:
                        PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.StudentSettings;
                        break;
                    case Step.Parents:
                        PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.ParentSettings;
                        break;
                    case Step.Employees:
                        PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.EmployeeSettings;
                        break;
                    case Step.Addresses:
                        PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.AddressSettings;
                        break;
                    case Step.DataScrubbing:
                        PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.DataScrubbing;
                        break;
                }
                // Saving on every selection lets a later visit resume at this step through the
                // constructor's switch.
                PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
                _ignoreSelectStep = false;
            }

            // Runs even when the guard skipped the update, so nested calls still scroll to the
            // top.
            MainScrollViewer.ScrollToHome();
        }
        #region Selection Events
        /// <summary>
        /// Also fires when SelectStep itself sets IsChecked = true; the guard turns those calls
        /// into a scroll only.
        /// </summary>
        private void Parents_Checked(object sender, RoutedEventArgs e)
        {
            SelectStep(Step.Parents);
        }
        private void Students_Checked(object sender, RoutedEventArgs e)
        {
            SelectStep(Step.Students);
        }
        private void Employees_Checked(object sender, RoutedEventArgs e)
        {
            SelectStep(Step.Employees);
        }
        private void Addresses_Checked(object sender, RoutedEventArgs e)
        {
            SelectStep(Step.Addresses);
        }
        private void DataScrubbing_Checked(object sender, RoutedEventArgs e)
        {
            SelectStep(Step.DataScrubbing);
        }
        #endregion
        #region Next and Previous
        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            // Finds the checked step, then the nearest visible step before it. Last cannot fail
            // here because Previous is enabled only when such a step exists.
            var idx = StepButtons.FindIndex(b => b.IsChecked == true);
            var newIndex = StepButtons.IndexOf(StepButtons.Take(idx).Last(s => s.Visibility == Visibility.Visible));
            SelectStep((Step)newIndex);
        }
        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // Save settings
            PluginMain.AddressSettings.Save(PluginMain.SessionContext);
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            PluginMain.DataScrubbingSettings.Save(PluginMain.SessionContext);
            PluginMain.EmployeeSettings.Save(PluginMain.SessionContext);
            PluginMain.ParentSettings.Save(PluginMain.SessionContext);
            PluginMain.StudentSettings.Save(PluginMain.SessionContext);

            // Finds the first visible step after the checked one. For example, at Students (1)
            // with Employees collapsed, the next step is Addresses (3); if none remains, matching
            // starts.
            var idx = StepButtons.FindIndex(b => b.IsChecked == true);
            ToggleButton nextAvailableStep = StepButtons.Skip(idx + 1).FirstOrDefault(s => s.Visibility == Visibility.Visible);
            if (nextAvailableStep != null)
            {
                var newIndex = StepButtons.IndexOf(nextAvailableStep);
                SelectStep((Step)newIndex);
            }
            else
            {
                LoadMatchRecords();
            }
        }

        private void LoadMatchRecords()
        {
            // Locks every navigation control first so no further step change can start while the
            // page is replaced.
            Next.IsEnabled = false;
            Previous.IsEnabled = false;
            foreach(var b in StepButtons)
            {
                b.IsEnabled = false;
            }
            this.NavigationPanel.Visibility = System.Windows.Visibility.Collapsed;            
            // Stage is set to Matching and saved before the new page loads, so the saved stage no
            // longer points at a settings step.
            PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.Matching;
            PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
            this.host.LoadPage(new MatchRecordsView(this.host));
            this.MainPanel.Visibility = Visibility.Collapsed;
        }

        #endregion
        #region Data Loading
        private void LoadData()
        {
            // WorkerProcess takes the init, work and completion callbacks; the handler from
            // GetCancelHandler is attached to Unloaded.
            loadDataWorker = new WorkerProcess(loadDataWorker_Initialize, loadDataWorker_DoWork, loadDataWorker_Completed);
            this.Unloaded += loadDataWorker.GetCancelHandler();
            loadDataWorker.Run();
        }
        private void loadDataWorker_Initialize()
        {
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = "Downloading the \"on\" products data.";
        }
        /// <summary>
        /// The progress subscription lives only for the duration of the read: it is added before
        /// TorbeRaData is read and removed in finally, even if the read throws.
        /// </summary>
        private void loadDataWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                IntegrationManager.OnProgress += new EventHandler<IntegrationManagerProgressEventArgs>(loadDataWorker_OnProgress);
                e.Result = IntegrationManager.TorbeRaData;
            }
            catch (Exception ex)
            {
                // On failure e.Result stays unset, and Completed reports the error instead of
                // loading address data.
                CommonLog.LogEvent(ex);
            }
            finally 
            {
                // A new delegate with the same target and method compares equal, so this removes
                // the handler added above.
                IntegrationManager.OnProgress -= new EventHandler<IntegrationManagerProgressEventArgs>(loadDataWorker_OnProgress);
            }                
        }
        /// <summary>
        /// With TotalCount 0 only the plain message shows. Otherwise, e.g. Index 1500 of 20000, a
        /// second line reads "(1,500 of 20,000)" with culture-dependent N0 grouping.
        /// </summary>
        void loadDataWorker_OnProgress(object sender, IntegrationManagerProgressEventArgs args)
        {
            if (args != null)
            {
                string msg = null;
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
                    // BeginInvoke queues the text change on the UI thread without blocking the
                    // thread raising progress.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BusyIndicator.BusyContent = msg;
                    }));
                }

            }
        }
        private void loadDataWorker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A null result covers both a caught exception and a null TorbeRaData; the panels stay
            // hidden and nothing retries.
            if (e.Result == null)
            {
                BusyIndicator.IsBusy = false;
                MessageBox.Show("The \"on\" products data could not be downloaded. Please try again later.", "Download failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The result must be a List<clBLL.nSync.UserExtendedSync>; any other type throws
            // InvalidCastException here.
            this.AddressSettings.Load((List<clBLL.nSync.UserExtendedSync>)e.Result, PluginMain.SessionContext);
            this.NavigationPanel.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Visible;
            BusyIndicator.IsBusy = false;
        }
        #endregion

    }
}
