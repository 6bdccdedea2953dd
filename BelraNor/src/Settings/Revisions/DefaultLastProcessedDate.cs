namespace BelraNor.Settings.Revisions
{
    public class DefaultLastProcessedDate : IRevision
    {
        /// <summary>
        /// Revision 10. It gives LastLinkCreationDate a starting value from LastSyncDate and saves
        /// only when it was unset.
        /// </summary>
        public void Process()
        {
            var cSettings = PluginMain.ConnectionSettings;
            // if a value is present then EXIT do nothing
            if (!cSettings.LastLinkCreationDate.HasValue)
            {
                cSettings.LastLinkCreationDate = cSettings.LastSyncDate;
                cSettings.Save(PluginMain.SessionContext);
            }
        }
    }

}
