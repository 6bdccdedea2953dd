/*
 * A WPF panel that shows one summary record in a match comparison, hiding or highlighting each
 * field according to how it differs from the other records and which comparison method is chosen.
 * The constructor stores the record and method, then Initialize loads the markup, sets the
 * visibility of each block and styles each field. List rows have no visual elements until the
 * list's item containers exist, so a handler restyles the rows of the address, phone, email and
 * education lists once their containers are generated. Mouse-wheel and click events are raised
 * again from the panel, and a command opens the record being shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace BelraNor.Shell.Matching
{
    public partial class SummaryInfoPanel : UserControl
    {
        public delegate void Scroll(object sender, MouseWheelEventArgs e);

        public delegate void Select(object sender, MouseButtonEventArgs e);

        private SummaryItem _viewModel;
        public SummaryItem ViewModel
        {
            // When no record was set directly, the getter takes it from the DataContext by cast,
            // which throws if the DataContext holds some other type.
            get
            {
                if (_viewModel == null && this.DataContext != null)
                    _viewModel = (SummaryItem)DataContext;
                return _viewModel;
            }
            // The setter writes both the DataContext and the field so that bindings and code see
            // the same record.
            set
            {
                DataContext = value;
                _viewModel = value;
            }
        }

        private MatchComparisonMethod MatchComparisonMethod { get; set; }

        /// <summary>
        /// Both properties must be set before Initialize runs, because it reads the record and the
        /// comparison method to decide visibility and styles.
        /// </summary>
        public SummaryInfoPanel(SummaryItem torbeRaRecord, MatchComparisonMethod matchComparisonMethod)
        {
            ViewModel = torbeRaRecord;
            MatchComparisonMethod = matchComparisonMethod;

            Initialize();
        }

        /// <summary>
        /// Matches inlines that are hyperlinks, so a field whose Text is empty but which holds a
        /// link stays visible.
        /// </summary>
        private static Func<Inline, bool> HyperlinkFilter = hyper => !((hyper as Hyperlink) == null);

        private void Initialize()
        {
            InitializeComponent();
            // Each lambda captures its own list, so one shared handler knows whose generator
            // fired.
            AddressList.ItemContainerGenerator.StatusChanged += (o, e) => ItemContainerGenerator_StatusChanged(o, e, AddressList);
            PhoneList.ItemContainerGenerator.StatusChanged += (o, e) => ItemContainerGenerator_StatusChanged(o, e, PhoneList);
            EmailList.ItemContainerGenerator.StatusChanged += (o, e) => ItemContainerGenerator_StatusChanged(o, e, EmailList);
            EducationList.ItemContainerGenerator.StatusChanged += (o, e) => ItemContainerGenerator_StatusChanged(o, e, EducationList);

            IDValue.Visibility = GetVisibility(ViewModel.LookupID);
            AddressBlock.Visibility = GetVisibility(ViewModel.Addresses);
            PhoneBlock.Visibility = GetVisibility(ViewModel.Phones);
            EmailBlock.Visibility = GetVisibility(ViewModel.Emails);
            // Must run after the address, phone and email lines above, because it reads the
            // visibility those lines just set.
            ContactBlock.Visibility = GetContactBlockVisibility();
            EducationBlock.Visibility = GetVisibility(ViewModel.EducationHistory);

            SetFieldDisplayStyle(null, TitleValue, ViewModel.TitleDifference);
            SetFieldDisplayStyle(null, NickNameValue, ViewModel.NickNameDifference);
            // The nickname label was not passed to the call above, so it copies the value's
            // resulting style.
            NickNameLabel.Style = NickNameValue.Style;
            SetFieldDisplayStyle(BirthDateLabel, BirthDateValue, ViewModel.BirthDateDifference);
            SetFieldDisplayStyle(EthnicityLabel, EthnicityValue, ViewModel.EthnicityDifference);
            SetFieldDisplayStyle(ReligionLabel, ReligionValue, ViewModel.ReligionDifference);
            SetFieldDisplayStyle(GenderLabel, GenderValue, ViewModel.GenderDifference);
            SetFieldDisplayStyle(ImportIDLabel, ImportIDValue, ViewModel.ImportIDDifference);
            SetFieldDisplayStyle(SpouseLabel, SpouseValue, ViewModel.SpouseDifference);
            SetFieldDisplayStyle(EmploymentLabel, EmploymentValue, ViewModel.BusinessDifference);
            // These blocks take their value's final visibility, which SetFieldDisplayStyle sets
            // after it has applied the difference rules and the empty-text check.
            TitleBlock.Visibility = TitleValue.Visibility;
            NicknameBlock.Visibility = NickNameValue.Visibility;
        }

        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e, ListView listView)
        {
            // Other generator states are ignored; rows are styled only once all their containers
            // exist.
            if (listView.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                foreach (object value in listView.Items)
                {
                    var listViewItem = (ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(value);
                    var contentPresenter = GetFrameworkElementByType<ContentPresenter>(listViewItem);

                    var dt = listView.ItemTemplate;
                    if (dt != null && contentPresenter != null)
                    {
                        // The names are looked up inside this row's copy of the template; a
                        // missing name gives null, which SetFieldDisplayStyle accepts for the
                        // label.
                        var label = dt.FindName("Label", contentPresenter) as TextBlock;
                        var val = dt.FindName("Value", contentPresenter) as TextBlock;

                        SetFieldDisplayStyle(label, val, ((SummaryItem.ItemInfo)value).Difference);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search: each child is checked for the exact type T (subclasses do not count)
        /// and then searched before its next sibling is checked.
        /// </summary>
        private static T GetFrameworkElementByType<T>(FrameworkElement referenceElement) where T : FrameworkElement
        {
            FrameworkElement child = null;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(referenceElement); i++)
            {
                child = VisualTreeHelper.GetChild(referenceElement, i) as FrameworkElement;
                if (child != null && child.GetType() == typeof(T))
                    break;
                if (child != null)
                {
                    child = GetFrameworkElementByType<T>(child);
                    if (child != null && child.GetType() == typeof(T))
                        break;
                }
            }
            return child as T;
        }
        
        /// <summary>
        /// For example, under AllData an AllSame field keeps the default style and stays visible,
        /// while under any other method it is collapsed. ThisDifferent gets the highlight style
        /// under every method except DifferentData, and OtherDifferent always stays visible with
        /// the plain style. A value outside these three cases leaves the style and visibility
        /// unchanged.
        /// </summary>
        private void SetFieldDisplayStyle(TextBlock label, TextBlock field, FieldDifferenceType differenceType)
        {
            switch (differenceType)
            {
                case FieldDifferenceType.AllSame:
                    field.Style = null;
                    SetStyle(label, (Style)FindResource("ContactType"));
                    field.Visibility = MatchComparisonMethod == MatchComparisonMethod.AllData
                                           ? Visibility.Visible
                                           : Visibility.Collapsed;
                    break;
                case FieldDifferenceType.ThisDifferent:
                    if (MatchComparisonMethod == MatchComparisonMethod.DifferentData)
                    {
                        field.Style = null;
                        SetStyle(label, (Style)FindResource("ContactType"));
                    }
                    else
                    {
                        field.Style = (Style)FindResource("DifferenceValue");
                        SetStyle(label, field.Style);
                    }
                    field.Visibility = Visibility.Visible;
                    break;
                case FieldDifferenceType.OtherDifferent:
                    field.Style = null;
                    SetStyle(label, (Style)FindResource("ContactType"));
                    field.Visibility = Visibility.Visible;
                    break;
            }
            // The label follows the field's visibility as set by the rules above.
            if (label != null)
                label.Visibility = field.Visibility;

            // Hides a field with nothing to show even when the difference rules made it visible,
            // unless the field holds a hyperlink.
            if (string.IsNullOrEmpty(field.Text))
            {
                if (!field.Inlines.Any(HyperlinkFilter))
                    field.Visibility = Visibility.Collapsed;
            }
        }

        private static void SetStyle(TextBlock label, Style style)
        {
            if (label != null)
                label.Style = style;
        }

        private static Visibility GetVisibility(string s)
        {
            if (string.IsNullOrEmpty(s))
                return Visibility.Collapsed;

            return Visibility.Visible;
        }

        /// <summary>
        /// For example, under DifferentData, three phones that are all AllSame collapse the block,
        /// but one phone that differs shows it; a null or empty list is always collapsed.
        /// </summary>
        private Visibility GetVisibility<T>(List<T> list) where T : SummaryItem.ItemInfo
        {
            if (list == null || list.Count == 0 ||
                (MatchComparisonMethod == MatchComparisonMethod.DifferentData && !list.Any(l => l.Difference != FieldDifferenceType.AllSame)))
                return Visibility.Collapsed;

            return Visibility.Visible;
        }

        private Visibility GetContactBlockVisibility()
        {
            if (AddressBlock.Visibility == Visibility.Visible ||
                PhoneBlock.Visibility == Visibility.Visible ||
                EmailBlock.Visibility == Visibility.Visible)
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        /// <summary>
        /// Raised again with the panel as sender, so subscribers receive the panel and not the
        /// inner list.
        /// </summary>
        private void ListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (OnScroll != null) OnScroll(this, e);
        }

        public event Scroll OnScroll;

        private void ListView_Select(object sender, MouseButtonEventArgs e)
        {
            if (OnSelect != null) OnSelect(this, e);
        }

        public event Select OnSelect;

        /// <summary>
        /// Opens the record the panel shows: the school user's profile, or the host record's form.
        /// </summary>
        private void OpenSummaryRecordCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Records with a source object open their profile URL through the shell; all other
            // records are loaded by ID, their form is shown, and the record is disposed
            // afterwards.
            if (ViewModel.WHSourceObject != null)
            {
                System.Diagnostics.Process.Start(ViewModel.WHSourceObject.ProfileUrl);
            }
            else
            {
                using (var record = new RE7DataObjects.Record(PluginMain.SessionContext, ViewModel.ID))
                {
                    record.ShowForm();
                }
            }
            // Marks the command handled so that it stops routing here.
            e.Handled = true;
        }
    }
}
