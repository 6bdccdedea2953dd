using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraNor.Settings.Revisions
{
    /// <summary>
    /// Brings stored settings up to the current code revision by running each pending IRevision
    /// once.
    /// </summary>
    public static class RevisionRunner
    {
        /// <summary>
        /// Gets all the revision classes and their minimum required revision number to execute.
        /// Key: Minimum required code revision
        /// Value: Type of IRevision's implementation to create
        /// </summary>
        private static Dictionary<int, Type> _revisions;

        internal static Dictionary<int, Type> Revisions
        {
            get
            {
                // The map is built lazily on first access and then reused for the rest of the
                // process.
                if (_revisions == null)
                {
                    // Key is the revision number that is required for the Value Type to execute.
                    // Example: SwitchMatchingAndSettings will execute if RevisionNumber stored in ConnectionSettings is < 5.
                    _revisions = new Dictionary<int, Type>
                                     {
                                         { 5, typeof (SwitchMatchingAndSettings) },
                                         { 10, typeof (DefaultLastProcessedDate) },
                                         { 15, typeof (SetUseLegacyBusinessProcessingOption)},
                                         { 20, typeof (SetEmployeeRoles) },
                                         { 25, typeof (ConvertHistoryToChangeSetIndex) },
                                         //Revisions should always be added at the bottom of the list and new revision numbers
                                         //should always be greater than the previous revision and some multiple of 5.
                                         //Code changes that require changes to the database/configuration but do not modify the baseline 
                                         //code should not require a revision.
                                     };
                }

                return _revisions;
            }
        }
        public static void RunRevisions(Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext sessionContext)
        {
            var connectionSettings = PluginMain.ConnectionSettings;
            // Only revisions whose key exceeds the stored RevisionNumber run, in ascending key
            // order. With a stored value of 10, revisions 15, 20 and 25 run and 5 and 10 are
            // skipped.
            var revisionClasses = Revisions.Where(r => connectionSettings.RevisionNumber < r.Key).OrderBy(r => r.Key);
            foreach (var revision in revisionClasses)
            {
                // Each value type needs a public parameterless constructor and must implement
                // IRevision, or the cast fails at runtime.
                var r = (IRevision)Activator.CreateInstance(revision.Value);
                r.Process();

                // The stored number advances and is saved after each revision rather than once at
                // the end. If a later revision throws, the ones already done are not repeated on
                // the next run.
                connectionSettings.RevisionNumber = revision.Key;
                connectionSettings.Save(sessionContext);
            }
        }
    }

    /// <summary>
    /// Moves a configuration that was left at the Matching stage back to SentBackToSettings. Any
    /// other stage is left unchanged.
    /// </summary>
    public class SwitchMatchingAndSettings : IRevision
    {
        public void Process()
        {
            var connectionSettings = PluginMain.ConnectionSettings;
            if (connectionSettings.ConfigurationStage == ConfigurationStage.Matching)
            {
                connectionSettings.ConfigurationStage = ConfigurationStage.SentBackToSettings;
                // This saves independently of the runner, which saves again after recording the
                // revision number.
                connectionSettings.Save(PluginMain.SessionContext);
            }
        }
    }
}
