/*
 * A WPF page bound to the shared role settings, where parent and grandparent role checkboxes are
 * enabled only while their related student role is checked, and are cleared when disabled. Each
 * checkbox's starting value is stored in an attached property, so that unchecking a role that was
 * on at load can show a warning toast once setup is complete. Save refuses to persist when no role
 * is selected. Listeners learn of each refresh through OnRolesChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelraNor.Settings;

namespace BelraNor.Shell.Settings
{
	public partial class RoleSettingsView : UserControl
	{
		#region Property

		/// <summary>
		/// Attached bool (default false) that holds each checkbox's value as it was when the page
		/// was built.
		/// </summary>
		public static DependencyProperty OriginalValue = DependencyProperty.RegisterAttached("OriginalValue", typeof (bool), typeof (CheckBox), new UIPropertyMetadata(false));

		#endregion

        /// <summary>
        /// Starts true, so any RefreshUI call made before the constructor clears it does nothing.
        /// </summary>
        private bool _ignoreRefreshUI = true;
        public RoleSettingsView()
		{
			InitializeComponent();

			// Initialize control contents
			var roleSettings = PluginMain.RoleSettings;
			DataContext = roleSettings;

            // Cleared only after DataContext is set, so the first refresh sees the bound values.
            _ignoreRefreshUI = false;
			RefreshUI();

			// Track original values
			CurrentStudents.SetValue(OriginalValue, roleSettings.CurrentStudents);
			PastStudents.SetValue(OriginalValue, roleSettings.PastStudents);
			Alumni.SetValue(OriginalValue, roleSettings.Alumni);
			CurrentParents.SetValue(OriginalValue, roleSettings.CurrentParents);
			ParentsOfPastStudents.SetValue(OriginalValue, roleSettings.ParentsOfPastStudents);
			ParentsOfAlumni.SetValue(OriginalValue, roleSettings.ParentsOfAlumni);
			CurrentGrandparents.SetValue(OriginalValue, roleSettings.CurrentGrandparents);
			GrandparentsOfPastStudents.SetValue(OriginalValue, roleSettings.GrandparentsOfPastStudents);
            GrandparentsOfAlumni.SetValue(OriginalValue, roleSettings.GrandparentsOfAlumni);
            ActivityLeader.SetValue(OriginalValue, roleSettings.ActivityLeader);
            Advisor.SetValue(OriginalValue, roleSettings.Advisor);
            Coach.SetValue(OriginalValue, roleSettings.Coach);
            DormSupervisor.SetValue(OriginalValue, roleSettings.DormSupervisor);
            NonTeachingStaff.SetValue(OriginalValue, roleSettings.NonTeachingStaff);
            Teacher.SetValue(OriginalValue, roleSettings.Teacher);
		}

		#region Settings

		public void RefreshUI()
		{
			if (!_ignoreRefreshUI)
			{
                // Raised during the refresh because clearing a dependent checkbox fires Unchecked,
                // which calls RefreshUI again; the guard stops that nested call and means
                // OnRolesChanged fires once per outer call.
                _ignoreRefreshUI = true;
				// IsChecked.Value requires the student checkboxes never to be in the indeterminate
				// (null) state.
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
			if (!enabled)
			{
				checkbox.IsChecked = false;
			}
		}

		public bool Save()
		{
			// Relies on the DataContext set in the constructor being the RoleSettings instance.
			var roleSettings = (RoleSettings)DataContext;

			if (roleSettings.AnyRoles)
			{
				roleSettings.Save(PluginMain.SessionContext);
				return true;
			}
			else
			{
				System.Windows.Forms.MessageBox.Show("At least one type of record must be selected to keep in synch.",
                    PluginMain.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				return false;
			}
		}

		public delegate void RolesChanged(object sender, EventArgs e);
        public event RolesChanged OnRolesChanged;

		#endregion

		#region Event Handlers

		private void RoleChecked(object sender, RoutedEventArgs e)
		{
			RefreshUI();
		}

		private bool _toolTipDismissed;
		private void RoleUnchecked(object sender, RoutedEventArgs e)
		{
			// Check if an original value
			var checkbox = (CheckBox)sender;
			// The toast appears only if it has not been dismissed, setup is complete, and this
			// checkbox was checked when the page loaded.
			if (!_toolTipDismissed
				&& PluginMain.ConnectionSettings.ConfigurationStage == ConfigurationStage.SetupComplete
				&& (bool)checkbox.GetValue(OriginalValue))
			{
				Toast.Visibility = Visibility.Visible;
			}

			RefreshUI();
		}

		private void DismissToolTip(object sender, RoutedEventArgs e)
		{
			// Dismissal lasts for the life of this view, so later unchecks no longer show the
			// toast.
			_toolTipDismissed = true;
			Toast.Visibility = Visibility.Collapsed;
		}
		#endregion
	}
}
