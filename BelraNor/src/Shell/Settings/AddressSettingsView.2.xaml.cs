/*
 * Builds the address, phone and email settings page by sorting Raiser's Edge code table entries
 * against the types found in TorbeRa sync data into matched, Raiser's Edge only and TorbeRa only
 * panels. The constructor binds the page to the shared PluginMain.AddressSettings object. The
 * public Load methods clear and rebuild their own three panels on each call. Phone types found
 * only in Raiser's Edge get a checkbox, and HandleCheckChange writes its state straight into the
 * settings' PhoneTypeExclusions list. Email and web types are kept out of the phone columns
 * through _digitalTypes and shown in their own columns.
 */
using System.Linq;

namespace BelraNor.Shell.Settings
{
    public partial class AddressSettingsView
    {
        #region Constructors

        public AddressSettingsView()
        {
            this.InitializeComponent();
            var settings = PluginMain.AddressSettings;
            this.DataContext = settings;
            // PhoneTypeExclusions must be a list before any load, because LoadPhoneTypes and
            // HandleCheckChange call Any and Add on it without checking for null.
            if (settings.PhoneTypeExclusions == null)
            {
                settings.PhoneTypeExclusions = new System.Collections.Generic.List<int>();
            }
            
            // Update caption to reflect if phones tied to address type are being deleted or marked inactive
            this.Phones_REOnly_Description.Text = $"These types of phones and emails will be {(PluginMain.PhonesTiedToAddresses ? "deleted" : "marked inactive")} in Raiser's Edge and will not be updated in the \"on\" products.  Just specify if there are any that need to stay:";
        }

        #endregion

        #region Private Data

        
        /// <summary>
        /// Type names treated as digital rather than phone. LoadPhoneTypes filters them out by
        /// exact, case-sensitive name, and LoadDigitalTypes uses them as its fixed comparison set.
        /// </summary>
        private System.Collections.Generic.List<string> _digitalTypes = new System.Collections.Generic.List<string> { "Email", "Web address", "CC Email" };
        

        #endregion
        
        #region Public Methods

       
        /// <summary>
        /// Sorts Raiser's Edge address types into three columns: matched by name with the TorbeRa
        /// data, Raiser's Edge only, and TorbeRa only. Panels are cleared first so repeated loads
        /// do not stack.
        /// </summary>
        public void LoadAddressTypes(System.Collections.Generic.IEnumerable<clBLL.nSync.UserExtendedSync> torbeRaData, BelraNor.RE7DataObjects.CodeTableServer addressTypeCodeTableServer)
        {
            this.Addresses_Matched.Children.Clear();
            this.Addresses_REOnly.Children.Clear();
            this.Addresses_WHOnly.Children.Clear();

            // The set compares case-insensitively, so a TorbeRa "home" matches a Raiser's Edge
            // "Home", and the matched label shows the Raiser's Edge spelling.
            var torbeRaAddressTypes = BuildTorbeRaAddressTypeList(torbeRaData);
            // Raiser's Edge keys are visited in sorted order, so each panel lists them
            // alphabetically. A Business type that TorbeRa also has still counts as matched. Only
            // an unmatched Business is held back from the Raiser's Edge only panel, and only while
            // IntegrationManager.UseLegacyBusinessProcessing is off.
            foreach (var raisersEdgeAddressType in from r in addressTypeCodeTableServer.LongDescriptions.Keys orderby r select r)
            {
                // See if this is in TorbeRa Data
                if (torbeRaAddressTypes.Contains(raisersEdgeAddressType))
                {
                    this.AddItem(this.Addresses_Matched, raisersEdgeAddressType, "CheckEntryLabel");

                    // Remove from TorbeRa so that it doesn't get added to TorbeRa Only
                    torbeRaAddressTypes.Remove(raisersEdgeAddressType);
                }
                else if (string.Compare("Business", raisersEdgeAddressType, true) != 0 || IntegrationManager.UseLegacyBusinessProcessing)
                {
                    // Skip business if using the new approach... the values will be shown in the TorbeRa Only 
                    this.AddItem(this.Addresses_REOnly, raisersEdgeAddressType, "EntryLabel");
                }
            }
            // Whatever is left in the set had no Raiser's Edge match, and it comes out already in
            // the set's case-insensitive sorted order.
            foreach (var addressType in torbeRaAddressTypes)
            {
                this.AddItem(this.Addresses_WHOnly, addressType, "EntryLabel");
            }
        }
        
        public void LoadPhoneTypes(System.Collections.Generic.IEnumerable<clBLL.nSync.UserExtendedSync> torbeRaData, BelraNor.RE7DataObjects.CodeTableServer phoneTypeCodeTableServer)
        {
            this.Phones_Matched.Children.Clear();
            this.Phones_REOnly.Children.Clear();
            this.Phones_WHOnly.Children.Clear();

            // Exclusions are read from the settings object bound in the constructor, where the
            // list was made non-null.
            var addressSettings = this.DataContext as BelraNor.Settings.AddressSettings;
            var torbeRaPhoneTypes = BuildTorbeRaPhoneTypeList(torbeRaData);
            // Each LongDescriptions entry pairs a type name (Key) with its integer code id
            // (Value). Filtering digital names out here means they appear only in the digital
            // columns.
            foreach (var raisersEdgePhoneType in from r in phoneTypeCodeTableServer.LongDescriptions where !_digitalTypes.Contains(r.Key) orderby r.Key select r)
            {
                // See if this is in TorbeRa Data
                if (torbeRaPhoneTypes.Contains(raisersEdgePhoneType.Key))
                {
                    this.AddItem(this.Phones_Matched, raisersEdgePhoneType.Key, "CheckEntryLabel");

                    // Remove from TorbeRa so that it doesn't get added to TorbeRa Only
                    torbeRaPhoneTypes.Remove(raisersEdgePhoneType.Key);
                }
                else
                {
                    // Each unmatched type gets a checkbox that carries its code id. The box starts
                    // ticked when that id is already saved in PhoneTypeExclusions; for example, a
                    // saved id of 12 ticks whichever type has code 12.
                    this.AddREPhoneItem(this.Phones_REOnly, raisersEdgePhoneType.Key, raisersEdgePhoneType.Value, addressSettings.PhoneTypeExclusions.Any(r => r == raisersEdgePhoneType.Value));
                }
            }
            foreach (var phoneType in torbeRaPhoneTypes)
            {
                this.AddItem(this.Phones_WHOnly, phoneType, "EntryLabel");
            }
        }

        /// <summary>
        /// Fills the email and web columns from the fixed _digitalTypes list rather than from
        /// TorbeRa data. Because the query only returns types already in that list, every Raiser's
        /// Edge result lands in Matched. Names in the list that are missing from Raiser's Edge show
        /// as TorbeRa only.
        /// </summary>
        public void LoadDigitalTypes(BelraNor.RE7DataObjects.CodeTableServer phoneTypeCodeTableServer)
        {
            this.Digital_Matched.Children.Clear();
            this.Digital_REOnly.Children.Clear();
            this.Digital_WHOnly.Children.Clear();

            // A copy is taken so that removing matched names never shrinks _digitalTypes itself,
            // which later loads and LoadPhoneTypes still read.
            var specificTypes = this._digitalTypes.ToList();
            foreach (var raisersEdgePhoneType in from r in phoneTypeCodeTableServer.LongDescriptions.Keys where _digitalTypes.Contains(r) orderby r select r)
            {
                // See if this is in TorbeRa Data
                if (specificTypes.Contains(raisersEdgePhoneType))
                {
                    this.AddItem(this.Digital_Matched, raisersEdgePhoneType, "CheckEntryLabel");

                    // Remove from TorbeRa so that it doesn't get added to TorbeRa Only
                    specificTypes.Remove(raisersEdgePhoneType);
                }
                else
                {
                    this.AddItem(this.Digital_REOnly, raisersEdgePhoneType, "EntryLabel");
                }
            }
            // Names left in the copy are missing from Raiser's Edge. For example, if only "Email"
            // exists there, "CC Email" and then "Web address" are listed here.
            foreach (var phoneType in from n in specificTypes orderby n select n)
            {
                this.AddItem(this.Digital_WHOnly, phoneType, "EntryLabel");
            }
        }

        #endregion

        #region Private methods
        
        /// <summary>
        /// Collects each distinct address_type across every sync record. Because the set ignores
        /// case, "Home" and "HOME" count once, and the spelling seen first is kept.
        /// </summary>
        private static System.Collections.Generic.SortedSet<string> BuildTorbeRaAddressTypeList(System.Collections.Generic.IEnumerable<clBLL.nSync.UserExtendedSync> torbeRaData)
        {
            var list = new System.Collections.Generic.SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in torbeRaData)
            {
                foreach (clBLL.nUserManagement.AddressExtended addr in item.AddressList)
                {
                    if (!list.Contains(addr.address_type))
                    {
                        list.Add(addr.address_type);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Same as BuildTorbeRaAddressTypeList, but walks each record's PhoneList and uses
        /// phone_type.
        /// </summary>
        private static System.Collections.Generic.SortedSet<string> BuildTorbeRaPhoneTypeList(System.Collections.Generic.IEnumerable<clBLL.nSync.UserExtendedSync> torbeRaData)
        {
            var list = new System.Collections.Generic.SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in torbeRaData)
            {
                foreach (clBLL.nUserManagement.Phone phone in item.PhoneList)
                {
                    if (!list.Contains(phone.phone_type))
                    {
                        list.Add(phone.phone_type);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The style is looked up by resource key; FindResource throws if the key cannot be
        /// resolved.
        /// </summary>
        private void AddItem(System.Windows.Controls.StackPanel panel, string content, string style)
        {
            panel.Children.Add(new System.Windows.Controls.Label { Content = content, Style = (System.Windows.Style)this.FindResource(style) });
        }

        private void AddREPhoneItem(System.Windows.Controls.StackPanel panel, string caption, int id, bool isChecked)
        {
            // The code id travels in CommandParameter so the shared handler can tell which type
            // changed. IsChecked is set before the handlers are attached, so setting the initial
            // state does not fire HandleCheckChange.
            var cb = new System.Windows.Controls.CheckBox { CommandParameter = id, IsChecked = isChecked };
            cb.Checked += this.HandleCheckChange;
            cb.Unchecked += this.HandleCheckChange;
            panel.Children.Add(new System.Windows.Controls.StackPanel { Style = (System.Windows.Style)this.FindResource("EntryBox"), Children = { new System.Windows.Controls.Label { Content = caption }, cb } });
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Mirrors one checkbox into PhoneTypeExclusions. Checking adds the id once, unchecking
        /// removes every copy of it, and a null IsChecked changes nothing.
        /// </summary>
        private void HandleCheckChange(object sender, System.Windows.RoutedEventArgs e)
        {
            var settings = this.DataContext as BelraNor.Settings.AddressSettings;
            var checkbox = sender as System.Windows.Controls.CheckBox;
            if (settings != null && checkbox != null)
            {
                int codeId = (int)checkbox.CommandParameter;
                if (checkbox.IsChecked == true && !settings.PhoneTypeExclusions.Any(r => r == codeId))
                {
                    settings.PhoneTypeExclusions.Add(codeId);
                }
                else if (checkbox.IsChecked == false && settings.PhoneTypeExclusions.Any(r => r == codeId))
                {
                    settings.PhoneTypeExclusions.RemoveAll(r => r == codeId);
                }
            }
        }


        /// <summary>
        /// Each cleanup button passes the code table number for its own type to
        /// ShowCleanupForCodeTable.
        /// </summary>
        private void CleanupAddresses_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ShowCleanupForCodeTable(Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumAddressTypes);
        }

        private void CleanupPhones_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ShowCleanupForCodeTable(Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumPhoneTypes);
        }
        #endregion
        
    }
}
