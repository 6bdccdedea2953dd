/*
 * Shows one record beside its candidate matches in a WPF grid, or a search box when there are no
 * candidates, or a confirmation view with any spouse or constituent dependencies once the record
 * is confirmed. The public Update stores the record, candidates, selection and confirmed flag,
 * then the private Update rebuilds every summary panel from those fields. Toggling search, picking
 * a search result and choosing a candidate all change the fields and re-render through that same
 * method. The public Update must run before ToggleDisplaySearch, which reads the candidate list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using BelraNor.Shell.Controls;

namespace BelraNor.Shell.Matching
{
	public partial class MatchComparisonPanel : UserControl
	{
		public delegate void ExplicitMatchFound(object sender, MatchSummaryEventArgs e);
		public delegate void MatchSelected(object sender, MatchSummaryEventArgs e);
		public delegate void RecordLinkClicked(object sender, MatchSummaryEventArgs e);
		public delegate void Scroll(object sender, MouseWheelEventArgs e);

		/// <summary>
		/// True only when candidates exist and the search box is not replacing them.
		/// </summary>
		public bool IsMatchSelected { get { return (_rightSummaries.Count > 0) && !displaySearch; } }

		private enum SummaryType
		{
			Single,
			Multiple,
			SelectedMultiple
		}

		/// <summary>
		/// Maps each panel kind to a style key that CreatePanel looks up in this control's
		/// Resources.
		/// </summary>
		private static IDictionary<SummaryType, string> styles = new Dictionary<SummaryType, string>
		{
			{ SummaryType.Single, "SingleMatch" },
			{ SummaryType.Multiple, "MultipleMatch" },
			{ SummaryType.SelectedMultiple, "MultipleMatch_Selected" }
		};

		private const int FirstGridRow = 0;

		private SummaryItem _leftSummary;
		private IList<SummaryItem> _rightSummaries;
		private SummaryItem _selectedSummary;

		private bool displaySearch;
		private bool displaySelectRecordNotification;
		private bool _isConfirmed;

		private MatchRecordsViewModel _viewModel;

		public event Scroll OnScroll;
		public event MatchSelected OnMatchSelected;
		public event ExplicitMatchFound OnExplicitMatchFound;
		public event RecordLinkClicked OnRecordLinkClicked;

		public MatchComparisonPanel()
		{
			InitializeComponent();

			// A record picked from search becomes the only candidate, keeping the current left
			// record and confirmed flag; with one candidate, Update turns search mode off.
			SearchBox.OnRecordSelected += (s, recordArgs) =>
			{
				var match = new SummaryItem(recordArgs.Record);
				Update(_viewModel, _leftSummary, new List<SummaryItem> { match }, _isConfirmed);
				OnExplicitMatchFound(this, new MatchSummaryEventArgs(match));
			};
		}

		public void Update(MatchRecordsViewModel viewModel, SummaryItem leftSummary, IList<SummaryItem> rightSummaries, bool isConfirmed, SummaryItem selectedSummary = null)
		{
			_viewModel = viewModel;
			_leftSummary = leftSummary;
			_rightSummaries = rightSummaries;
			_selectedSummary = selectedSummary;

			// An empty candidate list forces search mode, and each new update hides the
			// select-record notice.
			displaySearch = rightSummaries.Count == 0;
			displaySelectRecordNotification = false;
			_isConfirmed = isConfirmed;

			Update();
		}

		private void Update()
		{
			var gridChildren = CompareGrid.Children;

			// The query is lazy, so ElementAt re-runs it against the shrinking collection; walking
			// downward keeps the lower indices pointing at panels not yet removed.
			var panelsToRemove = gridChildren.OfType<SummaryInfoPanel>();

			for (int i = panelsToRemove.Count() - 1; i >= 0; i--)
			{
				gridChildren.Remove(panelsToRemove.ElementAt(i));
			}

			SearchBox.Visibility = (displaySearch) ? Visibility.Visible : Visibility.Collapsed;
			SelectRecordNotification.Visibility = (displaySelectRecordNotification) ? Visibility.Visible : Visibility.Collapsed;

			// In search mode no candidates are drawn, even when _rightSummaries holds some.
			IList<SummaryItem> rightSummaries = (displaySearch) ? new List<SummaryItem>() : _rightSummaries;

			if (_leftSummary != null)
			{
				// Comparison runs on the items before their panels are built.
				MatchComparer.CompareMatches(PluginMain.SessionContext, _leftSummary, rightSummaries);

				gridChildren.Add(CreatePanel(_leftSummary, FirstGridRow, 0, SummaryType.Single));

				for (int i = 0; i < rightSummaries.Count; i++)
				{
					var item = rightSummaries[i];
					// A lone candidate uses the Single style; otherwise the item that is the same
					// object as _selectedSummary is highlighted. For three candidates with the
					// second selected: Multiple, SelectedMultiple, Multiple.
					gridChildren.Add(CreatePanel(item, i, 1, (rightSummaries.Count == 1) ? SummaryType.Single : (_selectedSummary == item) ? SummaryType.SelectedMultiple : SummaryType.Multiple));
				}

				// The left panel always needs row 0, so there is at least one row. Example: a grid
				// with 4 rows and 2 candidates loses rows 3 and 2.
				int rowsNeeded = Math.Max(rightSummaries.Count, 1);

				for (int i = CompareGrid.RowDefinitions.Count - 1; i >= rowsNeeded; i--)
				{
					CompareGrid.RowDefinitions.RemoveAt(i);
				}

				for (int i = CompareGrid.RowDefinitions.Count; i < rowsNeeded; i++)
				{
					CompareGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
				}

				// Falls back to generic wording when the left record has no first name.
				SearchBox.SetValue((string.IsNullOrEmpty(_leftSummary.FirstName)) ? "this record" : _leftSummary.FirstName);
			}

			// In the confirmed case below, _leftSummary is dereferenced, so a confirmed update
			// needs a left record.
			UpdateLinkedPanel();
		}

		private void UpdateLinkedPanel()
		{
			// All dependency messages and links are reset first so nothing from the previously
			// shown record stays visible.
			if (_isConfirmed)
			{
				LinkedPanel.Visibility = Visibility.Visible;
				CompareGrid.Visibility = Visibility.Collapsed;

				SpouseDependencyMessage.Visibility = Visibility.Collapsed;
				SpouseLinkContainer.Visibility = Visibility.Collapsed;
				ConstituentDependencyMessage.Visibility = Visibility.Collapsed;
				ConstituentDependencies.Children.Clear();

				LinkedMessage.Text = string.Format("{0} is now confirmed.", _leftSummary.Name);

				if (_viewModel != null && _leftSummary.HasUnfulfilledDependencies)
				{
					var spouseDependency = _viewModel.GetUnfulfilledSpouseDependency(_leftSummary);

					if (spouseDependency != null)
					{
						var spouse = spouseDependency.Record;

						SpouseDependencyMessage.Visibility = Visibility.Visible;
						SpouseDependencyMessage.Text = string.Format("{0}'s spouse, {1}, also needs to be confirmed to process the links.", _leftSummary.FirstName, spouse.Name);
						SpouseLinkContainer.Visibility = Visibility.Visible;
						SpouseLink.Inlines.Clear();
						SpouseLink.Inlines.Add(string.Format("Click here to go to {0}'s matches", spouse.FirstName));
						SpouseLink.DataContext = spouse;
					}

					var constituentDependencies = _viewModel.GetUnfulfilledConstituentDependencies(_leftSummary);

					if (constituentDependencies != null && constituentDependencies.Any())
					{
						ConstituentDependencyMessage.Visibility = Visibility.Visible;
						ConstituentDependencyMessage.Text = string.Format("{0} will be added as a non-constituent.{1}At least one of the following people must also be confirmed.", _leftSummary.FirstName, Environment.NewLine);

						foreach (var c in constituentDependencies)
						{
							ConstituentDependencies.Children.Add(CreateDependencyPanel(c.Record));
						}
					}
				}
			}
			else
			{
				LinkedPanel.Visibility = Visibility.Collapsed;
				CompareGrid.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// With candidates this flips search mode; with none, search stays on and the select-record
		/// notice is shown instead. Returns the resulting mode.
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
			// Without a view model, panels show all data.
			MatchComparisonMethod viewType = MatchComparisonMethod.AllData;
			if (_viewModel != null)
			{
				viewType = _viewModel.MatchComparisonMode;
			}

			var panel = new SummaryInfoPanel(item, viewType)
			{
				Style = (Style)Resources[styles[summaryType]]
			};

			panel.SetValue(Grid.RowProperty, row);
			panel.SetValue(Grid.ColumnProperty, column);

			panel.OnScroll += SummaryInfoPanel_PreviewMouseWheel;

			// Only panels among several candidates get spacing and a select handler; a single
			// panel cannot be selected.
			if (summaryType != SummaryType.Single)
			{
				panel.Margin = new Thickness(0, 0, 0, 8);

				panel.OnSelect += SelectMultipleMatch_Select;
			}

			return panel;
		}

		private TextBlock CreateDependencyPanel(SummaryItem item)
		{
			var panel = new TextBlock();

			var link = new Hyperlink();

			link.Inlines.Add(item.Name);
			link.Style = (Style)Resources["Link"];
			link.DataContext = item;
			link.Click += RecordLink_Click;

			panel.Inlines.Add(link);

			return panel;
		}

		private void RecordLink_Click(object sender, RoutedEventArgs e)
		{
			// The record comes from the DataContext set in CreateDependencyPanel.
			OnRecordLinkClicked(this, new MatchSummaryEventArgs((SummaryItem)((Hyperlink)sender).DataContext));
		}

		private void SelectMultipleMatch_Click(object sender, RoutedEventArgs e)
		{
			// Expects the sender to be a Border whose child Grid contains a ContentPresenter bound
			// to a SummaryItem.
			var contentPresenter = (((Border)sender).Child as Grid)
				.Children.OfType<ContentPresenter>().First();

			SelectMultipleMatch((SummaryItem)contentPresenter.DataContext);
		}

		private void SelectMultipleMatch_Select(object sender, RoutedEventArgs e)
		{
			var panel = (SummaryInfoPanel)sender;
			SelectMultipleMatch((SummaryItem)panel.DataContext);
		}

		/// <summary>
		/// Re-rendering before raising the event lets the highlight move to the new selection.
		/// </summary>
		private void SelectMultipleMatch(SummaryItem selection)
		{
			_selectedSummary = selection;
			Update();

			OnMatchSelected(this, new MatchSummaryEventArgs(selection));
		}

		private void SummaryInfoPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Forwards mouse-wheel events from child panels to whoever listens on this control.
			if (OnScroll != null)
			{
				this.OnScroll(this, e);
			}
		}
	}
}
