/*
 * Revision step that runs the history-to-change-set-index conversion with the plugin's session
 * context.
 */
namespace BelraNor.Settings.Revisions
{
    public class ConvertHistoryToChangeSetIndex : IRevision
    {
        public void Process()
        {
            RE7DataObjects.SQLHelper.ConvertHistoryToChangeSetIndex(PluginMain.SessionContext);
        }
    }
}
