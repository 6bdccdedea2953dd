/*
 * Normalises a synced user record in place, as the data-scrubbing settings direct: it relabels
 * combined business address types, fixes the capitalisation of name and address fields, and
 * abbreviates or expands prefixes, suffixes and address lines. The one-argument ScrubUser takes
 * its settings from PluginMain. A null user or null settings leaves the record untouched. The two
 * text helpers are regex based: they replace each matched word through an evaluator, and each is
 * internal so it can be called on its own.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelraNor
{
	internal static class DataScrubber
	{
		/// <summary>
		/// In CapitalizeFirst mode these words are lowercased, except when one is the first word
		/// matched in the value.
		/// </summary>
		private static readonly string[] _lowerCaseWords = new string[] { "of", "the", "and", "or", "a", "an" };
		/// <summary>
		/// Lowercased even as the first word, so "VON TRAPP" becomes "von Trapp".
		/// </summary>
		private static readonly string[] _reallyAlwaysLowerCaseWords = new string[] { "von" };
		/// <summary>
		/// The character trimmed so that an abbreviation compares equal with or without its
		/// trailing dot.
		/// </summary>
		private static readonly char[] _abbreviationDot = new char[] { '.' };

		public static void ScrubUser(clBLL.nSync.UserExtendedSync user)
		{
			ScrubUser(user, PluginMain.DataScrubbingSettings);
		}

		public static void ScrubUser(clBLL.nSync.UserExtendedSync user, BelraNor.Settings.DataScrubbingSettings settings)
		{
			if (user != null
				&& settings != null)
			{
				// Move bus/college to bus when they are bus/college address
				if (!BelraNor.IntegrationManager.UseLegacyBusinessProcessing)
				{
					// Runs only when legacy business processing is off.
					CleanupBusinessAddressTypes(user);
				}

				if (settings.CleanupCapitalization)
				{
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

				// Called whatever the flags are; CleanupAddresses itself skips the work when both
				// address-related flags are off.
				CleanupAddresses(user,  
					settings
					);
			}
		}

		/// <summary>
		/// Does nothing when AddressList is null, like CleanupAddresses.
		/// </summary>
		private static void CleanupBusinessAddressTypes(clBLL.nSync.UserExtendedSync user)
		{
			if (user.AddressList == null)
			{
				return;
			}
			// The match is exact and case-sensitive; every other address type is left as it is.
			foreach (var add in user.AddressList.Where(r => r.address_type == "Business/College"))
			{
				add.address_type = "Business";
			}
		}

		private static void CleanupCapitalization(clBLL.nSync.UserExtendedSync user, Settings.CapitalizationMethod casing)
		{
			user.firstname = ScrubCasing(user.firstname, casing);
			user.lastname = ScrubCasing(user.lastname, casing);
			user.middlename = ScrubCasing(user.middlename, casing);
			user.maidenname = ScrubCasing(user.maidenname, casing);
			user.nickname = ScrubCasing(user.nickname, casing);
			user.Ethnicity = ScrubCasing(user.Ethnicity, casing);
			user.Religion = ScrubCasing(user.Religion, casing);
		}

		private static void CleanupAddresses(clBLL.nSync.UserExtendedSync user, Settings.DataScrubbingSettings settings)
		{
			if (user.AddressList != null)
			{
				if (settings.CleanupAddressAbbreviations || settings.CleanupCapitalization)
				{
					// One loop serves both settings, because CleanupAddress checks each flag
					// again.
					foreach (var address in user.AddressList)
					{
						CleanupAddress(address, settings);
					}
				}
			}
		}

		private static void CleanupAddress(clBLL.nUserManagement.AddressExtended address, Settings.DataScrubbingSettings settings)
		{
			// Abbreviation runs before casing, so when both are on, the abbreviated text is
			// re-cased; with CapitalizeEverything, "St." becomes "ST.".
			if (settings.CleanupAddressAbbreviations)
			{
				address.addressline1 = ScrubAbbreviations(address.addressline1, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
				address.addressline2 = ScrubAbbreviations(address.addressline2, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
				address.addressline3 = ScrubAbbreviations(address.addressline3, settings.AddressDataScrubMethod, settings.AddressAbbreviations);
			}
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

		internal static string ScrubCasing(string value, Settings.CapitalizationMethod casing)
		{
			// A null or empty value is returned unchanged, as is any value under a method other
			// than the two handled here.
			if (String.IsNullOrEmpty(value))
			{
				return value;
			}
			if (casing == Settings.CapitalizationMethod.CapitalizeEverything)
			{
				value = value.ToUpper(CultureInfo.CurrentCulture);
			}
			else if (casing == Settings.CapitalizationMethod.CapitalizeFirst)
			{
				// Group 1 holds the first letter and group 2 holds the rest of the word; group 2
				// is empty for one-letter words.
				String initialWordMatch = @"\b(\w)(\w+)?\b"; //Match anything with a word boundary on each side
				var initialWordMatcher = new Regex(initialWordMatch, RegexOptions.IgnoreCase | RegexOptions.Multiline);
				// Captured by the evaluator and cleared after the first match of the whole value,
				// not per line; "THE LORD OF THE RINGS" becomes "The Lord of the Rings".
				Boolean firstWord = true;
				MatchEvaluator MatchEvaluator = delegate(Match m)
				{
					Boolean doCapitalize = false;
					if (_reallyAlwaysLowerCaseWords.Contains(m.Groups[0].Value, StringComparer.OrdinalIgnoreCase))
					{
						doCapitalize = false;
					}
					else if (_lowerCaseWords.Contains(m.Groups[0].Value, StringComparer.OrdinalIgnoreCase))
					{
						doCapitalize = firstWord;
					}
					else
					{
						doCapitalize = true;
					}
					firstWord = false;
					if (doCapitalize)
					{
						value = m.Groups[1].Value.ToUpper(CultureInfo.CurrentCulture) + m.Groups[2].Value.ToLower(CultureInfo.CurrentCulture);
						// Built from the word as it was input, so the Mc/Mac checks see the
						// original capitals rather than the lowercased result.
						String checkValue = m.Groups[1].Value + m.Groups[2].Value;
						// "MCDONALD" gives "Mcdonald", and the Mc check restores the 'D' to give
						// "McDonald"; "MacDonald" passes the Mc check unchanged, and the Mac check
						// yields "MacDonald".
						value = RespectIrishScotishPrefixNamePattern(checkValue, value, "Mc");
						value = RespectIrishScotishPrefixNamePattern(checkValue, value, "Mac");
						return value;
					}
					else
					{
						return m.Groups[0].Value.ToLower(CultureInfo.CurrentCulture);
					}
				};
				var theMatchEvaluator = new MatchEvaluator(MatchEvaluator.Invoke);
				value = initialWordMatcher.Replace(value, theMatchEvaluator);
			}
			return value;
		}

		private static String RespectIrishScotishPrefixNamePattern(String before, String after, String prefix)
		{
			// Requires at least two characters after the prefix, and an uppercase letter right
			// after it in the original word; "mcdonald" therefore stays "Mcdonald".
			if (before.Length > prefix.Length + 1
				&& before.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase)
				&& Char.IsUpper(before[prefix.Length]))
			{ //BUT if the MacDonald has caps in like MacDonald, we respect them!!!
				// Keeps the cased prefix and tail, and puts back the original character at the
				// position just after the prefix.
				return
					after.Substring(0, prefix.Length)
					+ before[prefix.Length]
					+ after.Substring(prefix.Length + 1);
			}
			return after;
		}

		internal static string ScrubAbbreviations(string value, Settings.AbbreviationMethod abbreviationBehavior, List<Settings.AbbreviationEntry> abbreviations)
		{
			// A null or empty value, or a null or empty entry list, returns the value unchanged.
			if (String.IsNullOrEmpty(value) || abbreviations == null || abbreviations.Count == 0)
			{
				return value;
			}
			String wordMatch = @"(?<!\w)([\w'.]+)(?!\w)"; //Match anything with a word boundary on each side INCLUDING periods and like titles, but not end of sentence dangling peridos because the range excludes dots
			var wordMatcher = new Regex(wordMatch, RegexOptions.IgnoreCase | RegexOptions.Multiline);
			MatchEvaluator MatchEvaluator = delegate(Match m)
			{
				return HandleWordForAbbreviation(m, abbreviationBehavior, abbreviations);
			};
			// Each token is replaced by whatever HandleWordForAbbreviation returns for it, which
			// is the token itself when no entry matches.
			value = wordMatcher.Replace(value, MatchEvaluator);
			return value;
		}

		private static String HandleWordForAbbreviation(Match m, Settings.AbbreviationMethod abbreviationBehavior, List<Settings.AbbreviationEntry> abbreviations)
		{
			var theMatch = m.Groups[0].Value; // The match with a "." mayb
			if (!String.IsNullOrEmpty(theMatch))
			{
				var theTrimMatch = theMatch.TrimEnd(_abbreviationDot); // the match without a dot. We can compare either the dot or no dot

				// The first entry in list order that matches wins. With Abbreviation "St." and
				// Equivalent "Street", Abbreviation mode turns "street" or "st" into "St.", and
				// WordEquivalent mode turns "st." or "St" into "Street".
				foreach (var abbreviation in abbreviations)
				{
					if (abbreviationBehavior == Settings.AbbreviationMethod.Abbreviation)
					{
						if (
							String.Equals(theMatch, abbreviation.Equivalent, StringComparison.CurrentCultureIgnoreCase) ||
							String.Equals(theTrimMatch, abbreviation.Abbreviation.TrimEnd(_abbreviationDot), StringComparison.CurrentCultureIgnoreCase))
						{
							return abbreviation.Abbreviation;
						}
					}
					else if (abbreviationBehavior == Settings.AbbreviationMethod.WordEquivalent)
					{
						if (String.Equals(theMatch, abbreviation.Abbreviation, StringComparison.CurrentCultureIgnoreCase) ||
							String.Equals(theTrimMatch, abbreviation.Abbreviation.TrimEnd(_abbreviationDot), StringComparison.CurrentCultureIgnoreCase))
						{
							return abbreviation.Equivalent;
						}
					}
				}
			}

			// Reached when no entry matches, or when the method is neither of the two handled, so
			// the token is kept as it was.
			return theMatch;
		}
	}
}
