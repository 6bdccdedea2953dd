/*
 * Revision step that, for any configured connection, saves a business processing option through
 * the gateway. The option is legacy when setup is complete and non-legacy for every other
 * configured stage. Unconfigured connections are skipped.
 */
namespace BelraNor.Settings.Revisions
{
    public class SetUseLegacyBusinessProcessingOption : IRevision
    {
        public void Process()
        {
            var cSettings = PluginMain.ConnectionSettings;
            if(cSettings.ConfigurationStage != ConfigurationStage.NotConfigured)
            {
                bool useLegacy = cSettings.ConfigurationStage == ConfigurationStage.SetupComplete;
                TorbeRaGateway gateway = new TorbeRaGateway(cSettings.TorbeRaUserName,
                    cSettings.TorbeRaPasswordDecrypted,
                    cSettings.TorbeRaURLAsString);
                gateway.SaveBusinessProcessingOption(useLegacy);
            }
        }
    }
}
