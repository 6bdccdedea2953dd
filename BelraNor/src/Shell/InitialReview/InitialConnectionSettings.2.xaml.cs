/*
 * Setup page where the user confirms connection and role settings before moving on. Button_Click
 * saves both and clears the integration cache. It then asks the gateway whether the links are
 * valid and loads either the data settings page or the database restore page into the host.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelraNor.Shell.InitialReview
{
    /// <summary>
    /// Interaction logic for InitialConnectionSettingsView.xaml
    /// </summary>
    public partial class InitialConnectionSettings : UserControl
    {
        private WPFHost host;
        

        public InitialConnectionSettings(WPFHost host)
        {
            this.host = host;

            InitializeComponent();

            QAQuickBar.Initialize(host);
            
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            // The flag is set before Save is called so that it is part of what gets saved.
            ConnectionSettings.SetTrustLinkedRecordsForMatching(this.TrustLinkedRecords.IsChecked.Value);
            
            // The && stops at the first save that fails, which leaves this page open and skips the
            // link check.
            if (this.RoleSettings.Save() && ConnectionSettings.Save())
            {
                IntegrationManager.ClearCache();
                var connSettings = PluginMain.ConnectionSettings;

                var gateway = new TorbeRaGateway(connSettings.TorbeRaUserName, connSettings.TorbeRaPasswordDecrypted, connSettings.TorbeRaURLAsString);

                if (gateway.ValidateLinks(null))
                {
                    host.LoadPage(new InitialDataSettingsView(host));
                }
                else
                {
                    host.LoadPage(new DatabaseRestoreView(host));
                }

            }
        }

    }
}
