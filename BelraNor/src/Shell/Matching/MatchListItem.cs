/*
 * Display wrapper around a SummaryItem for a WPF list, exposing its name and a confirmation
 * marker. The explicit cast unwraps it back and returns null for a null item.
 */
using System.Windows;

namespace BelraNor.Shell.Matching
{
    public class MatchListItem
    {
        SummaryItem summaryItem;
        bool isConfirmed;

        public string Name
        {
            get
            {
                return summaryItem.Name;
            }
        }

        public Visibility ConfirmedVisibility
        {
            get
            {
                // Hidden, unlike Collapsed, keeps the marker's space, so rows stay aligned.
                return isConfirmed ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public MatchListItem(SummaryItem summaryItem, bool isConfirmed)
        {
            this.summaryItem = summaryItem;
            this.isConfirmed = isConfirmed;
        }

        public static explicit operator SummaryItem(MatchListItem item)
        {
            if (item == null)
            {
                return null;
            }

            return item.summaryItem;
        }
    }
}
