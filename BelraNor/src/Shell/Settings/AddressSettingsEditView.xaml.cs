/*
 * Edits the shared AddressSettings from PluginMain, bound as the view's DataContext. The
 * description text says phones will be deleted or marked inactive, depending on
 * PluginMain.PhonesTiedToAddresses. When a session context exists, one labelled checkbox is built
 * for each phone type not in TorbeRaTypes. Checking a box adds that type's id to
 * PhoneTypeExclusions, and unchecking removes it, so the settings object changes as the user
 * clicks.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;

namespace BelraNor.Shell.Settings
{
	/// <summary>
	/// Interaction logic for AddressSettingsEditView.xaml
	/// </summary>
	public partial class AddressSettingsEditView : UserControl
    {
        public AddressSettingsEditView()
		{
			InitializeComponent();

			AddressSettings addressSettings = PluginMain.AddressSettings;
            DataContext = addressSettings;
		    Phones_REOnly_Description.Text = $@"These types of phones and emails will be {(PluginMain.PhonesTiedToAddresses ? "deleted" : "marked inactive")} in Raiser's Edge and will not be updated in the ""on"" products.  Just specify if there are any that need to stay:";

			Load();
		}

		private void Load()
		{
			// With no session context, no phone types are loaded and the panel stays empty.
			if (PluginMain.SessionContext == null)
				return;

		    Load(PluginMain.SessionContext);
		}

        public void Load(IBBSessionContext sessionContext)
        {
			CodeTableServer.ClearCache();
            LoadPhoneTypes(CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sessionContext));
        }

        public void LoadPhoneTypes(CodeTableServer phoneTypeCodeTableServer)
        {
            // Clearing first keeps repeated loads from stacking duplicate boxes.
            Phones_REOnly.Children.Clear();
            AddressSettings addressSettings = DataContext as AddressSettings;
            // Types the school side uses (TorbeRaTypes) are left out, so only database-only types
            // get a box. Entries are keyed by description and ordered by it; the value is the type
            // id.
            foreach (var t in phoneTypeCodeTableServer.LongDescriptions.Where(n => !AddressSettings.TorbeRaTypes.Contains(n.Key)).OrderBy(n => n.Key).ToList())
            {
                AddREPhoneItem(Phones_REOnly, t.Key, t.Value, addressSettings.PhoneTypeExclusions.Any(r => r == t.Value));
            }
        }

        private void AddREPhoneItem(StackPanel panel, string caption, int id, bool isChecked)
        {
            // IsChecked is set before the handlers are attached, so the initial state does not
            // fire HandleCheckChange.
            var cb = new CheckBox { CommandParameter = id, IsChecked = isChecked };
            cb.Checked += HandleCheckChange;
            cb.Unchecked += HandleCheckChange;
            panel.Children.Add(new StackPanel { Style = (Style)FindResource("EntryBox"), Children = {new Label { Content = caption}, cb}});
        }

        private void HandleCheckChange(object sender, RoutedEventArgs e)
        {
            AddressSettings addressSettings = DataContext as AddressSettings;
            var cb = sender as CheckBox;
            if (addressSettings == null || cb == null)
                return;
            // CommandParameter carries the phone type id set in AddREPhoneItem.
            var id = (int) cb.CommandParameter;
            // IsChecked is nullable, so an indeterminate (null) state leaves the list unchanged.
            if (cb.IsChecked == true)
            {
                // This guard keeps ids unique: checking type 5 when 5 is already listed adds
                // nothing.
                if (!addressSettings.PhoneTypeExclusions.Any(r => r == id))
                    addressSettings.PhoneTypeExclusions.Add(id);
            }
            else if (cb.IsChecked == false)
            {
                if (addressSettings.PhoneTypeExclusions.Any(r => r == id))
                    addressSettings.PhoneTypeExclusions.RemoveAll(r => r == id);
            }
        }
	}
}
