/*
 * Normalizes a synced user's fields in place. It renames one address type, re-cases names and
 * address text, and swaps words in titles, suffixes and address lines between abbreviated and long
 * forms, as DataScrubbingSettings directs. ScrubUser is the entry point and picks which steps run
 * from the settings. ScrubCasing and ScrubAbbreviations are the two string transforms, each
 * applied word by word through a regex with a match evaluator. For address lines the abbreviation
 * pass runs before the casing pass, so casing has the final say.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using clBLL.nSync;
using BelraNor.Settings;

namespace BelraNor
{
    internal static class DataScrubber
    {
        /// <summary>
        /// Small joining words that ProperCapitalization leaves in lower case unless one of them is
        /// the first word of the value.
        /// </summary>
        private static readonly string[] _lowerCaseWords = new string[]
        {
            "of", "the", "and", "or", "a", "an"
        };

        /// <summary>
        /// Particles kept in lower case even at the start of a value.
        /// </summary>
        private static readonly string[] _reallyAlwaysLowerCaseWords = new string[]
        {
            "von"
        };

        /// <summary>
        /// Used to strip trailing periods, so "St" and "St." compare as the same abbreviation.
        /// </summary>
        private static readonly char[] _abbreviationDot = new char[] { '.' };

        public static void ScrubUser(UserExtendedSync user)
        {
            // Uses the plugin-wide settings; if those are null, nothing is changed.
            ScrubUser(user, PluginMain.DataScrubbingSettings);
        }

        public static void ScrubUser(UserExtendedSync user, DataScrubbingSettings settings)
        {
            if (user != null && settings != null)
            {
                // Business address renaming happens only when legacy business processing is off.
                if (!IntegrationManager.UseLegacyBusinessProcessing)
                {
                    CleanupBusinessAddressTypes(user);
                }

                if (settings.CleanupCapitalization)
                {
                    // Casing here covers personal name fields, ethnicity and religion. Address
                    // fields are cased later in CleanupAddress, and prefix and suffix are never
                    // re-cased.
                    CleanupCapitalization(user, settings.CapitalizationMethod);
                }

                if (settings.CleanupTitleAbbreviations)
                {
                    user.prefix = ScrubAbbreviations(user.prefix, settings.TitleDataScrubMethod, settings.TitleAbbreviations);
                }

                if (settings.CleanupSuffixAbbreviations)
                {
                    user.suffix = ScrubAbbreviations(user.suffix, settings.SuffixDataScrubMethod, settings.SuffixAbbreviations);
                }

                CleanupAddresses(user, settings);
            }
        }

        private static void CleanupBusinessAddressTypes(UserExtendedSync user)
        {
            if (user.AddressList == null)
            {
                return;
            }

            // The type text must match exactly and case-sensitively; every matching address is
            // renamed in place.
            foreach (var b in user.AddressList.Where(r => r.address_type == "Business/College"))
            {
                b.address_type = "Business";
            }
        }

        private static void CleanupCapitalization(UserExtendedSync user, CapitalizationMethod casing)
        {
            user.firstname = ScrubCasing(user.firstname, casing);
            user.lastname = ScrubCasing(user.lastname, casing);
            user.middlename = ScrubCasing(user.middlename, casing);
            user.maidenname = ScrubCasing(user.maidenname, casing);
            user.nickname = ScrubCasing(user.nickname, casing);
            user.Ethnicity = ScrubCasing(user.Ethnicity, casing);
            user.Religion = ScrubCasing(user.Religion, casing);
        }

        private static void CleanupAddresses(UserExtendedSync user, DataScrubbingSettings settings)
        {
            if (user.AddressList != null)
            {
                // Skips the loop when neither address step is enabled.
                if (settings.CleanupAddressAbbreviations || settings.CleanupCapitalization)
                {
                    foreach (var address in user.AddressList)
                    {
                        CleanupAddress(address, settings);
                    }
                }
            }
        }

        private static void CleanupAddress(clBLL.nUserManagement.AddressExtended address, DataScrubbingSettings settings)
        {
            if (settings.CleanupAddressAbbreviations)
            {
                address.addressline1 = ScrubAbbreviations(address.addressline1, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
                address.addressline2 = ScrubAbbreviations(address.addressline2, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
                address.addressline3 = ScrubAbbreviations(address.addressline3, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
            }

            // Runs after the abbreviation pass, so replacements get re-cased. With
            // ProperCapitalization and Abbreviation mode, "12 main street" becomes "12 main St."
            // and then "12 Main St.".
            if (settings.CleanupCapitalization)
            {
                address.addressline1 = ScrubCasing(address.addressline1, settings.CapitalizationMethod);
                address.addressline2 = ScrubCasing(address.addressline2, settings.CapitalizationMethod);
                address.addressline3 = ScrubCasing(address.addressline3, settings.CapitalizationMethod);
                address.city = ScrubCasing(address.city, settings.CapitalizationMethod);
                address.region = ScrubCasing(address.region, settings.CapitalizationMethod);
                address.country = ScrubCasing(address.country, settings.CapitalizationMethod);
                address.state_short = ScrubCasing(address.state_short, settings.CapitalizationMethod);
                address.province = ScrubCasing(address.province, settings.CapitalizationMethod);
            }
        }

        internal static string ScrubCasing(string value, CapitalizationMethod casing)
        {
            // Null and empty values are returned unchanged. Any casing method other than the two
            // handled below also leaves the value as it is.
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            if(casing == CapitalizationMethod.CapitalizeEverything)
            {
                // Upper-casing is culture-sensitive, so the result follows the current culture.
                value = value.ToUpper(CultureInfo.CurrentCulture);
            }
            else if(casing == CapitalizationMethod.ProperCapitalization)
            {
                // Each run of word characters is one match: group 1 is its first character, group
                // 2 the rest. Apostrophes and hyphens end a word, so "o'brien" becomes "O'Brien".
                Regex regex = new Regex(@"\b(\w)(\w+)?\b", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                // Captured by the evaluator. It is true only for the first match in the whole
                // value, across all lines.
                bool firstWord = true;

                value = regex.Replace(value, m =>
                {
                    bool shouldCapitalize;

                    if(_reallyAlwaysLowerCaseWords.Contains(m.Groups[0].Value, StringComparer.OrdinalIgnoreCase))
                    {
                        shouldCapitalize = false;
                    }
                    else if(_lowerCaseWords.Contains(m.Groups[0].Value, StringComparer.OrdinalIgnoreCase))
                    {
                        // A joining word is capitalized only when it opens the value, so "the
                        // house of lords" becomes "The House of Lords".
                        shouldCapitalize = firstWord;
                    }
                    else
                    {
                        shouldCapitalize = true;
                    }

                    firstWord = false;

                    if(shouldCapitalize)
                    {
                        // Title-cases the word: first character upper, the rest lower.
                        value = m.Groups[1].Value.ToUpper(CultureInfo.CurrentCulture) + m.Groups[2].Value.ToLower(CultureInfo.CurrentCulture);

                        // Numerous names begin with "Mc" and "Mac" and can have different normalization way:
                        //
                        // Irish Prefix: "Mac...": ie. MacGuire, MacManus
                        // These usually follow similar pattern to general names, and simple rule work.
                        //
                        // Scottish Prefixes: "Mc...": ie. McIntosh
                        // The second letter usually WI, MC or MA, ie. McIntosh, McMacgiver, McMacgowan.
                        // Some prefixes (Mc as Scotish and MC as Comanche) exist also in Indian Tribes naming.
                        // ie. McGregor
                        // Many tribes name with begionning letter only(without Mc prefix), ie. Mitchell, Jewel
                        //
                        // Because correcting the structure and letter sizes in both pfrefixed names are excluded from this rule processing,
                        // two rules added to disable simple correction and fix name capitalization to be wrongly corrected, as five examples below in comment:

                        string before = m.Groups[1].Value + m.Groups[2].Value;

                        // for pattern where Prefix is MC (ie. MCgregor, MCintosh, MCGovern, MCBurney) -> we want McGregor, McIntosh, McGovern, McBurney
                        value = RespectIrishScotishPrefixNamePattern(before, value, "Mc");

                        // for pattern where Prefix is MAC (ie. MACrday)  -> we want MacRday
                        value = RespectIrishScotishPrefixNamePattern(before, value, "Mac");

                        // The returned word carries the Mc and Mac adjustments, which put back an
                        // uppercase letter that the input already had right after the prefix.
                        return value;
                    }
                    else
                    {
                        // Words that are not capitalized are forced fully to lower case.
                        return m.Groups[0].Value.ToLower(CultureInfo.CurrentCulture);
                    }
                });
            }

            return value;
        }

        private static string RespectIrishScotishPrefixNamePattern(string before, string after, string prefix)
        {
            // Applies only when the original word is longer than the prefix plus one letter,
            // starts with the prefix in any case, and has an uppercase letter right after it; that
            // original letter then replaces the lower-cased one. With "Mc", "McGREGOR" is
            // title-cased to "Mcgregor" and restored to "McGregor", while "MCgregor" stays
            // "Mcgregor".
            if (before.Length > prefix.Length + 1 &&
                    before.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase) && Char.IsUpper(before[prefix.Length]))
            {
                return after.Substring(0, prefix.Length) + before[prefix.Length].ToString() + after.Substring(prefix.Length + 1);
            }
            return after;
        }

        internal static string ScrubAbbreviations(string value, AbbreviationMethod abbreviationBehavior, List<AbbreviationEntry> abbreviations)
        {
            // Null or empty values, and a null or empty abbreviation list, leave the value
            // unchanged.
            if(String.IsNullOrEmpty(value) || abbreviations == null || abbreviations.Count == 0)
            {
                return value;
            }

            // A token is a maximal run of word characters, apostrophes and periods, so "St." is
            // matched together with its period and can be replaced as a whole.
            Regex regex = new Regex("(?<!\\w)([\\w'.]+)(?!\\w)", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            value = regex.Replace(value, m => HandleWordForAbbreviation(m, abbreviationBehavior, abbreviations));

            return value;
        }

        private static string HandleWordForAbbreviation(Match m, AbbreviationMethod abbreviationBehavior, List<AbbreviationEntry> abbreviations)
        {
            string word = m.Groups[0].Value;

            if (!String.IsNullOrEmpty(word))
            {
                // This case detects when someone adds an abbreviation without including a separating period.
                var cleansedWord = word.TrimEnd(_abbreviationDot);

                // Entries are checked in list order and the first hit wins. In Abbreviation mode a
                // token matches when it equals the long form, or equals the abbreviation once
                // trailing periods are dropped from both. LongForm mode returns the long form for
                // the abbreviation with or without its periods. With an entry St./Street,
                // Abbreviation mode turns "street" or "st" into "St.", and LongForm turns "St" or
                // "st." into "Street".
                foreach (AbbreviationEntry entry in abbreviations)
                {
                    if (abbreviationBehavior == AbbreviationMethod.Abbreviation)
                    {
                        if (String.Equals(word, entry.Equivalent, StringComparison.CurrentCultureIgnoreCase)
                            || String.Equals(cleansedWord, entry.Abbreviation.TrimEnd(_abbreviationDot), StringComparison.CurrentCultureIgnoreCase))
                        {
                            return entry.Abbreviation;
                        }
                    }
                    else if (abbreviationBehavior == AbbreviationMethod.LongForm)
                    {
                        if (String.Equals(word, entry.Abbreviation, StringComparison.CurrentCultureIgnoreCase)
                            || String.Equals(cleansedWord, entry.Abbreviation.TrimEnd(_abbreviationDot), StringComparison.CurrentCultureIgnoreCase))
                        {
                            return entry.Equivalent;
                        }
                    }
                }
            }

            // With no match, or a method other than the two handled, the token is kept as written.
            return word;
        }
    }
}
