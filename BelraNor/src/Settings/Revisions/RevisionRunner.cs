/*
 * Applies numbered revision steps in ascending key order to bring saved settings up to the latest
 * revision. The runner records each step's key and saves right after that step runs. A step that
 * throws therefore stops the loop, and that step and the later ones run again next time.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraNor.Settings.Revisions
{
    static public class RevisionRunner
    {
        private static Dictionary<int, Type> _revisions;

        /// <summary>
        /// Each mapped type must implement IRevision and have a public parameterless constructor,
        /// or its creation or cast fails.
        /// </summary>
        internal static Dictionary<int, Type> Revisions
        {
            get
            {
                if (_revisions == null)
                {
                    _revisions = new Dictionary<int, Type>
                    {
                        { 5, typeof(SwitchMatchingAndSettings) },
                        { 10, typeof(DefaultLastProcessedDate) },
                        { 15, typeof(SetUseLegacyBusinessProcessingOption) },
                        { 20, typeof(SetEmployeeRoles) }
                        ,{ 25, typeof(ConvertHistoryToChangeSetIndex) }
                    };
                }
                return _revisions;
            }
        }

        static public void RunRevisions(IBBSessionContext sessionContext)
        {
            var cSettings = PluginMain.ConnectionSettings;
            // A stored value of 10 runs steps 15, 20 and 25 in that order, and a stored value of
            // 25 or more runs none.
            foreach (var rev in Revisions.Where(r => cSettings.RevisionNumber < r.Key).OrderBy(r => r.Key))
            {
                ((IRevision)Activator.CreateInstance(rev.Value)).Process();
                cSettings.RevisionNumber = rev.Key;
                cSettings.Save(sessionContext);
            }
        }
    }
}
