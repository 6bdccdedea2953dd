/*
 * Shows or hides each employee role control and its label according to the roles enabled in
 * PluginMain.RoleSettings, while the page itself is bound to PluginMain.EmployeeSettings.
 * RefreshUI is public and can be called again later, and a flag stops it from running before
 * construction finishes or from running inside itself.
 */
namespace BelraNor.Shell.Settings
{
    public partial class EmployeeSettingsView
    {
        #region Private Data

        /// <summary>
        /// Starts true so that RefreshUI does nothing until the constructor has set the
        /// DataContext. RefreshUI also sets it while running, so a nested call is skipped.
        /// </summary>
        private bool _ignoreRefreshUI = true;

        #endregion

        #region Constructors

        public EmployeeSettingsView()
        {
            this.InitializeComponent();
            this.DataContext = PluginMain.EmployeeSettings;
            _ignoreRefreshUI = false;
            this.RefreshUI();
        }

        #endregion

        #region Public Methods

        public void RefreshUI()
        {
            if (!_ignoreRefreshUI)
            {
                _ignoreRefreshUI = true;
                // Collapsed, unlike Hidden, also removes the control from layout, so a disabled
                // role leaves no gap.
                this.ActivityLeader.Visibility = PluginMain.RoleSettings.ActivityLeader ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                this.Advisor.Visibility = PluginMain.RoleSettings.Advisor ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                this.Coach.Visibility = PluginMain.RoleSettings.Coach ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                this.DormSupervisor.Visibility = PluginMain.RoleSettings.DormSupervisor ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                this.NonTeachingStaff.Visibility = PluginMain.RoleSettings.NonTeachingStaff ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                this.Teacher.Visibility = PluginMain.RoleSettings.Teacher ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // Each label copies its control's visibility, so a label never shows without its
                // field.
                this.ActivityLeaderLabel.Visibility = this.ActivityLeader.Visibility;
                this.AdvisorLabel.Visibility = this.Advisor.Visibility;
                this.CoachLabel.Visibility = this.Coach.Visibility;
                this.DormSupervisorLabel.Visibility = this.DormSupervisor.Visibility;
                this.NonTeachingStaffLabel.Visibility = this.NonTeachingStaff.Visibility;
                this.TeacherLabel.Visibility = this.Teacher.Visibility;
                _ignoreRefreshUI = false;
            }
        }

        #endregion

    }
}
