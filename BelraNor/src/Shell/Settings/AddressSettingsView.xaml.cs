/*
 * Builds a settings page that compares the address, phone and digital type code tables from a
 * session with the types found in a collection of synced user records, placing each name in a
 * matched, code-table-only or synced-data-only panel. Load clears the code table cache and then
 * runs the three loaders, each of which empties its own panels first so a reload does not
 * duplicate entries. Phone types shown only in the code table get checkboxes whose changes add or
 * remove their code id in the PhoneTypeExclusions list of the AddressSettings held as DataContext.
 * The cleanup handlers open a cleanup window for one table and then reload every group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;
using clBLL.nSync;

namespace BelraNor.Shell.Settings
{
    /// <summary>
    /// Interaction logic for AddressSettingsView.xaml
    /// </summary>
    public partial class AddressSettingsView : UserControl
    {
        /// <summary>
        /// Names treated as digital types: they are filtered out of the phone group and shown only
        /// in the digital group. List.Contains compares them case-sensitively.
        /// </summary>
        private List<String> _digitalTypes = new List<string> { "Email", "Web address", "CC Email" };

        public AddressSettingsView()
        {
            InitializeComponent();

            var settings = PluginMain.AddressSettings;
            DataContext = settings;
            // PhoneTypeExclusions must be non-null before LoadPhoneTypes and HandleCheckChange
            // call Any, Add or RemoveAll on it.
            if (settings.PhoneTypeExclusions == null)
                settings.PhoneTypeExclusions = new List<int>();
            // The verb follows PluginMain.PhonesTiedToAddresses: "deleted" when true, otherwise
            // "marked inactive".
            Phones_REOnly_Description.Text = String.Format("These types of phones and emails will be {0} in Raiser's Edge and will not be updated in the \"on\" products.  Just specify if there are any that need to stay:", PluginMain.PhonesTiedToAddresses ? "deleted" : "marked inactive");
        }

        public void Load(IEnumerable<UserExtendedSync> torbeRaData, IBBSessionContext sessionContext)
        {
            // Runs before the GetCodeTableServer calls below, including on the reload that follows
            // a cleanup.
            CodeTableServer.ClearCache();
            LoadAddressTypes(torbeRaData, CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumAddressTypes, sessionContext));
            LoadPhoneTypes(torbeRaData, CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sessionContext));
            // Digital types are entries of the phone type table, so the same table is fetched
            // again and filtered by _digitalTypes.
            LoadDigitalTypes(CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, sessionContext));
        }

        public void LoadAddressTypes(IEnumerable<UserExtendedSync> torbeRaData, CodeTableServer addressTypeCodeTableServer)
        {
            Addresses_Matched.Children.Clear();
            Addresses_REOnly.Children.Clear();
            Addresses_WHOnly.Children.Clear();

            // The set ignores case, so a synced type "home" matches a code table entry "Home".
            var torbeRaAddressTypes = BuildTorbeRaAddressTypeList(torbeRaData);

            // Each matched name is removed from the set, so after this loop the set holds only
            // names absent from the code table.
            foreach (var sName in addressTypeCodeTableServer.LongDescriptions.Keys.OrderBy(n => n))
            {
                if (torbeRaAddressTypes.Contains(sName))
                {
                    AddItem(Addresses_Matched, sName, "CheckEntryLabel");
                    torbeRaAddressTypes.Remove(sName);
                }
                else
                {
                    // A code-table-only name is listed only when it is not "Business" in any case
                    // and legacy business processing is off; with legacy processing on, this panel
                    // stays empty.
                    if (String.Compare("Business", sName, StringComparison.CurrentCultureIgnoreCase) != 0 && !IntegrationManager.UseLegacyBusinessProcessing)
                    {
                        AddItem(Addresses_REOnly, sName, "EntryLabel");
                    }
                }
            }

            foreach (var sName in torbeRaAddressTypes) //what remains at this point are the leftover WH address types
            {
                AddItem(Addresses_WHOnly, sName, "EntryLabel");
            }
        }

        public void LoadPhoneTypes(IEnumerable<UserExtendedSync> torbeRaData, CodeTableServer phoneTypeCodeTableServer)
        {
            Phones_Matched.Children.Clear();
            Phones_REOnly.Children.Clear();
            Phones_WHOnly.Children.Clear();
            var settings = (this.DataContext as AddressSettings);

            var torbeRaPhoneTypes = BuildTorbeRaPhoneTypeList(torbeRaData);

            // Digital names are excluded by a case-sensitive check, so an entry spelled "email"
            // would still appear among the phones.
            foreach (var codeDefinition in phoneTypeCodeTableServer.LongDescriptions.Where(n => !_digitalTypes.Contains(n.Key)).OrderBy(n => n.Key))
            {
                if (torbeRaPhoneTypes.Contains(codeDefinition.Key))
                {
                    AddItem(Phones_Matched, codeDefinition.Key, "CheckEntryLabel");
                    torbeRaPhoneTypes.Remove(codeDefinition.Key);
                }
                else
                {
                    // The value is the code id; the box starts checked when that id is already in
                    // PhoneTypeExclusions.
                    AddREPhoneItem(Phones_REOnly, codeDefinition.Key, codeDefinition.Value, settings.PhoneTypeExclusions.Any(r => r == codeDefinition.Value));
                }
            }

            foreach (var sName in torbeRaPhoneTypes) //what remains at this point are the leftover WH phone types
            {
                AddItem(Phones_WHOnly, sName, "EntryLabel");
            }
        }

        public void LoadDigitalTypes(CodeTableServer phoneTypeCodeTableServer)
        {
            Digital_Matched.Children.Clear();
            Digital_REOnly.Children.Clear();
            Digital_WHOnly.Children.Clear();

            // A copy, so removing matched names leaves the field intact; whatever the table lacks
            // is left over for the last panel.
            var unmatchedDigitalTypes = _digitalTypes.ToList();

            foreach (var codeDefinition in phoneTypeCodeTableServer.LongDescriptions.Keys
                .Where(n => _digitalTypes.Contains(n))
                .OrderBy(n => n))
            {
                if (unmatchedDigitalTypes.Contains(codeDefinition))
                {
                    AddItem(Digital_Matched, codeDefinition, "CheckEntryLabel");
                    unmatchedDigitalTypes.Remove(codeDefinition);
                }
                else
                {
                    AddItem(Digital_REOnly, codeDefinition, "EntryLabel");
                }
            }

            // Leftovers are sorted before display.
            foreach (var sName in unmatchedDigitalTypes.OrderBy(n => n)) //what remains at this point are the leftover WH digital types
            {
                AddItem(Digital_WHOnly, sName, "EntryLabel");
            }
        }

        /// <summary>
        /// Gathers distinct address_type values across every person's AddressList; a type differing
        /// only in case from one already held is not added, so the first spelling seen is kept.
        /// </summary>
        private static SortedSet<string> BuildTorbeRaAddressTypeList(IEnumerable<UserExtendedSync> torbeRaData)
        {
            var TorbeRaAddressTypes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var person in torbeRaData)
            {
                foreach (var address in person.AddressList)
                {
                    if (!TorbeRaAddressTypes.Contains(address.address_type))
                    {
                        TorbeRaAddressTypes.Add(address.address_type);
                    }
                }
            }
            return TorbeRaAddressTypes;
        }

        /// <summary>
        /// Same as the address builder, over each person's PhoneList and phone_type.
        /// </summary>
        private static SortedSet<string> BuildTorbeRaPhoneTypeList(IEnumerable<UserExtendedSync> torbeRaData)
        {
            var TorbeRaPhoneTypes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var person in torbeRaData)
            {
                foreach (var phone in person.PhoneList)
                {
                    if (!TorbeRaPhoneTypes.Contains(phone.phone_type))
                    {
                        TorbeRaPhoneTypes.Add(phone.phone_type);
                    }
                }
            }
            return TorbeRaPhoneTypes;
        }

        private void AddItem(StackPanel panel, string content, string style)
        {
            panel.Children.Add(new Label() { Content = content, Style = (Style)this.FindResource(style) });
        }

        private void AddREPhoneItem(StackPanel panel, String caption, int id, bool isChecked)
        {
            // The code id travels in CommandParameter so the shared handler can tell which phone
            // type changed.
            CheckBox checkBox = new CheckBox () { CommandParameter = id, IsChecked = isChecked};
            // Handlers are attached after IsChecked is set in the initializer, so the starting
            // state does not fire them.
            checkBox.Checked += HandleCheckChange;
            checkBox.Unchecked += HandleCheckChange;

            panel.Children.Add(new StackPanel() {
                Style = (Style)this.FindResource("EntryBox"),
                Children = { 
                    new Label() { Content = caption },
                    checkBox
                }
            });
        }

        private void HandleCheckChange(object sender, RoutedEventArgs e)
        {
            var settings = (this.DataContext as AddressSettings);
            var checkBox = sender as CheckBox;
            if (settings != null && checkBox != null )
            {
                int codeId = (int)checkBox.CommandParameter;
                // IsChecked is a nullable bool; an indeterminate (null) state changes nothing.
                if (checkBox.IsChecked == true)
                {
                    // The Any check keeps each id at most once; unchecking removes every copy.
                    if (!settings.PhoneTypeExclusions.Any(r => r == codeId))
                    {
                        settings.PhoneTypeExclusions.Add(codeId);
                    }
                }
                else if (checkBox.IsChecked == false) { 
                    if (settings.PhoneTypeExclusions.Any(r => r == codeId))
                    {
                        settings.PhoneTypeExclusions.RemoveAll(r => r == codeId);
                    }
                }
            }

        }

        private void CleanupAddresses_Click(object sender, RoutedEventArgs e)
        {
            ShowCleanupForCodeTable(ECodeTableNumbers.tbnumAddressTypes);
        }

        private void CleanupPhones_Click(object sender, RoutedEventArgs e)
        {
            ShowCleanupForCodeTable(ECodeTableNumbers.tbnumPhoneTypes);
        }

        private void ShowCleanupForCodeTable(ECodeTableNumbers tableId)
        {
            CodeTableServer.OpenTableEntryCleanup(tableId, PluginMain.SessionContext);
            // Reloads from IntegrationManager.TorbeRaData so the panels show the table as it
            // stands after the cleanup window.
            Load(IntegrationManager.TorbeRaData, PluginMain.SessionContext);
        }
    }
}
