/*
 * Revision step that moves a connection in the Matching stage to SentBackToSettings and saves it.
 * Any other stage is left unchanged.
 */
namespace BelraNor.Settings.Revisions
{
    public class SwitchMatchingAndSettings : IRevision
    {
        public void Process()
        {
            var cSettings = PluginMain.ConnectionSettings;
            if (cSettings.ConfigurationStage == ConfigurationStage.Matching)
            {
                cSettings.ConfigurationStage = ConfigurationStage.SentBackToSettings;
                cSettings.Save(PluginMain.SessionContext);
            }
        }
    }

}
