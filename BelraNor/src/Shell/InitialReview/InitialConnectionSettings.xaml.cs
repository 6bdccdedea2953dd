/*
 * Handles the confirm step of the initial connection settings page. It saves the role and
 * connection settings and clears the integration cache. Then it checks links through a gateway
 * built from the stored connection credentials. The host moves to the data settings page when the
 * links are valid, and to the database restore page otherwise.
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
            // First save the role settings.
            ConnectionSettings.SetTrustLinkedRecordsForMatching(TrustLinkedRecords.IsChecked.Value);
            // Because of &&, ConnectionSettings.Save runs only if RoleSettings.Save returns true.
            // Either false result leaves the page open without clearing the cache or validating
            // links.
            if (RoleSettings.Save() && ConnectionSettings.Save())
            {
                // call and clear the cache
                IntegrationManager.ClearCache();
                BelraNor.Settings.ConnectionSettings settings = PluginMain.ConnectionSettings;
                TorbeRaGateway gateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);
                if (gateway.ValidateLinks())
                {
                    host.LoadPage(new InitialDataSettingsView(host));
                } else
                {
                    host.LoadPage(new DatabaseRestoreView(host));
                }
            }
        }
    }
}
