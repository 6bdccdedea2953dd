/*
 * Holds match confirmation counts and shows them in a confirmation view whose two buttons close
 * the hosting dialog with a true or false result. The view formats each count with "N0". When
 * linked records are not trusted for matching, it hides the data shuttle buckets and moves the
 * manually confirmed buckets into their columns.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelraNor.Shell.Matching {
    public class MatchConfirmationTotals {
        public int DataShuttleDependencyFree { get; set; }
        public int ManuallyConfirmedDependencyFree { get; set; }
        public int Unconfirmed { get; set; }
        public int DataShuttleDependencies { get; set; }
        public int ManuallyConfirmedDependencies { get; set; }
    }

    /// <summary>
    /// Interaction logic for MatchConfirmationView.xaml
    /// </summary>
    public partial class MatchConfirmationView : UserControl {

        public MatchConfirmationView(MatchConfirmationTotals totals) {
            InitializeComponent();

            if (PluginMain.ConnectionSettings.TrustLinkedRecordsForMatching) {
                // "N0" uses the current culture's digit grouping with no decimals; for example,
                // 1234567 becomes "1,234,567" under en-US.
                DataShuttleDependencyFree.Text = totals.DataShuttleDependencyFree.ToString("N0");
                DataShuttleDependencies.Text = totals.DataShuttleDependencies.ToString("N0");
            }
            else {
                DataShuttleDependencyFreeBucket.Visibility = Visibility.Collapsed;
                // With the data shuttle buckets collapsed, the manually confirmed buckets are
                // placed in grid columns 0 and 3.
                ManuallyConfirmedDependencyFreeBucket.SetValue(Grid.ColumnProperty, 0);

                DataShuttleDependenciesBucket.Visibility = Visibility.Collapsed;
                ManuallyConfirmedDependenciesBucket.SetValue(Grid.ColumnProperty, 3);
            }

            ManuallyConfirmedDependencyFree.Text = totals.ManuallyConfirmedDependencyFree.ToString("N0");
            Unconfirmed.Text = totals.Unconfirmed.ToString("N0");
            ManuallyConfirmedDependencies.Text = totals.ManuallyConfirmedDependencies.ToString("N0");
        }

        private void LinkRecords(object sender, System.Windows.RoutedEventArgs e) {
            var window = Window.GetWindow(this);
            // Setting DialogResult requires the window to have been opened with ShowDialog, which
            // returns true or false to its caller.
            window.DialogResult = true;
            window.Close();
        }

        private void BackToMatching(object sender, System.Windows.RoutedEventArgs e) {
            var window = Window.GetWindow(this);
            window.DialogResult = false;
            window.Close();
        }
    }
}
