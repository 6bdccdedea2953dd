/*
 * A WPF view that lists pending SyncItems from IntegrationManager. For the selected item, it
 * builds a three-column grid comparing existing record values against modified ones. Selecting an
 * item clears the grid and rebuilds it. Refresh clears the cache, reloads on a BackgroundWorker
 * and then rebinds the list. Save writes the item, pushes its repository map through a
 * TorbeRaGateway built from the stored connection settings, and then drops the item from both
 * lists. Detail controls are placed row by row using the shared rowIndex field, which
 * DisplayDetailData resets to 0 before it adds anything.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using BelraNor.Shell.Containers;
using BelraNor.RE7DataObjects;
using System.Reflection;
using BelraNor.RE7DataObjects.Contracts;
using System.Windows.Media.Animation;

namespace BelraNor.Shell
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : UserControl
    {
        /// <summary>
        /// The worker is created on the first LoadData call and reused by later refreshes, so its
        /// handlers are attached only once.
        /// </summary>
        private BackgroundWorker loadDataWorker;
        /// <summary>
        /// This is the item whose details are shown, or null when nothing is selected. The Link,
        /// Save and Open handlers return early when it is null.
        /// </summary>
        private SyncItem detailItem;
        private WPFHost host;
        /// <summary>
        /// This is the next free grid row in DetailGrid. AddHeaderRow and AddCompareRow place their
        /// controls at this row and then advance it by one.
        /// </summary>
        private int rowIndex;

        public Main(WPFHost host)
        {
            this.host = host;
            InitializeComponent();

            QAQuickBar.Initialize(host);
            // The first fill happens when the control loads and reads SyncItems on the UI thread.
            // Only refreshes go through the worker.
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeListView();
        }

        private void LoadData()
        {
            if (loadDataWorker == null)
            {
                loadDataWorker = new BackgroundWorker();
                loadDataWorker.WorkerReportsProgress = true;
                loadDataWorker.DoWork += loadDataWorker_DoWork;
                loadDataWorker.RunWorkerCompleted += loadDataWorker_Completed;
            }
            // The refresh button stays disabled until the Completed handler re-enables it.
            // RunWorkerAsync throws if the worker is still busy, so a second click must not start
            // it again.
            RefreshArrows.IsEnabled = false;
            ProgressBar1.Visibility = System.Windows.Visibility.Visible;
            ProgressBar1.IsIndeterminate = true;
            loadDataWorker.RunWorkerAsync();
        }

        private void loadDataWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only the read of SyncItems runs off the UI thread. Its value is discarded, and
            // Completed reads SyncItems again. Errors are logged and rethrown, so Completed sees
            // them in e.Error.
            try
            {
                var items = IntegrationManager.SyncItems;
            }
            catch (Exception ex)
            {
                CommonLog.LogEvent(ex);
                throw;
            }
        }

        private void loadDataWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // On error, the list keeps its previous contents. The progress bar and the button are
            // reset either way.
            if (e.Error == null)
                InitializeListView();
            
            ProgressBar1.Visibility = System.Windows.Visibility.Hidden;
            ProgressBar1.IsIndeterminate = false;
            RefreshArrows.IsEnabled = true;

        }

        private void InitializeListView()
        {
            // The list gets its own copy of the items, so removing an item from it doesn't touch
            // IntegrationManager.SyncItems. Save_Click removes the item from both.
            ItemsListView.ItemsSource = new ObservableCollection<SyncItem>(IntegrationManager.SyncItems);

            // Selecting the first item raises SelectionChanged, which fills the detail grid.
            SelectListItem(0);
            LoadCodeTables();
        }

        private void SelectListItem(int index)
        {
            // An empty list selects nothing. Callers pass only 0, which is valid once the list has
            // an item.
            if (ItemsListView.Items.Count == 0)
                return;

            ItemsListView.SelectedItem = ItemsListView.Items[index];
            // UpdateLayout generates the item containers so that ContainerFromItem can find the
            // selected one. If the container isn't found, focus is simply skipped.
            ItemsListView.UpdateLayout();

            ListBoxItem myListBoxItem = (ListBoxItem)(ItemsListView.ItemContainerGenerator.ContainerFromItem(ItemsListView.SelectedItem));
            if (myListBoxItem != null)
            {
                myListBoxItem.Focus();
            }
        }

        private void HideDetailData()
        {
            ActionButtons.Visibility = System.Windows.Visibility.Hidden;
            this.DetailGrid.Children.Clear();
        }

        private void DisplayDetailData()
        {
            if (detailItem == null)
                return;
            
            ActionButtons.Visibility = System.Windows.Visibility.Visible;
            // The Open in RE button is offered only when the item is linked to an existing record.
            OpenInRE.Visibility = detailItem.ExistingRecord == null ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;

            // Placement restarts at the top row because HideDetailData has already removed the
            // previous controls.
            rowIndex = 0;
            
            AddHeaderRow("General Information");

            // For a linked item, each field compares the existing value with the modified one. The
            // Gender and DateTime? overloads format both values first.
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
                // For an unlinked item, the existing column shows the literal <unlinked>. That
                // value is never blank, so every field gets a row, styled as a difference unless
                // the modified value is identical. Dates and gender are formatted here because the
                // string overload is called directly.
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

            // Addresses are compared only for linked items.
            if (detailItem.ExistingRecord != null)
                DisplayAddresses();

            // The roles header is always the last row.
            AddHeaderRow("Roles - " + detailItem.DisplayRoleList);
        }

        private void DisplayAddresses()
        {
            AddHeaderRow("Addresses");

            // Each existing address is paired with the first modified address of the same Type.
            // Unmatched existing addresses are skipped, and modified addresses with no existing
            // counterpart are never shown. The cast requires the concrete Address class, and any
            // other IAddress implementation throws InvalidCastException.
            foreach(RE7DataObjects.Contracts.IAddress address in detailItem.ExistingRecord.Addresses)
            {
                RE7DataObjects.Address existingAddress = (RE7DataObjects.Address)address;

                string type = existingAddress.Type;
                RE7DataObjects.Contracts.IAddress model = findModifiedAddress(type);
                
                if (model != null)
                {
                    // Only the first row of an address carries its type as the label. The
                    // following rows use an empty label so the address reads as one block.
                    AddCompareRow(type, existingAddress.Block, model.Block);
                    AddCompareRow(string.Empty, existingAddress.City, model.City);
                    AddCompareRow(string.Empty, existingAddress.State, model.State);
                    AddCompareRow(string.Empty, existingAddress.Zipcode, model.Zipcode);
                    AddCompareRow(string.Empty, existingAddress.Country, model.Country);
                    AddCompareRow(string.Empty, existingAddress.Region, model.Region);

                    foreach(IPhone existingPhone in existingAddress.Phones)
                    {
                        // A phone row appears only when an active existing phone has an active
                        // modified phone of the same type.
                        if (!existingPhone.Inactive)
                        {
                            string phoneType = existingPhone.Type;
                            IPhone modifiedPhone = findModifiedPhone(model, phoneType);
                            if (modifiedPhone != null)
                            {
                                AddCompareRow(string.Empty, existingPhone.Number, modifiedPhone.Number);
                            }
                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This adds an auto-height row whose text spans all three columns, styled by the
        /// DetailHeaderLabel resource. FindResource throws if that resource is missing.
        /// </summary>
        private void AddHeaderRow(string labelText)
        {
            this.DetailGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            TextBlock textBlock = new TextBlock();
            textBlock.Text = labelText;
            textBlock.Style = (Style)FindResource("DetailHeaderLabel");

            Grid.SetRow(textBlock, this.rowIndex);
            Grid.SetColumn(textBlock, 0);
            Grid.SetColumnSpan(textBlock, 3);

            this.DetailGrid.Children.Add(textBlock);

            this.rowIndex++;
        }

        private void AddCompareRow(string labelText, RE7DataObjects.Contracts.Gender existingValue, RE7DataObjects.Contracts.Gender modifiedValue)
        {
            AddCompareRow(labelText, GetGenderString(existingValue), GetGenderString(modifiedValue));
        }

        private void AddCompareRow(string labelText, DateTime? existingValue, DateTime? modifiedValue)
        {
            AddCompareRow(labelText, GetDateTimeString(existingValue), GetDateTimeString(modifiedValue));
        }

        /// <summary>
        /// A null or DateTime.MinValue date yields an empty string, which AddCompareRow treats as
        /// blank. Any other date uses the current culture's short date pattern.
        /// </summary>
        private static string GetDateTimeString(DateTime? value)
        {
            if (value != null && value != DateTime.MinValue)
                return value.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            return String.Empty;
        }

        private static string GetGenderString(RE7DataObjects.Contracts.Gender value)
        {
            // Enum.GetName returns null for a value with no named member, and AddCompareRow treats
            // that as blank.
            return Enum.GetName(typeof(RE7DataObjects.Contracts.Gender), value);
        }

        /// <summary>
        /// The row is skipped only when both values are null, empty or whitespace. Column 0 holds
        /// the label, column 1 the existing value and column 2 the modified value. The comparison
        /// is ordinal and case-sensitive, and null differs from an empty string. For example,
        /// existing null against modified Ann adds a row in which only column 2 gets a control,
        /// styled DetailDiffLabel. A side that is empty gets no control, but the row still
        /// advances.
        /// </summary>
        private void AddCompareRow(string labelText, string existingValue, string modifiedValue)
        {
            if (String.IsNullOrWhiteSpace(existingValue) && String.IsNullOrWhiteSpace(modifiedValue))
                return;

            bool isDiff = !String.Equals(existingValue, modifiedValue);

            this.DetailGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            Label labelLabel = new System.Windows.Controls.Label();
            labelLabel.Content = labelText;
            Grid.SetRow(labelLabel, this.rowIndex);
            Grid.SetColumn(labelLabel, 0);
            this.DetailGrid.Children.Add(labelLabel);

            if (!String.IsNullOrEmpty(existingValue))
            {
                Label existingValueLabel = new System.Windows.Controls.Label();
                existingValueLabel.Content = existingValue;
                Grid.SetRow(existingValueLabel, this.rowIndex);
                Grid.SetColumn(existingValueLabel, 1);
                if (isDiff)
                    existingValueLabel.Style = (Style)FindResource("DetailDiffLabel");
                this.DetailGrid.Children.Add(existingValueLabel);
            }

            if (!String.IsNullOrEmpty(modifiedValue))
            {
                Label modifiedValueLabel = new System.Windows.Controls.Label();
                modifiedValueLabel.Content = modifiedValue;
                Grid.SetRow(modifiedValueLabel, this.rowIndex);
                Grid.SetColumn(modifiedValueLabel, 2);
                if (isDiff)
                    modifiedValueLabel.Style = (Style)FindResource("DetailDiffLabel");
                this.DetailGrid.Children.Add(modifiedValueLabel);
            }

            this.rowIndex++;
        }

        /// <summary>
        /// Returns the first modified address whose Type matches exactly, or null if none does.
        /// </summary>
        private RE7DataObjects.Contracts.IAddress findModifiedAddress(string type)
        {           
            foreach (RE7DataObjects.Contracts.IAddress address in detailItem.ModifiedRecord.Addresses)
                if (String.Equals(type, address.Type))
                    return address;
            return null;

        }

        /// <summary>
        /// Inactive modified phones are ignored, and the first active phone of the given type wins.
        /// </summary>
        private static RE7DataObjects.Contracts.IPhone findModifiedPhone(RE7DataObjects.Contracts.IAddress modifiedAddress, string type)
        {
            foreach (RE7DataObjects.Contracts.IPhone phone in modifiedAddress.Phones)
                if (!phone.Inactive && String.Equals(type, phone.Type))
                    return phone;
            return null;
        }


        /// <summary>
        /// Replaces the current page with the settings view, passing it the host and this view.
        /// </summary>
        private void SettingsGear_Click(object sender, RoutedEventArgs e)
        {
            host.LoadPage(new BelraNor.Shell.ReviewChanges.ReviewDataSettingsView(host, this));
        }

        /// <summary>
        /// The detail grid is cleared first so stale data isn't shown while the cache is cleared
        /// and reloaded in the background.
        /// </summary>
        private void RefreshArrows_Click(object sender, RoutedEventArgs e)
        {
            detailItem = null;
            HideDetailData();
            IntegrationManager.ClearCache();
            LoadData();
        }

        private void ItemsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // detailItem is cleared before the grid is hidden and then taken from the new
            // selection. The selection is null when it has been cleared, for example after
            // Save_Click removes the selected item.
            detailItem = null;
            HideDetailData();
            detailItem = (SyncItem)ItemsListView.SelectedItem;
            if (detailItem == null)
                return;

            DisplayDetailData();
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            if (detailItem == null)
                return;

            detailItem.Link();

            // The grid is rebuilt after Link so that it shows the item's state afterwards,
            // including the visibility of the Open in RE button.
            HideDetailData();
            DisplayDetailData();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (detailItem == null)
                return;

            // The steps run in order and stop at the first exception. The record is saved, then
            // its relationships are saved with two empty sets, then the TorbeRa repository is
            // updated. A failure after the first save leaves the item in the list. Every exception
            // is reported in a message box.
            try
            {
                detailItem.Save();
                detailItem.SaveRelationships(new HashSet<int>(), new HashSet<int>());
                
                var connectionSettings = PluginMain.ConnectionSettings;
                var torbeRaGateway = new TorbeRaGateway(connectionSettings.TorbeRaUserName, connectionSettings.TorbeRaPasswordDecrypted, connectionSettings.TorbeRaURLAsString);
                torbeRaGateway.UpdateRepositoryItems(detailItem.RepositoryMap, IntegrationManager.LastSyncDate.Value);

                System.Windows.Forms.MessageBox.Show("Saved!");

                // A reference is kept first because removing the selected item from the bound
                // collection clears the selection. SelectionChanged then sets detailItem to null.
                // The item is disposed only after it has left both lists, and then the new first
                // item is selected.
                SyncItem savedItem = detailItem;
                IntegrationManager.SyncItems.Remove(savedItem);
                ((ObservableCollection<SyncItem>)ItemsListView.ItemsSource).Remove(savedItem);
                savedItem.Dispose();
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
                return;

            // Process.Start hands ProfileUrl to the system's default handler.
            System.Diagnostics.Process.Start(detailItem.ProfileUrl);
        }

        private void OpenInRE_Click(object sender, RoutedEventArgs e)
        {
            if (detailItem == null || detailItem.ExistingRecord == null)
                return;

            ((RE7DataObjects.Record)detailItem.ExistingRecord).ShowForm();
        }

        /// <summary>
        /// Binds a fixed map of code table IDs to names. The combo box shows each name, its
        /// SelectedValue is the matching ID, and the entry at index 0 is selected. The map is
        /// rebuilt each time the list is initialized.
        /// </summary>
        private void LoadCodeTables()
        {
            var codeTables = new Dictionary<int, string>
            {
                {5015, "Address Types"},
                {6, "Degrees"},
                {5003, "Ethnicities"},
                {5005, "Industries"},
                {5079, "Major/Minor"},
                {5014, "Phone Types"},
                {5006, "Professions"},
                {5008, "Relationships"},
                {5009, "Religions"},
                {5010, "Schools"},
                {5012, "Suffixes"},
                {5013, "Titles"}
            };

            CodeTables.ItemsSource = codeTables;
            CodeTables.DisplayMemberPath = "Value";
            CodeTables.SelectedValuePath = "Key";
            CodeTables.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the version of the assembly containing this code in its four-part dotted form,
        /// such as 1.2.0.0.
        /// </summary>
        public static string Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

    }
}
