/*
 * Code-behind for the student settings panel, bound to PluginMain.StudentSettings. RefreshUI reads
 * PluginMain.RoleSettings and the current combo selections to decide which constituent-code
 * controls and diagrams are shown. When parents are not tracked alongside the selected student
 * roles, it forces and locks constituent mode. The SelectionChanged-shaped overload forwards to
 * RefreshUI, and a flag blocks calls made during construction and nested calls.
 */
using System.Windows;
using System.Windows.Controls;
using BelraNor.Settings;

namespace BelraNor.Shell.Settings
{
    /// <summary>
    /// Interaction logic for StudentSettingsView.xaml
    /// </summary>
    public partial class StudentSettingsView : UserControl
    {
        /// <summary>
        /// While true, RefreshUI does nothing. It starts true so that calls made during
        /// InitializeComponent are ignored.
        /// </summary>
        private bool _ignoreRefreshUI = true;

        public StudentSettingsView()
        {
            InitializeComponent();
            this.DataContext = PluginMain.StudentSettings;
            this._ignoreRefreshUI = false;
            this.RefreshUI();
        }

        /// <summary>
        /// Visibility of the timing, enrolled-code and before-school controls depends on which
        /// branch sets enrolled below.
        /// </summary>
        public void RefreshUI()
        {
            if (!this._ignoreRefreshUI)
            {
                // RefreshUI may be called many times in rapid succession, so disable it until it runs once.
                this._ignoreRefreshUI = true;
                bool enrolled;

                // Roles
                if (PluginMain.RoleSettings.CurrentStudents)
                {
                    this.ConstituentCodeMode.IsEnabled = true;
                    // Because && binds tighter than ||, this is three independent tests; for
                    // example, Alumni true with ParentsOfAlumni false forces constituent mode even
                    // when CurrentParents is true.
                    if (PluginMain.RoleSettings.CurrentStudents && !PluginMain.RoleSettings.CurrentParents || (PluginMain.RoleSettings.Alumni && !PluginMain.RoleSettings.ParentsOfAlumni) || (PluginMain.RoleSettings.PastStudents && !PluginMain.RoleSettings.ParentsOfPastStudents))
                    {
                        // If any selected parents aren't synched with students, there's no way to piggyback the lifecycle
                        // Set through the combo, whose binding carries it to the setting.
                        this.ConstituentCodeMode.SelectedValue = ConstituentMode.Constituent;
                        // Locked so the forced choice cannot be undone while the condition holds.
                        this.ConstituentCodeMode.IsEnabled = false;
                    }

                    // Index 1 is the branch that shows the students-are-constituents diagram and
                    // the before-school code. It is read after any forced change above.
                    if (this.ConstituentCodeMode.SelectedIndex == 1)
                    {
                        enrolled = true;
                        this.ConstituentCodeTimingMode.Visibility = Visibility.Collapsed;
                        this.StudentsAreConstituentsDiagram.Visibility = Visibility.Visible;
                        this.StudentsAreNonConstituentsDiagram.Visibility = Visibility.Collapsed;
                        this.BeforeSchoolStartsConstituentCode.Visibility = Visibility.Visible;
                    }
                    else if (this.ConstituentCodeTimingMode.SelectedIndex == 0)
                    {
                        enrolled = true;
                        this.ConstituentCodeTimingMode.Visibility = Visibility.Visible;
                        this.StudentsAreConstituentsDiagram.Visibility = Visibility.Collapsed;
                        this.StudentsAreNonConstituentsDiagram.Visibility = Visibility.Visible;
                        this.BeforeSchoolStartsConstituentCode.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        enrolled = false;
                        this.ConstituentCodeTimingMode.Visibility = Visibility.Visible;
                        this.StudentsAreConstituentsDiagram.Visibility = Visibility.Collapsed;
                        this.StudentsAreNonConstituentsDiagram.Visibility = Visibility.Collapsed;
                        this.BeforeSchoolStartsConstituentCode.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // With no current students, only the controls set after this block change.
                    // ConstituentCodeTimingMode keeps its previous visibility.
                    enrolled = false;
                }

                // Must follow the branch above so the label copies the combo's final visibility.
                this.ConstituentCodeTimingModeLabel.Visibility = this.ConstituentCodeTimingMode.Visibility;

                this.EnrolledConstituentCode.Visibility = (enrolled ? Visibility.Visible : Visibility.Collapsed);

                // The mode combo, its label and the student diagram appear only when
                // CurrentStudents is set.
                this.ConstituentCodeMode.Visibility = PluginMain.RoleSettings.CurrentStudents ? Visibility.Visible : Visibility.Collapsed;
                this.ConstituentCodeModeLabel.Visibility = this.ConstituentCodeMode.Visibility;

                this.StudentDiagram.Visibility = this.ConstituentCodeMode.Visibility;

                // Permit this to run again.
                this._ignoreRefreshUI = false;
            }
        }

        /// <summary>
        /// This overload has the SelectionChanged handler signature. If it is attached to a combo,
        /// the programmatic SelectedValue change inside RefreshUI re-enters here and the flag
        /// absorbs it.
        /// </summary>
        private void RefreshUI(object sender, SelectionChangedEventArgs e)
        {
            RefreshUI();
        }
    }
}
