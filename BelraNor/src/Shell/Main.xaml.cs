/*
 * Shows a list of pending sync items beside a side-by-side comparison of each item's existing
 * record and its modified record, and lets the user link, save or open the selected item. Loading
 * runs on a BackgroundWorker that reads IntegrationManager.SyncItems; the list is then rebuilt
 * from that collection and its first entry is selected. The selection drives the detail panel.
 * detailItem holds the current item, and the grid is rebuilt row by row through AddHeaderRow and
 * AddCompareRow, which share the rowIndex counter. Saving persists the item and pushes its
 * repository map through the gateway, then removes the item from both the manager's list and the
 * bound collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Reflection;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;
using BelraNor.RE7DataObjects.Contracts;
using System.Diagnostics;
using BelraNor.Shell.ReviewChanges;
using System.Globalization;

namespace BelraNor.Shell
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : UserControl
    {
        /// <summary>
        /// Created on the first LoadData and reused afterwards, so its handlers are attached only
        /// once however many refreshes run.
        /// </summary>
        private BackgroundWorker loadDataWorker;
        /// <summary>
        /// Item shown in the detail panel, or null when nothing is selected; every action handler
        /// returns early when it is null.
        /// </summary>
        private SyncItem detailItem;

        private WPFHost host;

        /// <summary>
        /// Next free grid row for the detail builders. Each header or compare row that is actually
        /// added increments it, and DisplayDetailData resets it to zero.
        /// </summary>
        private Int32 rowIndex;

        public Main(WPFHost host)
        {
            this.host = host;

            InitializeComponent();

            QAQuickBar.Initialize(host);

            // The list is first filled when the control is loaded, straight from
            // IntegrationManager.SyncItems on the UI thread; later refreshes go through LoadData.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeListView();
        }
        
        private void LoadData() 
        {
            if (loadDataWorker == null)
            {
                loadDataWorker = new BackgroundWorker() 
                {
                    WorkerReportsProgress = true
                };

                loadDataWorker.DoWork += new DoWorkEventHandler(loadDataWorker_DoWork);
                loadDataWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(loadDataWorker_Completed);
            }

            // Refresh is disabled while the worker runs, because RunWorkerAsync throws if the
            // worker is still busy; loadDataWorker_Completed enables it again.
            RefreshArrows.IsEnabled = false;
            ProgressBar1.Visibility = Visibility.Visible;
            ProgressBar1.IsIndeterminate = true;

            loadDataWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a worker thread and reads SyncItems only so that its getter's work happens off
        /// the UI thread, discarding the value. Exceptions are logged here, so the completed
        /// handler still rebuilds the list from whatever SyncItems returns.
        /// </summary>
        private void loadDataWorker_DoWork(object sender, DoWorkEventArgs e) 
        {
            try
            {
                var ignore = IntegrationManager.SyncItems;
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
        }

        /// <summary>
        /// Runs back on the UI thread. The progress bar and refresh button are reset outside the
        /// try, so the UI is restored even if rebuilding the list throws.
        /// </summary>
        private void loadDataWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                InitializeListView();
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
            }
            ProgressBar1.Visibility = Visibility.Hidden;
            ProgressBar1.IsIndeterminate = false;
            RefreshArrows.IsEnabled = true;
        }

        /// <summary>
        /// Wraps SyncItems in a new ObservableCollection so that removals in Save_Click update the
        /// list view. Selecting index 0 raises SelectionChanged, which fills the detail panel, and
        /// the code-table combo is repopulated on every call.
        /// </summary>
        private void InitializeListView()
        {
            ItemsListView.ItemsSource = new ObservableCollection<SyncItem>(IntegrationManager.SyncItems);
            SelectListItem(0);
            LoadCodeTables();
        }

        private void SelectListItem(Int32 index)
        {
            // Returns without selecting when the list is empty, so index 0 is read only when at
            // least one item exists.
            if (ItemsListView.Items.Count == 0)
            {
                return;
            }

            ItemsListView.SelectedItem = ItemsListView.Items[index];
            // Forces layout so that the selected item's container exists; before the list has
            // rendered, ContainerFromItem can return null.
            ItemsListView.UpdateLayout();

            ListBoxItem listBoxItem = (ListBoxItem)ItemsListView.ItemContainerGenerator.ContainerFromItem(ItemsListView.SelectedItem);

            // Moves focus to the row so keyboard navigation starts from the selection; if no
            // container was generated, the selection still stands without focus.
            if (listBoxItem != null)
            {
                listBoxItem.Focus();
            }
        }

        /// <summary>
        /// Removes the generated child elements from the detail grid while leaving its row
        /// definitions in place, and hides the action buttons until an item is shown again.
        /// </summary>
        private void HideDetailData()
        {
            ActionButtons.Visibility = Visibility.Hidden;
            DetailGrid.Children.Clear();
        }

        /// <summary>
        /// Builds the detail grid from top to bottom: a general-information header, ten compare
        /// rows, address rows only for a linked item, and a roles header last.
        /// </summary>
        private void DisplayDetailData()
        {
            if (detailItem == null)
            {
                return;
            }

            ActionButtons.Visibility = Visibility.Visible;
            // Opening the item in the other system needs an existing record, so the button is
            // hidden for unlinked items.
            OpenInRE.Visibility = detailItem.ExistingRecord == null ? Visibility.Hidden : Visibility.Visible;
            
            rowIndex = 0;

            AddHeaderRow("General Information");

            // A linked item is compared field by field; Date of Birth and Gender go through the
            // typed overloads, which format both sides.
            if (detailItem.ExistingRecord != null)
            {
                AddCompareRow("First Name", detailItem.ExistingRecord.FirstName, detailItem.ModifiedRecord.FirstName);
                AddCompareRow("Last Name", detailItem.ExistingRecord.LastName, detailItem.ModifiedRecord.LastName);
                AddCompareRow("Title", detailItem.ExistingRecord.Title1, detailItem.ModifiedRecord.Title1);
                AddCompareRow("Middle Name", detailItem.ExistingRecord.MiddleName, detailItem.ModifiedRecord.MiddleName);
                AddCompareRow("Suffix", detailItem.ExistingRecord.Suffix1, detailItem.ModifiedRecord.Suffix1);
                AddCompareRow("Maiden Name", detailItem.ExistingRecord.MaidenName, detailItem.ModifiedRecord.MaidenName);
                AddCompareRow("Nick Name", detailItem.ExistingRecord.NickName, detailItem.ModifiedRecord.NickName);
                AddCompareRow("Date of Birth", detailItem.ExistingRecord.DateOfBirth, detailItem.ModifiedRecord.DateOfBirth);
                AddCompareRow("Gender", detailItem.ExistingRecord.Gender, detailItem.ModifiedRecord.Gender);
                AddCompareRow("Religion", detailItem.ExistingRecord.Religion, detailItem.ModifiedRecord.Religion);
            }
            else
            {
                // Without an existing record the left column shows the "<unlinked>" marker, and
                // date and gender are converted to strings here. Because the marker is never
                // blank, every row is drawn and styled as a difference unless the modified value
                // is that same text.
                AddCompareRow("First Name", "<unlinked>", detailItem.ModifiedRecord.FirstName);
                AddCompareRow("Last Name", "<unlinked>", detailItem.ModifiedRecord.LastName);
                AddCompareRow("Title", "<unlinked>", detailItem.ModifiedRecord.Title1);
                AddCompareRow("Middle Name", "<unlinked>", detailItem.ModifiedRecord.MiddleName);
                AddCompareRow("Suffix", "<unlinked>", detailItem.ModifiedRecord.Suffix1);
                AddCompareRow("Maiden Name", "<unlinked>", detailItem.ModifiedRecord.MaidenName);
                AddCompareRow("Nick Name", "<unlinked>", detailItem.ModifiedRecord.NickName);
                AddCompareRow("Date of Birth", "<unlinked>", GetDateTimeString(detailItem.ModifiedRecord.DateOfBirth));
                AddCompareRow("Gender", "<unlinked>", GetGenderString(detailItem.ModifiedRecord.Gender));
                AddCompareRow("Religion", "<unlinked>", detailItem.ModifiedRecord.Religion);
            }

            // Addresses are compared only when there is an existing record to match them against.
            if (detailItem.ExistingRecord != null)
            {
                DisplayAddresses();
            }

            AddHeaderRow("Roles - " + detailItem.DisplayRoleList);
        }

        /// <summary>
        /// Pairs each existing address with the first modified address of the same Type. Existing
        /// addresses with no match produce no rows, and neither do modified addresses with no
        /// existing counterpart.
        /// </summary>
        private void DisplayAddresses()
        {
            AddHeaderRow("Addresses");

            foreach (IAddress address in detailItem.ExistingRecord.Addresses)
            {
                // The cast to Address is needed to read Type; an IAddress of any other
                // implementation throws InvalidCastException here.
                var concreteAddress = (Address)address;

                string type = concreteAddress.Type;

                IAddress modifiedAddress = findModifiedAddress(type);

                if (modifiedAddress != null)
                {
                    // Only the first row of an address carries the type as its label. The rows
                    // after it use an empty label so the address reads as one block, and lines
                    // that are blank on both sides are dropped by AddCompareRow.
                    AddCompareRow(type, concreteAddress.Block, modifiedAddress.Block);
                    AddCompareRow(String.Empty, concreteAddress.City, modifiedAddress.City);
                    AddCompareRow(String.Empty, concreteAddress.State, modifiedAddress.State);
                    AddCompareRow(String.Empty, concreteAddress.Zipcode, modifiedAddress.Zipcode);
                    AddCompareRow(String.Empty, concreteAddress.Country, modifiedAddress.Country);
                    AddCompareRow(String.Empty, concreteAddress.Region, modifiedAddress.Region);

                    foreach (IPhone phone in concreteAddress.Phones)
                    {
                        // Only active existing phones are compared, each against the first active
                        // modified phone of the same type on the matched address; phones without a
                        // match are not shown.
                        if (!phone.Inactive)
                        {
                            string phoneType = phone.Type;
                            var modifiedPhone = findModifiedPhone(modifiedAddress, phoneType);

                            if (modifiedPhone != null)
                            {
                                AddCompareRow(String.Empty, phone.Number, modifiedPhone.Number);
                            }
                        }
                    }
                }
            }
        }
        
        #region UIElement Helpers

        /// <summary>
        /// Header rows span all three columns (label, existing, modified) and use the
        /// DetailHeaderLabel style; FindResource throws if that resource cannot be found.
        /// </summary>
        private void AddHeaderRow(String labelText)
        {
            DetailGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});

            var tb = new TextBlock
            {
                Text = labelText,
                Style = (Style)FindResource("DetailHeaderLabel")
            };
            
            Grid.SetRow(tb, rowIndex);
            Grid.SetColumn(tb, 0);
            Grid.SetColumnSpan(tb, 3);

            DetailGrid.Children.Add(tb);

            rowIndex++;
        }

        private void AddCompareRow(String labelText, global::BelraNor.RE7DataObjects.Contracts.Gender existingValue, global::BelraNor.RE7DataObjects.Contracts.Gender modifiedValue)
        {
            AddCompareRow(labelText, GetGenderString(existingValue), GetGenderString(modifiedValue));
        }

        private void AddCompareRow(String labelText, DateTime? existingValue, DateTime? modifiedValue)
        {
            AddCompareRow(labelText, GetDateTimeString(existingValue), GetDateTimeString(modifiedValue));
        }

        /// <summary>
        /// Null and DateTime.MinValue both mean "no date" and give an empty string, which
        /// AddCompareRow treats as blank; any other value uses the current culture's short date
        /// pattern "d".
        /// </summary>
        private static String GetDateTimeString(DateTime? value)
        {
            if (value.HasValue && value != DateTime.MinValue)
            {
                return value.Value.ToString("d", CultureInfo.CurrentCulture);
            }

            return String.Empty;
        }

        /// <summary>
        /// Returns the enum member's name. For a value with no named member, Enum.GetName returns
        /// null, which AddCompareRow treats as blank.
        /// </summary>
        private static String GetGenderString(global::BelraNor.RE7DataObjects.Contracts.Gender value)
        {
            return Enum.GetName(typeof(global::BelraNor.RE7DataObjects.Contracts.Gender), value);
        }

        /// <summary>
        /// Adds one three-column row, or nothing when both values are null, empty or whitespace.
        /// The comparison is exact and case-sensitive, so "Smith" against "smith" marks both cells
        /// with DetailDiffLabel. A null or empty value leaves its cell empty, while a
        /// whitespace-only value still gets a label.
        /// </summary>
        private void AddCompareRow(String labelText, String existingValue, String modifiedValue)
        {
            if (String.IsNullOrWhiteSpace(existingValue) && String.IsNullOrWhiteSpace(modifiedValue))
            {
                return;
            }

            // Example: an existing null against a modified "Ann" counts as different, so only
            // column 2 is drawn, and in the diff style.
            Boolean different = !String.Equals(existingValue, modifiedValue);

            DetailGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});

            var label = new Label {Content = labelText};
            Grid.SetRow(label, rowIndex);
            Grid.SetColumn(label, 0);
            DetailGrid.Children.Add(label);

            if (!String.IsNullOrEmpty(existingValue))
            {
                var eLabel = new Label {Content = existingValue};
                Grid.SetRow(eLabel, rowIndex);
                Grid.SetColumn(eLabel, 1);

                if (different)
                {
                    eLabel.Style = (Style)FindResource("DetailDiffLabel");
                }

                DetailGrid.Children.Add(eLabel);
            }

            if (!String.IsNullOrEmpty(modifiedValue))
            {
                var nLabel = new Label { Content = modifiedValue };
                Grid.SetRow(nLabel, rowIndex);
                Grid.SetColumn(nLabel, 2);

                if (different)
                {
                    nLabel.Style = (Style)FindResource("DetailDiffLabel");
                }

                DetailGrid.Children.Add(nLabel);
            }

            rowIndex++;
        }

        /// <summary>
        /// Returns the first modified address whose Type matches exactly (ordinal, case-sensitive),
        /// or null if none matches.
        /// </summary>
        private IAddress findModifiedAddress(String type)
        {
            foreach (IAddress address in detailItem.ModifiedRecord.Addresses)
            {
                if (String.Equals(type, address.Type))
                {
                    return address;
                }
            }

            return null;
        }

        /// <summary>
        /// Skips inactive phones and returns the first active phone whose Type matches exactly, or
        /// null when no active phone matches.
        /// </summary>
        private static IPhone findModifiedPhone(IAddress modifiedAddress, String type)
        {
            foreach (IPhone phone in modifiedAddress.Phones)
            {
                if (!phone.Inactive)  
                {
                    if (String.Equals(type, phone.Type))
                    {
                        return phone;
                    }
                }
            }

            return null;
        }

        #endregion

        #region Event Handlers

        #region Toolbar

        /// <summary>
        /// Replaces this view in the host with the settings view, passing this control along with
        /// the host.
        /// </summary>
        private void SettingsGear_Click(object sender, RoutedEventArgs e)
        {
            host.LoadPage(new ReviewDataSettingsView(host, this));
        }

        /// <summary>
        /// Clears the shown item before the cache is cleared, so the panel never shows an item from
        /// discarded data, then reloads in the background.
        /// </summary>
        private void RefreshArrows_Click(object sender, RoutedEventArgs e)
        {
            detailItem = null;
            HideDetailData();

            IntegrationManager.ClearCache();

            LoadData();
        }

        #endregion

        #region Main View

        #region Left panel

        /// <summary>
        /// The panel is cleared on every selection change. A null selection, such as after the last
        /// item is saved, leaves it empty.
        /// </summary>
        private void ItemsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            detailItem = null;
            HideDetailData();

            detailItem = (SyncItem)ItemsListView.SelectedItem;

            if (detailItem == null)
            {
                return;
            }

            DisplayDetailData();
        }

        #endregion

        #region Action stack panel

        /// <summary>
        /// Redraws the panel after Link so it reflects any change to the item, including whether
        /// OpenInRE is visible.
        /// </summary>
        private void Link_Click(object sender, RoutedEventArgs e)
        {
            if (detailItem == null)
            {
                return;
            }

            detailItem.Link();

            HideDetailData();
            DisplayDetailData();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (detailItem == null)
            {
                return;
            }

            // The steps run in order: save the record, save relationships with two empty id sets,
            // then send RepositoryMap and LastSyncDate through the gateway using the stored
            // connection settings. An exception at any step shows its message and leaves the item
            // in the list; steps that already finished are not undone here.
            try
            {
                detailItem.Save();
                detailItem.SaveRelationships(new HashSet<Int32>(), new HashSet<Int32>());

                ConnectionSettings connectionSettings = PluginMain.ConnectionSettings;

                var gateway = new TorbeRaGateway(connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString);
                gateway.UpdateRepositoryItems(detailItem.RepositoryMap, IntegrationManager.LastSyncDate);

                System.Windows.Forms.MessageBox.Show("Saved!");

                // Removing the selected item from the bound collection changes the selection,
                // which raises SelectionChanged and reassigns detailItem. The item is therefore
                // held in a local for removal and Dispose.
                var savedItem = detailItem;
                // ItemsSource is a separate copy of SyncItems, so the item is removed from both to
                // keep them in step.
                IntegrationManager.SyncItems.Remove(savedItem);
                ((ObservableCollection<SyncItem>)ItemsListView.ItemsSource).Remove(savedItem);
                savedItem.Dispose();
                
                // Selects the new first item, or nothing if the list is now empty.
                SelectListItem(0);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void OpenInWH_Click(object sender, RoutedEventArgs e)
        {
            if (detailItem == null)
            {
                return;
            }

            // Hands ProfileUrl to Process.Start, which opens it with the system's handler for that
            // kind of address.
            Process.Start(detailItem.ProfileUrl);
        }

        private void OpenInRE_Click(object sender, RoutedEventArgs e)
        {
            if (detailItem == null || detailItem.ExistingRecord == null)
            {
                return;
            }

            detailItem.ExistingRecord.ShowForm();
        }

        #endregion

        #region Code Table Editor

        /// <summary>
        /// Casts the selected entry's key back to the code-table enum. LoadCodeTables sets
        /// SelectedIndex to 0, so an entry is selected once the list has loaded.
        /// </summary>
        private void OpenTECleanup_Click(object sender, RoutedEventArgs e)
        {
            var item = (KeyValuePair<Int32, String>)CodeTables.SelectedItem;

            CodeTableServer.OpenTableEntryCleanup((Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers)item.Key, PluginMain.SessionContext);
        }

        /// <summary>
        /// Binds the combo to a dictionary that maps each code-table number to a caption, with
        /// DisplayMemberPath and SelectedValuePath pointing at each KeyValuePair's Value and Key.
        /// Dictionary.Add throws on a duplicate key, so each table number can appear only once.
        /// </summary>
        private void LoadCodeTables()
        {
            Dictionary<Int32, String> codeTables = new Dictionary<int, string>();

            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumAddressTypes, "Address Types"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumDegrees, "Degrees");
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumEthnicities, "Ethnicities"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumIndustries, "Industries"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumMajorMinor, "Major/Minor"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumPhoneTypes, "Phone Types"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumProfessions, "Professions");
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumRelationships, "Relationships"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumReligions, "Religions"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumSchools, "Schools"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumSuffixes, "Suffixes"); 
            codeTables.Add((int)Eltelix.PIA.RE7.BBInterfaces.ECodeTableNumbers.tbnumTitles, "Titles"); 
            
            CodeTables.ItemsSource = codeTables;
            CodeTables.DisplayMemberPath = "Value";
            CodeTables.SelectedValuePath = "Key";
            CodeTables.SelectedIndex = 0;
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Version of the executing assembly, formatted by Version.ToString as dotted numeric
        /// parts.
        /// </summary>
        public static String Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
    }
}
