/*
 * Reads three system business rule values through a configuration COM object and caches them as
 * strings in a static dictionary shared by every caller. Each public method first calls Load,
 * which fills the cache when it is empty, or on every call when EnableCache is false; ClearCache
 * forces the next call to reload. The values decide the default alternate address type and whether
 * a class year is shown as two digits, with two-digit years widened using the current culture's
 * calendar window.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.ConfigData;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BelraNor.RE7DataObjects
{
    public static class BusinessRules
    {
        /// <summary>
        /// Values are cast directly to ESystemBusinessRulesFields when loading, so each number must
        /// match the field it names in that enum.
        /// </summary>
        private enum RuleFieldConstant
        {
            SBR_CopyPrefUsePrefType = 147,
            SBR_CopyPrefTypeToUse = 148,
            SBR_ClassOfFormat = 105
        }

        static int? _twoDigitYearMax;
        static Dictionary<RuleFieldConstant, string> _businessRuleFields = new Dictionary<RuleFieldConstant, string>();
        public static bool EnableCache = true;

        public static void ClearCache()
        {
            _businessRuleFields.Clear();
        }

        private static void Load(IBBSessionContext sessionContext)
        {
            if (_businessRuleFields.Count == 0 || EnableCache == false)
            {
                CSystembusinessrules systemBusinessRules = null;

                try
                {
                    systemBusinessRules =
                        ((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment(
                            "ConfigData7.CSystemBusinessRules");

                    // Init runs before Load so the object reads its rules through this session.
                    systemBusinessRules.Init(sessionContext);
                    systemBusinessRules.Load();

                    foreach (RuleFieldConstant field in Enum.GetValues(typeof(RuleFieldConstant)))
                    {
                        _businessRuleFields[field] = systemBusinessRules[(ESystemBusinessRulesFields)field];
                    }
                }
                finally
                {
                    // Cleanup runs even when creation or loading throws; the null check covers a
                    // failure before the object exists.
                    if (systemBusinessRules != null)
                    {
                        systemBusinessRules.CloseDown();
                        ComObject.Release(systemBusinessRules);
                    }
                }
            }
        }

        public static string GetDefaultAlternateAddressType(IBBSessionContext sessionContext)
        {
            Load(sessionContext);

            string alternateAddressType = null;

            // Only the exact string "0" selects the configured type; any other value makes the
            // method return null.
            if (string.Equals(_businessRuleFields[RuleFieldConstant.SBR_CopyPrefUsePrefType], "0", StringComparison.Ordinal))
            {
                alternateAddressType = _businessRuleFields[RuleFieldConstant.SBR_CopyPrefTypeToUse];
            }

            return alternateAddressType;
        }

        public static string FormatClassOf(IBBSessionContext sessionContext, int year)
        {
            Load(sessionContext);

            year = AdjustY2KYear(year);
            string classOf = year.ToString();

            // Example with TwoDigitYearMax 2049: 1975 lies in 1950 to 2049 and gives "75", while
            // 1940 falls outside and stays "1940".
            if (_businessRuleFields[RuleFieldConstant.SBR_ClassOfFormat] == "'YY"
                && year >= (TwoDigitYearMax - 99)
                && year <= TwoDigitYearMax)
            {
                classOf = classOf.Substring(classOf.Length - 2);
            }

            return classOf;
        }

        static int AdjustY2KYear(int year)
        {
            if (year < 100)
            {
                // Example with TwoDigitYearMax 2049: 75 exceeds 49, giving 1900 + 75 = 1975; 30
                // does not, giving 2000 + 30 = 2030.
                if (year > (TwoDigitYearMax % 100))
                {
                    return ((TwoDigitYearMax - 99) / 100) * 100 + year;
                }

                return (TwoDigitYearMax / 100) * 100 + year;
            }

            return year;
        }

        static int TwoDigitYearMax
        {
            get
            {
                if (!_twoDigitYearMax.HasValue)
                {
                    // Read once from the culture current at first use and kept for the process, so
                    // later culture changes are not picked up.
                    _twoDigitYearMax = CultureInfo.CurrentCulture.Calendar.TwoDigitYearMax;
                }

                return _twoDigitYearMax.Value;
            }
        }
    }
}
