/*
 * Drives a modal prompt where the user chooses between a new and an old way of business
 * processing. The Yes, No and Not Sure buttons only change which explanation panels are visible
 * and which button gets the primary style. Yes shows the new-way panel, while the other two show
 * the old-way primary panel. Only the new-way choice saves anything, through the TorbeRa gateway,
 * and then clears the integration cache. Either choice marks the prompt as shown and closes the
 * parent window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using BelraNor.Settings;
using BelraNor.Shell.Controls;


namespace BelraNor.Shell.ReviewChanges
{
    /// <summary>
    /// Interaction logic for BusinessProcessingOptionView.xaml
    /// </summary>
    public partial class BusinessProcessingOptionView : UserControl
    {
        /// <summary>
        /// The hosting window, closed as soon as the user commits to either way.
        /// </summary>
        private ModalWindow _parent;


        public BusinessProcessingOptionView(ModalWindow parent)
        {
            InitializeComponent();
            _parent = parent;
        }

        private void YesClicked(object sender, RoutedEventArgs e)
        {
            NewWay.Visibility = Visibility.Visible;
            OldWayPrimary.Visibility = Visibility.Collapsed;
            OldWaySecondary.Visibility = Visibility.Visible;

            Yes.Style = (Style)FindResource("SkyButtonSmall"); ;
            No.Style = (Style)FindResource("SkyButtonSmallSecondary");
            NotSure.Style = (Style)FindResource("SkyButtonSmallSecondary"); ;
        }

        private void NoClicked(object sender, RoutedEventArgs e)
        {
            NewWay.Visibility = Visibility.Collapsed;
            OldWayPrimary.Visibility = Visibility.Visible;
            OldWaySecondary.Visibility = Visibility.Collapsed;

            Yes.Style = (Style)FindResource("SkyButtonSmallSecondary");
            No.Style = (Style)FindResource("SkyButtonSmall"); ;
            NotSure.Style = (Style)FindResource("SkyButtonSmallSecondary");
        }

        /// <summary>
        /// Not Sure shows the same panels as No and differs only in which button is highlighted.
        /// </summary>
        private void NotSureClicked(object sender, RoutedEventArgs e)
        {
            NewWay.Visibility = Visibility.Collapsed;
            OldWayPrimary.Visibility = Visibility.Visible;
            OldWaySecondary.Visibility = Visibility.Collapsed;

            Yes.Style = (Style)FindResource("SkyButtonSmallSecondary");
            No.Style = (Style)FindResource("SkyButtonSmallSecondary");
            NotSure.Style = (Style)FindResource("SkyButtonSmall"); ;
        }

        private void UseNewWay(object sender, RoutedEventArgs e)
        {
            ConnectionSettings connection = PluginMain.ConnectionSettings;
            TorbeRaGateway whg = new TorbeRaGateway(connection.TorbeRaUserName, connection.TorbeRaPasswordDecrypted, connection.TorbeRaURLAsString);
            whg.SaveBusinessProcessingOption(false);
            // This flag is set after the save, so if the save throws, the prompt is not marked as
            // shown.
            IntegrationManager.BusinessProcessingOptionShown = true;

            IntegrationManager.ClearCache();

            _parent.Close();
        }

        /// <summary>
        /// The old way saves nothing; it only records that the prompt was shown.
        /// </summary>
        private void UseOldWay(object sender, RoutedEventArgs e)
        {
            IntegrationManager.BusinessProcessingOptionShown = true;

            _parent.Close();
        }

        /// <summary>
        /// Opens the hyperlink's URI with the system's default handler.
        /// </summary>
        private void ShowHelpDetails(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.ToString());
        }

    }
}
