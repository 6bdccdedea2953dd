/*
 * A WPF page where the user reviews and saves data settings before moving on. The constructor
 * clears a code table cache, builds the XAML, shows or hides sections from the current role
 * settings, and redraws whenever roles change. It also records the included role list as it was on
 * entry. Save writes each settings group, then compares the role list with that snapshot to record
 * a pending role change. The side links scroll the page by animating an attached property, because
 * ScrollViewer's own VerticalOffset is read-only.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BelraNor.RE7DataObjects;
using BelraNor.Shell.Settings;
using BelraNor.Settings;

namespace BelraNor.Shell.ReviewChanges
{
	/// <summary>
	/// Interaction logic for ReviewDataSettingsView.xaml
	/// </summary>
	public partial class ReviewDataSettingsView : UserControl
	{
		/// <summary>
		/// Attached double, default 0.0, whose change callback scrolls any ScrollViewer it is set
		/// on. AnimateScroll targets it, so each animation frame moves the scroll position.
		/// </summary>
		public static DependencyProperty VerticalOffsetProperty = DependencyProperty.RegisterAttached("VerticalOffset", typeof(double), typeof(ReviewDataSettingsView), new UIPropertyMetadata(0.0, OnVerticalOffsetChanged));

		private WPFHost _host;
		private UIElement _parent;
		/// <summary>
		/// Role list as it stood when the page opened; SaveRoleChanges compares the saved list
		/// against it.
		/// </summary>
		private string _originalRoleList;
		/// <summary>
		/// Starts true so RefreshUI does nothing until the controls exist; it is also raised during
		/// a refresh to block nested calls.
		/// </summary>
		private bool _ignoreRefreshUI = true;

		public ReviewDataSettingsView(WPFHost host, UIElement parent)
		{
			_host = host;
			_parent = parent;
			CodeTableServer.ClearCache();
			InitializeComponent();
			// The flag is lowered only after InitializeComponent, so the first refresh has
			// controls to update.
			_ignoreRefreshUI = false;
			RefreshUI(null, null);
			RoleSettings.OnRolesChanged += new RoleSettingsView.RolesChanged(RefreshUI);
			// The snapshot is taken before the user can edit anything, so it holds the list on
			// entry.
			_originalRoleList = PluginMain.RoleSettings.IncludedRoleList;
		}

		public void RefreshUI(object sender, EventArgs e)
		{
			if (!_ignoreRefreshUI)
			{
				// A RefreshUI call that arrives while the child views refresh returns at once
				// instead of recursing.
				_ignoreRefreshUI = true;

				ParentsAndGrandparentsCaption.Visibility = (PluginMain.RoleSettings.AnyRelationshipRoles ? Visibility.Visible : Visibility.Collapsed);
				ParentsAndGrandparentsSection.Visibility = ParentsAndGrandparentsCaption.Visibility;
				ParentsAndGrandparentsLink.Visibility = ParentsAndGrandparentsCaption.Visibility;

				StudentsCaption.Visibility = (PluginMain.RoleSettings.AnyStudentRoles ? Visibility.Visible : Visibility.Collapsed);
				StudentsSection.Visibility = StudentsCaption.Visibility;
				StudentsLink.Visibility = StudentsCaption.Visibility;

				EmployeesCaption.Visibility = (PluginMain.RoleSettings.AnyEmployeeRoles ? Visibility.Visible : Visibility.Collapsed);
				EmployeesSection.Visibility = EmployeesCaption.Visibility;
				EmployeesLink.Visibility = EmployeesCaption.Visibility;

				// Caption choice: parents and grandparents gives "Parents and Grandparents",
				// parents alone gives "Parents", and every other case, including neither, gives
				// "Grandparents".
				if (PluginMain.RoleSettings.AnyParentRoles && PluginMain.RoleSettings.AnyGrandparentRoles)
				{
					ParentsAndGrandparentsCaption.Text = "Parents and Grandparents";
				}
				else if (PluginMain.RoleSettings.AnyParentRoles)
				{
					ParentsAndGrandparentsCaption.Text = "Parents";
				}
				else
				{
					ParentsAndGrandparentsCaption.Text = "Grandparents";
				}
				ParentsAndGrandparentsLinkText.Text = ParentsAndGrandparentsCaption.Text;
				ParentSettings.RefreshUI();
				StudentSettings.RefreshUI();
				EmployeeSettings.RefreshUI();

				_ignoreRefreshUI = false;
			}
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			// The page moves to downloads only when Save succeeds; with no roles selected the user
			// stays here.
			if (Save())
			{
				_host.LoadPage(new DownloadUpdatesView(_host));
			}
		}

		private bool Save()
		{
			// With no roles chosen nothing is written, not even the other settings groups.
			if (!PluginMain.RoleSettings.AnyRoles)
			{
				System.Windows.Forms.MessageBox.Show("At least one type of record must be selected to keep in synch.", PluginMain.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
				return false;
			}
			PluginMain.AddressSettings.Save(PluginMain.SessionContext);
			PluginMain.ConnectionSettings.Save(PluginMain.SessionContext);
			PluginMain.DataScrubbingSettings.Save(PluginMain.SessionContext);
			PluginMain.EmployeeSettings.Save(PluginMain.SessionContext);
			PluginMain.ParentSettings.Save(PluginMain.SessionContext);
			PluginMain.StudentSettings.Save(PluginMain.SessionContext);
			// Role changes are saved after the other groups, and the integration cache is cleared
			// last.
			SaveRoleChanges();
			IntegrationManager.ClearCache();
			return true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			PluginMain.ClearSettingCache();
			_host.LoadPage(_parent);
		}

		private void AdvancedSettings_Click(object sender, RoutedEventArgs e)
		{
			Save();
			_host.LoadPage(new AdvancedSettingsView(_host));
		}

		private void SaveRoleChanges()
		{
			RoleSettings settings = PluginMain.RoleSettings;
			settings.Save(PluginMain.SessionContext);

			string currentRoleList = settings.IncludedRoleList;

			// Nothing is recorded when the role list is unchanged since the page opened.
			if (_originalRoleList != currentRoleList)
			{
				UnconfirmedRecords records = PluginMain.UnconfirmedRecords;
				// A pending change keeps its first OriginalRoleList so the confirmation compares
				// against the list before any edits; only NewRoleList moves. If the list is set
				// back to that original, the pending change is cleared.
				if (records.RolesChanged)
				{
					if (records.OriginalRoleList != currentRoleList)
					{
						records.NewRoleList = currentRoleList;
						records.Save(PluginMain.SessionContext);
					}
					else
					{
						records.RolesChanged = false;
						records.NewRoleList = currentRoleList;
						records.Save(PluginMain.SessionContext);
					}
				}
				else
				{
					// Example: the page opens with "A,B" and the user saves "A,C". This records
					// Original "A,B" and New "A,C". On a later visit that changes "A,C" back to
					// "A,B", the branch above finds Original equal to current and clears the
					// pending change.
					records.RolesChanged = true;
					records.OriginalRoleList = _originalRoleList;
					records.NewRoleList = currentRoleList;
					records.Save(PluginMain.SessionContext);
				}
			}
		}

		private void ConnectionSettings_Click(object sender, RoutedEventArgs e)
		{
			ScrollTo(ConnectionSettings);
		}

		private void ParentSettings_Click(object sender, RoutedEventArgs e)
		{
			ScrollTo(ParentSettings);
		}

		private void StudentSettings_Click(object sender, RoutedEventArgs e)
		{
			ScrollTo(StudentSettings);
		}

		private void EmployeeSettings_Click(object sender, RoutedEventArgs e)
		{
			ScrollTo(EmployeeSettings);
		}

		private void AddressSettings_Click(object sender, RoutedEventArgs e)
		{
			ScrollTo(AddressSettings);
		}

		private void DataScrubbingSettings_Click(object sender, RoutedEventArgs e)
		{
			ScrollTo(DataScrubbingSettings);
		}

		private void ScrollTo(UIElement element)
		{
			// TranslatePoint gives the element's top relative to the visible area; adding the
			// current offset turns it into a content offset. For example, an element 150 below the
			// top while scrolled to 300 gives a target of 450.
			Point elementOffset = element.TranslatePoint(new Point(), MainScrollViewer);
			AnimateScroll(MainScrollViewer, elementOffset.Y + MainScrollViewer.VerticalOffset);
		}

		private static void AnimateScroll(ScrollViewer scrollViewer, double ToValue)
		{
			DoubleAnimation doubleAnimation = new DoubleAnimation();
			// The animation starts from the current offset, so the scroll glides from where the
			// view is now to the target over 400 ms.
			doubleAnimation.From = scrollViewer.VerticalOffset;
			doubleAnimation.To = ToValue;

			doubleAnimation.Duration = new TimeSpan(0, 0, 0, 0, 400);
			Storyboard storyboard = new Storyboard();
			storyboard.Children.Add(doubleAnimation);
			Storyboard.SetTarget(doubleAnimation, scrollViewer);
			Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath(VerticalOffsetProperty));
			storyboard.Begin();
		}

		private static void OnVerticalOffsetChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			// Targets that are not a ScrollViewer are ignored.
			if (target is ScrollViewer scrollViewer)
				scrollViewer.ScrollToVerticalOffset((double)e.NewValue);
		}
	}
}
