/*
 * Shows role checkboxes bound to the shared RoleSettings and keeps dependent roles consistent:
 * parent and grandparent roles are enabled only while the matching current, past or alumni student
 * role is checked, and are cleared otherwise. Each change runs RefreshUI, which applies those
 * rules and raises OnRolesChanged. Each box's starting value is kept in the attached OriginalValue
 * property so that, after setup is complete, unchecking a role that started checked shows a toast
 * until it is dismissed. Save persists only when at least one role is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BelraNor.Shell.Settings
{
    /// <summary>
    /// Interaction logic for RoleSettingsView.xaml
    /// </summary>
    public partial class RoleSettingsView : UserControl
    {
        /// <summary>
        /// Once set, the toast is not shown again for this view.
        /// </summary>
        private bool _toolTipDismissed;


        public RoleSettingsView()
        {
            InitializeComponent();

            var settings = PluginMain.RoleSettings;
            DataContext = settings;
            // The field initializer runs first and leaves _ignoreRefreshUI true, so RefreshUI does
            // nothing while the controls are built; clearing it here lets this first refresh run.
            _ignoreRefreshUI = false;
            RefreshUI();
            
            // Snapshots each role as loaded; RoleUnchecked reads this to decide whether to show
            // the toast.
            CurrentStudents.SetValue(OriginalValue, settings.CurrentStudents);
            PastStudents.SetValue(OriginalValue, settings.PastStudents);
            Alumni.SetValue(OriginalValue, settings.Alumni);
            CurrentParents.SetValue(OriginalValue, settings.CurrentParents);
            ParentsOfPastStudents.SetValue(OriginalValue, settings.ParentsOfPastStudents);
            ParentsOfAlumni.SetValue(OriginalValue, settings.ParentsOfAlumni);
            CurrentGrandparents.SetValue(OriginalValue, settings.CurrentGrandparents);
            GrandparentsOfPastStudents.SetValue(OriginalValue, settings.GrandparentsOfPastStudents);
            GrandparentsOfAlumni.SetValue(OriginalValue, settings.GrandparentsOfAlumni);
            ActivityLeader.SetValue(OriginalValue, settings.ActivityLeader);
            Advisor.SetValue(OriginalValue, settings.Advisor);
            Coach.SetValue(OriginalValue, settings.Coach);
            DormSupervisor.SetValue(OriginalValue, settings.DormSupervisor);
            NonTeachingStaff.SetValue(OriginalValue, settings.NonTeachingStaff);
            Teacher.SetValue(OriginalValue, settings.Teacher);
        }


        private bool _ignoreRefreshUI = true;

        public event RolesChanged OnRolesChanged;
        public delegate void RolesChanged(object sender, EventArgs e);


        /// <summary>
        /// Attached to CheckBox with a default of false.
        /// </summary>
        public static DependencyProperty OriginalValue = DependencyProperty.RegisterAttached("OriginalValue", typeof(bool), typeof(CheckBox), new UIPropertyMetadata(false));

        public void RefreshUI()
        {
            if (!_ignoreRefreshUI)
            {
                // Guards against re-entry: clearing a dependent box below raises Unchecked, which
                // calls RefreshUI again and would otherwise recurse and raise OnRolesChanged
                // repeatedly.
                _ignoreRefreshUI = true;

                // IsChecked.Value throws if a student box is ever indeterminate.
                ToggleRelatedCheckbox(CurrentParents, CurrentStudents.IsChecked.Value);
                ToggleRelatedCheckbox(CurrentGrandparents, CurrentStudents.IsChecked.Value);

                ToggleRelatedCheckbox(ParentsOfPastStudents, PastStudents.IsChecked.Value);
                ToggleRelatedCheckbox(GrandparentsOfPastStudents, PastStudents.IsChecked.Value);

                ToggleRelatedCheckbox(ParentsOfAlumni, Alumni.IsChecked.Value);
                ToggleRelatedCheckbox(GrandparentsOfAlumni, Alumni.IsChecked.Value);

                if (OnRolesChanged != null)
                {
                    OnRolesChanged(this, new EventArgs());
                }

                _ignoreRefreshUI = false;
            }
        }
        private static void ToggleRelatedCheckbox(CheckBox checkbox, bool enabled)
        {
            checkbox.IsEnabled = enabled;
            // Disabling also unchecks, so a dependent role cannot stay selected under an unchecked
            // student role.
            if (!enabled) checkbox.IsChecked = false;
        }

        public bool Save()
        {
            var settings = (BelraNor.Settings.RoleSettings)DataContext;
            // Returns true only after saving; otherwise it shows an error and returns false
            // without saving.
            if (settings.AnyRoles)
            {
                settings.Save(PluginMain.SessionContext);
                return true;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("At least one type of record must be selected to keep in synch.", PluginMain.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        private void RoleChecked(object sender, RoutedEventArgs e)
        {
            RefreshUI();
        }

        private void RoleUnchecked(object sender, RoutedEventArgs e)
        {
            // The toast needs three things: not dismissed yet, setup complete, and the box having
            // started checked.
            if (!_toolTipDismissed && PluginMain.ConnectionSettings.ConfigurationStage == BelraNor.Settings.ConfigurationStage.SetupComplete
                && (bool)((CheckBox)sender).GetValue(OriginalValue))
            {
                Toast.Visibility = System.Windows.Visibility.Visible;
            }
            RefreshUI();
        }
        private void DismissToolTip(object sender, RoutedEventArgs e)
        {
            _toolTipDismissed = true;
            Toast.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
