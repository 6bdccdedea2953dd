using System.Windows;


namespace BelraNor.Shell.Matching
{
    /// <summary>
    /// A item for the pending pane's list.
    /// This should probably be a generic type, but
    /// I didn't want to spend that much time with it.
    /// </summary>
    public class MatchListItem
    {
        /// <summary>
        /// Wraps a record for list binding without exposing it except through the explicit cast.
        /// </summary>
        private SummaryItem summaryItem;
        private bool isConfirmed;

        public string Name { get { return summaryItem.Name; } }
        public Visibility ConfirmedVisibility 
        { 
            get 
            {
                if (isConfirmed)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    // Hidden rather than Collapsed, so the marker keeps its space and rows line
                    // up.
                    return System.Windows.Visibility.Hidden;
                }
            } 
        }

        public MatchListItem(SummaryItem summaryItem, bool isConfirmed)
        {
            this.summaryItem = summaryItem;
            this.isConfirmed = isConfirmed;
        }

        /// <summary>
        /// A null item casts to null instead of throwing.
        /// </summary>
        public static explicit operator SummaryItem(MatchListItem item)
        {
            if (item == null)
            {
                return null;
            }
            else
            {
                return item.summaryItem;
            }
        }
    }
}
