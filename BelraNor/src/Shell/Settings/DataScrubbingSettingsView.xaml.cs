/*
 * Builds editable two-column lists of address, title and suffix abbreviation entries from
 * PluginMain.DataScrubbingSettings, with one text box for the spelled-out form and one for the
 * abbreviation per entry. Each box writes its text back into its AbbreviationEntry on every
 * change, so the settings objects are edited in place and this view has no separate save step. The
 * Add buttons append a new entry to the matching list and a new row below the existing ones.
 */
using System.Linq;

namespace BelraNor.Shell.Settings
{
    public partial class DataScrubbingSettingsView
    {
        #region Constructors

        public DataScrubbingSettingsView()
        {
            this.InitializeComponent();
            var settings = PluginMain.DataScrubbingSettings;
            this.DataContext = settings;

            // Each group starts at its own tab base of 1000, 2000 or 3000. With two indexes per
            // entry, a group stays inside its range for up to 500 entries.
            this.LoadAbbreviationEntries(settings.AddressAbbreviations, this.AddressEntries_SpelledOutPanel, this.AddressEntries_AbbreviatedPanel, 1000);
            this.LoadAbbreviationEntries(settings.TitleAbbreviations, this.TitleEntries_SpelledOutPanel, this.TitleEntries_AbbreviatedPanel, 2000);
            this.LoadAbbreviationEntries(settings.SuffixAbbreviations, this.SuffixEntries_SpelledOutPanel, this.SuffixEntries_AbbreviatedPanel, 3000);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Entries are shown sorted by Equivalent using ordinal comparison, while the underlying
        /// list order is left unchanged. A null list leaves both panels empty.
        /// </summary>
        private void LoadAbbreviationEntries(System.Collections.Generic.List<BelraNor.Settings.AbbreviationEntry> list, System.Windows.Controls.StackPanel longNamePanel, System.Windows.Controls.StackPanel abbreviationPanel, int tab)
        {
            longNamePanel.Children.Clear();
            abbreviationPanel.Children.Clear();
            if (list != null)
            {
                foreach (var data in list.OrderBy(r => r.Equivalent, System.StringComparer.Ordinal))
                {
                    this.AddEntryUI(data, longNamePanel, abbreviationPanel, tab);
                    // Each row uses two tab indexes, so the address rows run 1000/1001, 1002/1003
                    // and so on, and tabbing crosses a row before moving down.
                    tab += 2;
                }
            }
        }

        private System.Windows.Style _fieldStyle;

        private void AddEntryUI(BelraNor.Settings.AbbreviationEntry entry, System.Windows.Controls.StackPanel longNamePanel, System.Windows.Controls.StackPanel abbreviationPanel, int tab)
        {
            // Cache style
            if (this._fieldStyle == null)
            {
                // The Field style is looked up on first use and reused for every later box.
                this._fieldStyle = (System.Windows.Style)this.FindResource("Field");
            }

            var data = new System.Windows.Controls.TextBox { Text = entry.Equivalent, Style = this._fieldStyle, TabIndex = tab };
            data.TextChanged += (sender, e) =>
            {
                entry.Equivalent = data.Text;
            };
            // Both panels get exactly one box per entry, added in the same order, so the box at
            // position i in each panel belongs to the same entry.
            longNamePanel.Children.Add(data);

            var abbr = new System.Windows.Controls.TextBox { Text = entry.Abbreviation, Style = this._fieldStyle, TabIndex = tab + 1 };
            abbr.TextChanged += (sender, e) =>
            {
                entry.Abbreviation = abbr.Text;
            };
            abbreviationPanel.Children.Add(abbr);
        }
        #endregion

        #region Events

        private void AddressAddEntry_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddEntry(PluginMain.DataScrubbingSettings.AddressAbbreviations, this.AddressEntries_SpelledOutPanel, this.AddressEntries_AbbreviatedPanel, 1000);
        }

        private void TitleAddEntry_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddEntry(PluginMain.DataScrubbingSettings.TitleAbbreviations, this.TitleEntries_SpelledOutPanel, this.TitleEntries_AbbreviatedPanel, 2000);
        }

        private void SuffixAddEntry_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddEntry(PluginMain.DataScrubbingSettings.SuffixAbbreviations, this.SuffixEntries_SpelledOutPanel, this.SuffixEntries_AbbreviatedPanel, 3000);
        }

        /// <summary>
        /// Returns null for a null or empty collection, so AddEntry falls back to the group's base
        /// tab index.
        /// </summary>
        private static System.Windows.UIElement Last(System.Windows.Controls.UIElementCollection collection)
        {
            if (collection != null && collection.Count > 0)
            {
                return collection[collection.Count - 1];
            }
            return null;
        }

        private void AddEntry(System.Collections.Generic.List<BelraNor.Settings.AbbreviationEntry> list, System.Windows.Controls.StackPanel longNamePanel, System.Windows.Controls.StackPanel abbreviationPanel, int tab)
        {
            var last = Last(longNamePanel.Children);
            if (last != null)
            {
                // Continues from the last spelled-out box: if its TabIndex is 1004, the new row
                // gets 1006 and 1007. The cast relies on AddEntryUI being the only thing that
                // fills this panel.
                tab = ((System.Windows.Controls.TextBox)last).TabIndex + 2;
            }
            var entry = new BelraNor.Settings.AbbreviationEntry();
            // The new entry goes at the end of the list and at the bottom of the panels. It takes
            // its sorted place only the next time the entries are loaded.
            list.Add(entry);
            this.AddEntryUI(entry, longNamePanel, abbreviationPanel, tab);
        }

        #endregion

    }
}
