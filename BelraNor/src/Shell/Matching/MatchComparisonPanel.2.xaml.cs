/*
 * Lays out a left summary beside its candidate right summaries in a grid, or shows a search box
 * when there are no candidates, and swaps the grid for a confirmation panel once the match is
 * confirmed. The public Update stores its arguments in fields and calls the private Update, which
 * rebuilds the grid's SummaryInfoPanel children and rows from those fields. Later changes
 * (toggling search, choosing one of several candidates, picking a search result) change the fields
 * and call the private Update again. Choosing a candidate raises OnMatchSelected, a search result
 * raises OnExplicitMatchFound, and a dependency link raises OnRecordLinkClicked. The public Update
 * must run before ToggleDisplaySearch or IsMatchSelected, because both read _rightSummaries.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Linq;

namespace BelraNor.Shell.Matching
{
    /// <summary>
    /// Interaction logic for MatchComparisonPanel.xaml
    /// </summary>
    public partial class MatchComparisonPanel : UserControl
    {
        /// <summary>
        /// The left summary is always placed in row 0, column 0.
        /// </summary>
        private const int FirstGridRow = 0;

        private SummaryItem _leftSummary;
        private IList<SummaryItem> _rightSummaries;
        private SummaryItem _selectedSummary;
        /// <summary>
        /// When true, no right summaries are drawn and the search box is visible; the public Update
        /// turns it on whenever the candidate list is empty.
        /// </summary>
        private bool displaySearch = false;
        /// <summary>
        /// Only ToggleDisplaySearch turns this on, when there are no candidates to return to; each
        /// public Update clears it.
        /// </summary>
        private bool displaySelectRecordNotification = false;
        private bool _isConfirmed = false;
        private MatchRecordsViewModel _viewModel;

        public bool IsMatchSelected
        {
            get
            {
                // Needs at least one candidate and search hidden, and then either a lone candidate
                // or an explicit choice; for example, three candidates with none chosen gives
                // false.
                return
                    _rightSummaries.Count > 0 &&
                    !displaySearch &&
                    (_rightSummaries.Count == 1 || _selectedSummary != null);
            }
        }

        public event Scroll OnScroll;
        public event MatchSelected OnMatchSelected;
        public event ExplicitMatchFound OnExplicitMatchFound;
        public event RecordLinkClicked OnRecordLinkClicked;

        public MatchComparisonPanel()
        {
            InitializeComponent();

            // A record picked in the search box becomes the only candidate, while the left summary
            // and confirmed state stay the same. The selection is left null because a lone
            // candidate is drawn as Single and needs no choice. The event is raised after the
            // redraw.
            SearchBox.OnRecordSelected += delegate (object s, RecordSelectedEventArgs recordArgs)
            {
                SummaryItem selectedSummary = new SummaryItem(recordArgs.Record);
                Update(
                    viewModel: _viewModel, 
                    leftSummary: _leftSummary, 
                    rightSummaries: new List<SummaryItem>() { selectedSummary }, 
                    isConfirmed: _isConfirmed, 
                    selectedSummary: null);
                OnExplicitMatchFound(this, new MatchSummaryEventArgs(selectedSummary));
            };
        }

        public void Update(MatchRecordsViewModel viewModel, SummaryItem leftSummary, IList<SummaryItem> rightSummaries, bool isConfirmed, SummaryItem selectedSummary = null)
        {
            _viewModel = viewModel;
            _leftSummary = leftSummary;
            _rightSummaries = rightSummaries;
            _selectedSummary = selectedSummary;
            // An empty list forces search mode: with 0 candidates the grid holds only the left
            // panel and the search box is shown.
            displaySearch = rightSummaries.Count == 0;
            displaySelectRecordNotification = false;
            _isConfirmed = isConfirmed;
            Update();
        }

        private void Update()
        {
            //First we need to remove Summaries.
            var children = CompareGrid.Children;
            // The OfType query is lazy, so each ElementAt re-scans the live collection. Removing
            // from the last match backwards keeps the remaining indices valid. Only
            // SummaryInfoPanel children are removed; other grid children such as the search box
            // stay.
            var existingSummaries = children.OfType<SummaryInfoPanel>();
            for (int i = existingSummaries.Count() - 1; i >= 0; i--)
            {
                children.Remove(existingSummaries.ElementAt(i));
            }
            SearchBox.Visibility = displaySearch ? Visibility.Visible : Visibility.Collapsed;
            SelectRecordNotification.Visibility = displaySelectRecordNotification ? Visibility.Visible : Visibility.Collapsed;
            // In search mode the candidates stay in _rightSummaries but are not drawn, so toggling
            // search off shows them again.
            IList<SummaryItem> rightSummaries = displaySearch ? new List<SummaryItem>() : _rightSummaries;
            // Without a left summary the grid is left empty and its rows are untouched, but the
            // linked panel is still updated below.
            if (_leftSummary != null)
            {
                MatchComparer.CompareMatches(PluginMain.SessionContext, _leftSummary, rightSummaries);
                children.Add(CreatePanel(_leftSummary, FirstGridRow, 0, SummaryType.Single));

                SummaryItem current;
                for (int i = 0; i < rightSummaries.Count; i++)
                {
                    current = rightSummaries[i];
                    // Candidate i goes into row i, column 1. A lone candidate is Single, and of
                    // several candidates only the one equal to _selectedSummary gets the selected
                    // style.
                    children.Add(
                        CreatePanel(
                            current, 
                            i, 
                            1, 
                            rightSummaries.Count == 1 ? 
                                SummaryType.Single : 
                                (_selectedSummary == current ? 
                                    SummaryType.SelectedMultiple : 
                                    SummaryType.Multiple)));
                }

                // At least one row is kept so the left panel has a place even with no candidates.
                // Surplus rows are removed from the end, then missing rows are added, all
                // star-sized so they share the height equally. For example, 5 rows and 2
                // candidates removes rows 4, 3 and 2, while 1 row and 3 candidates adds rows 1 and
                // 2.
                int neededRows = Math.Max(rightSummaries.Count, 1);
                for (int i = CompareGrid.RowDefinitions.Count - 1; i >= neededRows; i--)
                {
                    CompareGrid.RowDefinitions.RemoveAt(i);
                }
                for (int i = CompareGrid.RowDefinitions.Count; i < neededRows; i++)
                {
                    CompareGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                }

                // The search box is prefilled with the left record's first name, or with fallback
                // text when that name is null or empty.
                SearchBox.SetValue(!String.IsNullOrEmpty(_leftSummary.FirstName) ? _leftSummary.FirstName : "this record");
            }

            // Runs after the grid rebuild, so a confirmed record hides the grid that was just
            // built.
            UpdateLinkedPanel();
        }

        private void UpdateLinkedPanel()
        {
            // All dependency messages and links are reset first, so nothing from a previously
            // shown record stays visible.
            if (_isConfirmed)
            {
                LinkedPanel.Visibility = Visibility.Visible;
                CompareGrid.Visibility = Visibility.Collapsed;

                SpouseDependencyMessage.Visibility = Visibility.Collapsed;
                SpouseLinkContainer.Visibility = Visibility.Collapsed;
                ConstituentDependencyMessage.Visibility = Visibility.Collapsed;
                ConstituentDependencies.Children.Clear();

                LinkedMessage.Text = $"{_leftSummary.Name} is now confirmed.";

                // Dependencies are only looked up when there is a view model and the left summary
                // reports unfulfilled ones.
                if (_viewModel != null && _leftSummary.HasUnfulfilledDependencies)
                {
                    var unfulfilledSpouseDependency = _viewModel.GetUnfulfilledSpouseDependency(_leftSummary);
                    if (unfulfilledSpouseDependency != null)
                    {
                        // The spouse summary is stored as the link's DataContext.
                        SummaryItem dependentSummary = unfulfilledSpouseDependency.Record;
                        SpouseDependencyMessage.Visibility = Visibility.Visible;
                        SpouseDependencyMessage.Text = $"{_leftSummary.FirstName}'s spouse, {dependentSummary.Name}, also needs to be confirmed to process the links.";
                        SpouseLinkContainer.Visibility = Visibility.Visible;
                        SpouseLink.Inlines.Clear();
                        SpouseLink.Inlines.Add($"Click here to go to {dependentSummary.FirstName}'s matches");
                        SpouseLink.DataContext = dependentSummary;
                    }

                    var unfulfilledConstituentDependencies = _viewModel.GetUnfulfilledConstituentDependencies(_leftSummary);
                    if (unfulfilledConstituentDependencies != null && unfulfilledConstituentDependencies.Any())
                    {
                        ConstituentDependencyMessage.Visibility = Visibility.Visible;
                        ConstituentDependencyMessage.Text = $"{_leftSummary.FirstName} will be added as a non-constituent.{Environment.NewLine}" +
                                                            $"At least one of the following people must also be confirmed.";

                        // Each dependency gets its own name link, and clicking it raises
                        // OnRecordLinkClicked through RecordLink_Click.
                        foreach (MatchingDependency item in unfulfilledConstituentDependencies)
                        {
                            ConstituentDependencies.Children.Add(CreateDependencyPanel(item.Record));
                        }
                    }
                }

            }
            else
            {
                LinkedPanel.Visibility = Visibility.Collapsed;
                CompareGrid.Visibility = Visibility.Visible;
                return;
            }
        }

        /// <summary>
        /// With candidates this flips search mode. With none, search is already forced on, so it
        /// shows the notification instead and the mode stays true. It returns the resulting mode.
        /// </summary>
        public bool ToggleDisplaySearch()
        {
            if (_rightSummaries.Count > 0)
            {
                displaySearch = !displaySearch;
            }
            else
            {
                displaySelectRecordNotification = true;
            }
            Update();
            return displaySearch;
        }

        private SummaryInfoPanel CreatePanel(SummaryItem item, int row, int column, SummaryType summaryType)
        {
            // AllData is the fallback when no view model has been supplied.
            MatchComparisonMethod comparisonMethod = MatchComparisonMethod.AllData;
            if (_viewModel != null)
            {
                comparisonMethod = _viewModel.MatchComparisonMode;
            }

            SummaryInfoPanel panel = new SummaryInfoPanel(item, comparisonMethod);
            // The style resource key comes from the styles map for the given SummaryType.
            panel.Style = (Style)this.Resources[styles[summaryType]];
            panel.SetValue(Grid.RowProperty, row);
            panel.SetValue(Grid.ColumnProperty, column);
            panel.OnScroll += SummaryInfoPanel_PreviewMouseWheel;
            // Only panels among several candidates get bottom spacing and a selection handler; the
            // left panel and a lone candidate are Single and cannot be chosen.
            if (summaryType != SummaryType.Single)
            {
                panel.Margin = new Thickness(0, 0, 0, 8);
                panel.OnSelect += SelectMultipleMatch_Select;
            }
            return panel;
        }

        /// <summary>
        /// The summary is kept as the hyperlink's DataContext so RecordLink_Click can get it back
        /// from the sender.
        /// </summary>
        private TextBlock CreateDependencyPanel(SummaryItem item)
        {
            TextBlock dependencyPanel = new TextBlock();
            Hyperlink nameLink = new Hyperlink();
            nameLink.Inlines.Add(item.Name);
            nameLink.Style = (Style)this.Resources["Link"];
            nameLink.DataContext = item;
            nameLink.Click += RecordLink_Click;
            dependencyPanel.Inlines.Add(nameLink);
            return dependencyPanel;
        }

        private void RecordLink_Click(object sender, RoutedEventArgs e)
        {
            OnRecordLinkClicked(this, new MatchSummaryEventArgs((SummaryItem)((Hyperlink)sender).DataContext));
        }

        private void SelectMultipleMatch_Click(object sender, RoutedEventArgs e)
        {
            // Expects a Border whose child is a Grid holding a ContentPresenter whose DataContext
            // is the SummaryItem. Any other structure fails at a cast or at First.
            Border b = (Border)sender;
            Grid p = (Grid)b.Child;
            var c = p.Children.OfType<ContentPresenter>().First();
            SelectMultipleMatch((SummaryItem)c.DataContext);
        }

        private void SelectMultipleMatch_Select(object sender, RoutedEventArgs e)
        {
            SummaryInfoPanel panel = (SummaryInfoPanel)sender;
            SelectMultipleMatch((SummaryItem)panel.DataContext);
        }

        private void SelectMultipleMatch(SummaryItem selection)
        {
            // Redraws first so the chosen panel gets the selected style, then notifies listeners.
            _selectedSummary = selection;
            Update();
            OnMatchSelected(this, new MatchSummaryEventArgs(selection));
        }

        private void SummaryInfoPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // With no listener attached, the wheel event is dropped.
            if (OnScroll != null)
            {
                OnScroll(this, e);
            }
        }

        /// <summary>
        /// Has a key for every SummaryType value, so the lookup in CreatePanel always finds a style
        /// key.
        /// </summary>
        private static IDictionary<SummaryType, string> styles = new Dictionary<SummaryType, string>()
        {
            { SummaryType.Single, "SingleMatch" },
            { SummaryType.Multiple, "MultipleMatch" },
            { SummaryType.SelectedMultiple, "MultipleMatch_Selected" }
        };

        public delegate void Scroll(object sender, MouseWheelEventArgs e);
        public delegate void MatchSelected(object sender, MatchSummaryEventArgs e);
        public delegate void ExplicitMatchFound(object sender, MatchSummaryEventArgs e);
        public delegate void RecordLinkClicked(object sender, MatchSummaryEventArgs e);

        private enum SummaryType
        {
            Single,
            Multiple,
            SelectedMultiple
        }
    }
}
