/*
 * Supplies the item lists and display labels that settings views bind their combos to. Code-table
 * values come from GetCodeTableEntries, and enum options are mapped to user-facing text. Each
 * getter builds a new collection on every read, so callers can change the result without affecting
 * later reads.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.Settings;

namespace BelraNor.Shell.Settings
{
    public static partial class SettingsHelper
    {
        public static IEnumerable<String> RelationshipTypes
        {
            get
            {
                return SettingsHelper.GetCodeTableEntries(ECodeTableNumbers.tbnumRelationships);
            }
        }

        /// <summary>
        /// Constituency codes, with a blank entry prepended.
        /// </summary>
        public static IEnumerable<String> ConstituentCodes
        {
            get
            {
                List<String> result = SettingsHelper.GetCodeTableEntries(ECodeTableNumbers.tbnumConstituencies).ToList();
                // Index 0 becomes the empty string so a bound list offers a blank first choice
                // ahead of the real codes.
                result.Insert(0, String.Empty);
                return result;
            }
        }

        /// <summary>
        /// Dictionary insertion order sets the order in which the options appear.
        /// </summary>
        public static Dictionary<DateMethod, String> DateMethods
        {
            get
            {
                return new Dictionary<DateMethod, string>()
                {
                    { DateMethod.LastDayOfFiscalYear, "Last day of the fiscal year" },
                    { DateMethod.LastDayOfAcademicYear, "Last day of the academic year" }
                };
            }
        }

        public static Dictionary<ConstituentMode, String> ConstituentModes
        {
            get
            {
                return new Dictionary<ConstituentMode, string>()
                {
                    { ConstituentMode.NonConstituent, "non-constituents" },
                    { ConstituentMode.Constituent, "constituents" }
                };
            }
        }

        public static Dictionary<ConstituentTimingMode, String> ConstituentTimingModes
        {
            get
            {
                // If the description already contains "grade" (case-insensitive), it is used as
                // is; otherwise " grade" is appended. For example, "12th" gives "they are promoted
                // to 12th grade".
                return new Dictionary<ConstituentTimingMode, string>()
                {
                    { ConstituentTimingMode.PromotionToTwelfthGrade, string.Format("they are promoted to {0}", (IntegrationManager.GraduatingGradeLevelsDescription.IndexOf("grade", StringComparison.CurrentCultureIgnoreCase) >= 0 ? IntegrationManager.GraduatingGradeLevelsDescription : string.Format("{0} grade", IntegrationManager.GraduatingGradeLevelsDescription))) },
                    { ConstituentTimingMode.GraduationOrLeaving, "they graduate or leave without graduating" }
                };
            }
        }

        public static Dictionary<ConstituentGenderMode, String> ConstituentGenderModes
        {
            get
            {
                return new Dictionary<ConstituentGenderMode, string>()
                {
                    { ConstituentGenderMode.Male, "Male" },
                    { ConstituentGenderMode.Female, "Female" }
                };
            }
        }
    }

}
