/*
 * Answers session-wide questions about the host product: the coming fiscal year end, the product
 * version, version-based feature switches and one user preference. Results sit in static fields
 * shared by every caller in the process, and only the fiscal year value honours EnableCache. Each
 * switch calls GetRaiserEdgeVersion, which calls GetRaiserEdgeMajorVersion. Each COM helper is
 * created in the session's apartment, initialised with the context, used, then closed down and
 * released in a finally block.
 */
#region

using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibB;

#endregion

namespace BelraNor.RE7DataObjects
{
    public static class GeneralInfo
    {
        // this is more of a per use caching system (it's enabled by default)
        public static bool EnableCache = true;
        private static DateTime? _lastDayOfFiscalYear;
        private static int? raiserEdgeMajorVersion;
        private static string raiserEdgeVersion;
        private static bool? phonesTiedToAddresses;
        private static bool? genderIsCodeTableField;

        public static DateTime? GetLastDayOfFiscalYear(IBBSessionContext sessionContext)
        {
            // With EnableCache false, a helper is created and queried on every call. With it true,
            // the first non-null result is kept for the process lifetime. A null result fails
            // HasValue, so an empty setting is looked up again each time.
            if (!EnableCache || !_lastDayOfFiscalYear.HasValue)
            {
                _lastDayOfFiscalYear = GetLastDayOfFiscalYear(GetFiscalYearEnds(sessionContext), DateTime.Today);
            }

            return _lastDayOfFiscalYear;
        }

        internal static string GetFiscalYearEnds(IBBSessionContext sessionContext)
        {
            string fiscalYearEnds = null;

            // A null context skips the lookup and returns null, which the date overload below
            // treats as having no fiscal year end.
            if (sessionContext != null)
            {
                CGenInfo generalInfo = null;

                try
                {
                    generalInfo = (CGenInfo) sessionContext.CreateObjectInSameApartment("RELibB7.CGenInfo");
                    generalInfo.Init(ref sessionContext);
                    generalInfo.Load();

                    fiscalYearEnds = generalInfo[EGENINFOFields.GENINFO_fld_FISCAL_YEAR_ENDS];
                }
                finally
                {
                    generalInfo.CloseDown();
                    Marshal.ReleaseComObject(generalInfo);
                }
            }

            return fiscalYearEnds;
        }

        internal static DateTime? GetLastDayOfFiscalYear(string fiscalYearEndsMonth, DateTime today)
        {
            DateTime? dateTime = null;

            if (!string.IsNullOrEmpty(fiscalYearEndsMonth))
            {
                int year = today.Year;
                // This needs the full month name in the current culture, such as "June" in
                // English; an abbreviation throws FormatException.
                DateTime parse = DateTime.ParseExact(fiscalYearEndsMonth, "MMMM", CultureInfo.CurrentCulture);
                DateTime dt = new DateTime(year, parse.Month, 1);
                DateTime dt2 = dt.AddMonths(1);
                dateTime = dt2.AddDays(-1);

                // For example, with month "June" and today in August, the 30th of June this year
                // is already past, so a year is added; with today in May it stays this year. On
                // the last day itself the test is false, so today is returned, but a today that
                // carries a time of day would move a year ahead.
                if (dateTime < today)
                {
                    dateTime = dateTime.Value.AddYears(1);
                }
            }

            return dateTime;
        }

        public static int GetRaiserEdgeMajorVersion(IBBSessionContext sessionContext)
        {
            if (sessionContext != null && !raiserEdgeMajorVersion.HasValue)
            {
                raiserEdgeMajorVersion = sessionContext.VersionInfo[BBVersionInfo.BBVI_API_PRODUCT_VERSION];
            }
            // With a null context and nothing cached, reading Value throws
            // InvalidOperationException.
            return raiserEdgeMajorVersion.Value;
        }

        public static string GetRaiserEdgeVersion(IBBSessionContext sessionContext)
        {
            if (sessionContext != null && string.IsNullOrEmpty(raiserEdgeVersion))
            {
                // Builds text such as "794.0.0" from the major version, build and patch. A null
                // context with nothing cached returns null, which the switches below treat as an
                // unknown version.
                raiserEdgeVersion = string.Format("{0}.{1}.{2}",
                    GetRaiserEdgeMajorVersion(sessionContext),
                    sessionContext.VersionInfo[BBVersionInfo.BBVI_API_PRODUCT_BUILD],
                    sessionContext.VersionInfo[BBVersionInfo.BBVI_API_PRODUCT_PATCH]);
            }
            return raiserEdgeVersion;
        }

        /// <summary>
        /// Returns whether phones are tied to addresses, which is the case up to version 7.9.4.  Later versions
        /// tie phones to constituents.
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns>True if the phones are associated with addresses, otherwise false</returns>
        public static bool GetPhonesTiedToAddresses(IBBSessionContext sessionContext)
        {
            if (phonesTiedToAddresses == null && GetRaiserEdgeVersion(sessionContext) != null)
            {
                Version raiserEdgeVersion = new Version(GetRaiserEdgeVersion(sessionContext));
                // Versions above this no longer tie phones to addresses
                Version changeVersion = new Version("794.0.0");
                // Only versions strictly above 794.0.0 give false: "794.0.0" gives true and
                // "794.1.0" gives false.
                phonesTiedToAddresses = raiserEdgeVersion > changeVersion ? false : true;
            }
            // An unknown version defaults to true and is not cached, so a later call with a
            // context can still decide.
            return phonesTiedToAddresses ?? true;
        }

        /// <summary>
        /// Returns whether the field strCONS_SEX is a for textbox or codetable dropdown
        /// </summary>
        /// <returns>True if gender is a code table field</returns>
        public static bool GenderIsCodeTableField(IBBSessionContext sessionContext)
        {
            if (genderIsCodeTableField == null && GetRaiserEdgeVersion(sessionContext) != null)
            {
                Version raiserEdgeVersion = new Version(GetRaiserEdgeVersion(sessionContext));
                // Versions above this keep gender in a code table field
                Version changeVersion = new Version("796.6402.6");
                // The test is strictly greater: "796.6402.6" gives false and "796.6402.7" gives
                // true.
                genderIsCodeTableField = raiserEdgeVersion > changeVersion;
            }
            return genderIsCodeTableField ?? false;
        }

        /// <summary>
        /// Returns whether the current user has Include codetable descriptions in lookups checked
        /// </summary>
        /// <returns>True if descriptions, false if codes</returns>
        public static bool GetUserOptionUseLongDescription(IBBSessionContext sessionContext)
        {
            CCommonCode common = null;
            bool userOptionLongDesc;
            try
            {
                common = (CCommonCode)sessionContext.CreateObjectInSameApartment("RELibB7.CCommonCode");
                common.Init(ref sessionContext);
                // This value is not cached. The preference arrives as text, and only -1, the COM
                // value for true, means descriptions. A non-numeric value throws FormatException
                // after the finally block releases the helper.
                userOptionLongDesc = int.Parse(
                    common.Users_GetUserPref(EUSERFields.USER_fld_CODETABLE_LONG_DESC)) == -1;
            }
            finally
            {
                if (common != null)
                {
                    common.CloseDown();
                    Marshal.ReleaseComObject(common);
                }
            }

            return userOptionLongDesc;
        }

    }
}
