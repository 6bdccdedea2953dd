/*
 * Edits the shared PluginMain.ConnectionSettings object through data binding and saves it only
 * after a live check against the gateway. Save returns false without a message when the URL field
 * fails validation, and it shows an error box for known failure statuses. On success it records
 * the business processing option, advances the configuration stage and persists the settings.
 */
using System.Windows;
using System.Windows.Controls;
using BelraNor.Settings;

namespace BelraNor.Shell.Settings
{
    /// <summary>
    /// Interaction logic for ConnectionSettingsView.xaml
    /// </summary>
    public partial class ConnectionSettingsView : UserControl
    {

        public ConnectionSettingsView()
        {
            InitializeComponent();

            DataContext = PluginMain.ConnectionSettings;
        }

        public bool Save()
        {
            if (!Validation.GetHasError(TorbeRaURL))
            {

                // Starting at NoLoginContext means that a blank URL, user name or password
                // produces the generic cannot-connect message without contacting the gateway.
                var result = TorbeRaGateway.ConnectionStatus.NoLoginContext;

                var connectionSettings = (BelraNor.Settings.ConnectionSettings)DataContext; //just to be sure

                if (!string.IsNullOrWhiteSpace(connectionSettings.TorbeRaURLAsString) &&
                    !string.IsNullOrWhiteSpace(connectionSettings.TorbeRaUserName) &&
                    !string.IsNullOrWhiteSpace(connectionSettings.TorbeRaPasswordDecrypted))
                {
                    result = ValidateConnection(connectionSettings);

                    if (result == TorbeRaGateway.ConnectionStatus.Ready)
                    {
                        // On success the gateway option is saved first, then the stage moves to
                        // DefaultSettings, and the settings are saved with the session context
                        // last. The stored stage therefore reflects a connection that passed
                        // validation.
                        SaveBusinessProcessingOption(connectionSettings);
                        connectionSettings.ConfigurationStage = ConfigurationStage.DefaultSettings;
                        connectionSettings.Save(PluginMain.SessionContext);
                        return true;
                    }

                }

                if (result != TorbeRaGateway.ConnectionStatus.Ready)
                {
                    string msg = null;
                    // Statuses without a case here leave msg null, so the method returns false and
                    // shows no message.
                    switch (result)
                    {
                        case TorbeRaGateway.ConnectionStatus.NoLoginContext:
                            msg = "Unable to connect to the \"on\" products using the provided connection information.";
                            break;
                        case TorbeRaGateway.ConnectionStatus.NotInstalled:
                            msg = "Unable to connect to the \"on\" products because the 'Connect RE' application is not installed.";
                            break;

                        case TorbeRaGateway.ConnectionStatus.NotEnabled:
                            msg = "Unable to connect to the \"on\" products because the 'Connect RE' integration is not enabled.";
                            break;
                    }

                    if (!string.IsNullOrEmpty(msg))
                    {
                        System.Windows.Forms.MessageBox.Show(msg, PluginMain.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }  
                    

                }


            }

            return false;
        }

        /// <summary>
        /// Changes only the in-memory settings object. The value is persisted by the next
        /// successful Save.
        /// </summary>
        public void SetTrustLinkedRecordsForMatching(bool value)
        {

            var connectionSettings = (BelraNor.Settings.ConnectionSettings)DataContext; //just to be sure

            connectionSettings.TrustLinkedRecordsForMatching = value;
        }

        private static TorbeRaGateway.ConnectionStatus ValidateConnection(BelraNor.Settings.ConnectionSettings settings)
        {
            // Each helper builds its own gateway from the current credentials instead of sharing
            // one.
            var gateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);

            return gateway.ValidateConnection();
        }

        private static void SaveBusinessProcessingOption(BelraNor.Settings.ConnectionSettings settings)
        {
            var gateway = new TorbeRaGateway(settings.TorbeRaUserName, settings.TorbeRaPasswordDecrypted, settings.TorbeRaURLAsString);

            gateway.SaveBusinessProcessingOption(false);
        }
    }
}
