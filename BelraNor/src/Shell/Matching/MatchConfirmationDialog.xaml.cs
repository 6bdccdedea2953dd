/*
 * Supports the match confirmation step with an exception for a record that is already linked, a
 * set of counts, and a view that shows those counts. The view closes its host window with a true
 * or false dialog result. The caller fills MatchConfirmationTotals and passes it to the view's
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;

using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.Common;
using BelraNor.RE7DataObjects;

namespace BelraNor.Shell.Matching
{
    public class AlreadyLinkedException : MatchingException
    {
        public AlreadyLinkedException(SummaryItem RERecord) : base(RERecord)
        { }
    }

    public class MatchConfirmationTotals
    {
        public int DataShuttleDependencyFree { get; set; }
        public int ManuallyConfirmedDependencyFree { get; set; }
        public int Unconfirmed { get; set; }
        public int DataShuttleDependencies { get; set; }
        public int ManuallyConfirmedDependencies { get; set; }
    }

    public partial class MatchConfirmationView : UserControl
    {
        /// <summary>
        /// Counts use format N0: whole numbers with the culture's group separators, so 12345 shows
        /// as 12,345 in an en-US culture. When the setting is off, the data shuttle buckets are
        /// hidden and the manual buckets move to columns 0 and 3.
        /// </summary>
        public MatchConfirmationView(MatchConfirmationTotals totals)
        {
            InitializeComponent();

            if (PluginMain.ConnectionSettings.TrustLinkedRecordsForMatching)
            {
                DataShuttleDependencyFree.Text = totals.DataShuttleDependencyFree.ToString("N0");
                DataShuttleDependencies.Text = totals.DataShuttleDependencies.ToString("N0");
            }
            else
            {
                DataShuttleDependencyFreeBucket.Visibility = Visibility.Collapsed;
                Grid.SetColumn(ManuallyConfirmedDependencyFreeBucket, 0);
                DataShuttleDependenciesBucket.Visibility = Visibility.Collapsed;
                Grid.SetColumn(ManuallyConfirmedDependenciesBucket, 3);
            }
            ManuallyConfirmedDependencyFree.Text = totals.ManuallyConfirmedDependencyFree.ToString("N0");
            Unconfirmed.Text = totals.Unconfirmed.ToString("N0");
            ManuallyConfirmedDependencies.Text = totals.ManuallyConfirmedDependencies.ToString("N0");
        }

        /// <summary>
        /// Sets DialogResult, which WPF accepts only when the window was opened with ShowDialog.
        /// This handler reports true and BackToMatching reports false.
        /// </summary>
        void LinkRecords(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.DialogResult = true;
            window.Close();
        }

        void BackToMatching(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.DialogResult = false;
            window.Close();
        }
    }
}
