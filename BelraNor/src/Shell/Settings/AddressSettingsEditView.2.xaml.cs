/*
 * Edits the plugin's AddressSettings, which becomes the DataContext. The description sentence is
 * worded by whether phones are tied to addresses. Each phone type gets a checkbox that adds its
 * code id to PhoneTypeExclusions or removes it, writing straight into that shared settings object.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;

namespace BelraNor.Shell.Settings
{
    public partial class AddressSettingsEditView : UserControl
    {
        public AddressSettingsEditView()
        {
            InitializeComponent();
            var addressSettings = PluginMain.AddressSettings;
            DataContext = addressSettings;
            Phones_REOnly_Description.Text = string.Format(
                "These types of phones and emails will be {0} in Raiser's Edge "
                + "and will not be updated in the \"on\" products.  Just specify if there are any that need to stay:"
                , PluginMain.PhonesTiedToAddresses ? "deleted" : "marked inactive");

            Load();
        }

        private void Load()
        {
            // Without a session context nothing further is loaded here.
            if (PluginMain.SessionContext != null) Load(PluginMain.SessionContext);
        }

        /// <summary>
        /// Rebuilds the list from scratch, so it can be called again. Types in TorbeRaTypes are
        /// left out; the rest are sorted by description. A box is checked when its code id is
        /// already in PhoneTypeExclusions.
        /// </summary>
        public void LoadPhoneTypes(CodeTableServer phoneTypeCodeTableServer)
        {
            Phones_REOnly.Children.Clear();
            var currData = DataContext as AddressSettings;
            // Each entry's key is the text shown as the caption, and its value is the code id
            // stored on the checkbox.
            foreach (var n in phoneTypeCodeTableServer.LongDescriptions.Where(n=> !AddressSettings.TorbeRaTypes.Contains(n.Key)).OrderBy(n=>n.Key))
            {
                AddREPhoneItem(Phones_REOnly, n.Key, n.Value, currData.PhoneTypeExclusions.Any(r=>r == n.Value));
            }
        }

        private void AddREPhoneItem(Panel panel, string caption, int id, bool isChecked)
        {
            // IsChecked is set in the initializer before the handlers are attached, so building
            // the list never fires HandleCheckChange or alters PhoneTypeExclusions. The id travels
            // in CommandParameter for the handler to read back.
            var checkBox = new CheckBox { CommandParameter = id, IsChecked = isChecked };
            checkBox.Checked += HandleCheckChange;
            checkBox.Unchecked += HandleCheckChange;
            panel.Children.Add(new StackPanel
                                {
                                    Style = (Style) FindResource("EntryBox"),
                                    Children = {new Label { Content = caption }, checkBox}
                                });
        }

        /// <summary>
        /// Checked and Unchecked both land here. A checked box adds its id only if it is absent, an
        /// unchecked one removes every copy of it, and the indeterminate null state changes
        /// nothing. Example: checking id 4 adds 4; unchecking it removes all 4s.
        /// </summary>
        private void HandleCheckChange(object sender, RoutedEventArgs e)
        {
            var addressSettings = DataContext as AddressSettings;
            var checkBox = sender as CheckBox;
            if (addressSettings != null && checkBox != null)
            {
                // Unboxes the int that AddREPhoneItem stored; this handler is attached only to
                // boxes made there.
                var codeId = (int)checkBox.CommandParameter;
                if (checkBox.IsChecked == true)
                {
                    if (!addressSettings.PhoneTypeExclusions.Any(r => r == codeId))
                    {
                        addressSettings.PhoneTypeExclusions.Add(codeId);
                    }
                }
                else if (checkBox.IsChecked == false && addressSettings.PhoneTypeExclusions.Any(r => r == codeId))
                {
                    addressSettings.PhoneTypeExclusions.RemoveAll(r=>r == codeId);
                }
            }
        }
    }
}
