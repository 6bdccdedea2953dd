/*
 * Adds record searches by last or first name, which both delegate to `FindRecords` with a flag
 * that selects the name field, plus a cached lookup of the long-description user option.
 */
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
    public static partial class SQLHelper
    {
        #region private fields
        /// <summary>
        /// Static cache shared by all callers for the life of the process.
        /// </summary>
        private static bool? userOptionUseLongDescription = null;
        #endregion

        #region private properties

        private static string LicenseKey
        {
            get
            {
                return new string(new char[] { 'Y', 'O', 'U', 'R', '_', 'K', 'E', 'Y' });
            }
        }
        #endregion
        #region public methods

        public static List<int> FindRecordsByLastName(IBBSessionContext sessionContext, string lastName)
        {
            return FindRecords(sessionContext, lastName, true);
        }

        public static List<int> FindRecordsByFirstName(IBBSessionContext sessionContext, string firstName)
        {
            return FindRecords(sessionContext, firstName, false);
        }

        private static bool GetUserOptionUseLongDescription(IBBSessionContext sessionContext)
        {
            // Only the first call's session is queried; later calls return that value whatever
            // `sessionContext` they pass.
            if (!userOptionUseLongDescription.HasValue)
            {
                userOptionUseLongDescription = GeneralInfo.GetUserOptionUseLongDescription(sessionContext);
            }
            return userOptionUseLongDescription.Value;
        }
        #endregion

    }
}
