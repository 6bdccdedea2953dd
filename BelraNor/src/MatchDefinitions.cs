/*
 * Scores an online person record against a stored record. Each MatchCriteria names the information
 * types it compares, a comparison delegate, the points for success, the penalty for failure and an
 * optional looser fallback rule. RecordMatcher.FindBestMatches adds these lists up in stages: bio
 * first, then organization, then address with phone, then education. It filters candidates between
 * stages, so each rule's points count against the thresholds of its stage. The comparison
 * delegates take object arguments and cast them to string, or to IEnumerable<string> for address
 * blocks, so the items supplied for each type must have that runtime type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace BelraNor
{
    /// <summary>
    /// One scoring rule. PointsPerMatch is added on success and NonMatchPenalty is added on
    /// failure; FallbackCriteria gives a looser rule for values the main rule rejects.
    /// </summary>
    internal class MatchCriteria
    {
        /// <summary>
        /// The types this rule reads. RecordMatcher passes the whole criterion to GetItems on both
        /// sides, and the items come back as the lists that get compared.
        /// </summary>
        public ISet<MatchInformationType> MatchTypes { get; set; }
        /// <summary>
        /// Called as (record item, online item) by RecordMatcher. Every comparison defined below
        /// gives the same answer with its arguments swapped, so that order matters only for a new,
        /// one-sided comparison.
        /// </summary>
        public Func<object, object, bool> SuccessComparison { get; set; }
        /// <summary>
        /// Added once for each online item that matches any record item. Two online phone numbers
        /// that both match give 2 × 200 = 400.
        /// </summary>
        public int PointsPerMatch { get; set; }
        /// <summary>
        /// Zero or negative in every list here. On a main rule it applies only when there is no
        /// fallback. On a fallback it is also charged when either side has no items, because the
        /// fallback is scored with penalizeForNoInfo set to true.
        /// </summary>
        public int NonMatchPenalty { get; set; }
        /// <summary>
        /// Scored only when the main rule finds no match at all. When a fallback is present, the
        /// main rule's own NonMatchPenalty is never used. For BirthDate, an exact mismatch followed
        /// by a failed DateContinue gives 0 + (-100) = -100.
        /// </summary>
        public MatchCriteria FallbackCriteria { get; set; }
    }

    /// <summary>
    /// Static lists shared by every RecordMatcher. They are read on every scoring pass and never
    /// copied, so a change to any entry affects all later matching.
    /// </summary>
    internal static class MatchDefinitions
    {
        /// <summary>
        /// Puts each information type into the class whose criteria list scores it.
        /// </summary>
        public static IDictionary<MatchInformationType, MatchInformationClass> InformationClasses = new Dictionary<MatchInformationType, MatchInformationClass>
        {
            { MatchInformationType.LastName, MatchInformationClass.Bio },
            { MatchInformationType.FirstName, MatchInformationClass.Bio },
            { MatchInformationType.MiddleName, MatchInformationClass.Bio },
            { MatchInformationType.Nickname, MatchInformationClass.Bio },
            { MatchInformationType.MaidenName, MatchInformationClass.Bio },
            { MatchInformationType.Suffix, MatchInformationClass.Bio },
            { MatchInformationType.BirthDate, MatchInformationClass.Bio },
            { MatchInformationType.Gender, MatchInformationClass.Bio },
            { MatchInformationType.JobTitle, MatchInformationClass.Organization },
            { MatchInformationType.Organization, MatchInformationClass.Organization },
            { MatchInformationType.School, MatchInformationClass.Education },
            { MatchInformationType.GraduatingClass, MatchInformationClass.Education },
            { MatchInformationType.AddressBlock, MatchInformationClass.Address },
            { MatchInformationType.ZipCode, MatchInformationClass.Address },
            { MatchInformationType.City, MatchInformationClass.Address },
            { MatchInformationType.PhoneNumber, MatchInformationClass.PhoneOrEmail },
            { MatchInformationType.EmailFirstPart, MatchInformationClass.PhoneOrEmail },
            { MatchInformationType.EmailAddress, MatchInformationClass.PhoneOrEmail },
            { MatchInformationType.WebSite, MatchInformationClass.PhoneOrEmail }
        };

        /// <summary>
        /// Bio rules. Example: full first names that agree give 100 points; "J" against "John"
        /// fails NameCompare but the fallback InitialCompare gives 50; a conflicting first name
        /// gives -100.
        /// </summary>
        internal static IEnumerable<MatchCriteria> BioMatchCriteria = new List<MatchCriteria>
        {
            new MatchCriteria
            {
                // Both FirstName and Nickname are checked under one rule, so a nickname can match
                // a first name.
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.FirstName, MatchInformationType.Nickname },
                SuccessComparison = ComparisonFunctions.NameCompare,
                PointsPerMatch = 100,
                FallbackCriteria = new MatchCriteria
                {
                    MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.FirstName },
                    PointsPerMatch = 50,
                    NonMatchPenalty = -100,
                    SuccessComparison = ComparisonFunctions.InitialCompare
                }
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.MiddleName },
                SuccessComparison = ComparisonFunctions.NameCompare,
                PointsPerMatch = 100,
                FallbackCriteria = new MatchCriteria
                {
                    MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.MiddleName },
                    PointsPerMatch = 50,
                    NonMatchPenalty = -100,
                    SuccessComparison = ComparisonFunctions.InitialCompare
                }
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.LastName, MatchInformationType.MaidenName },
                PointsPerMatch = 100,
                NonMatchPenalty = -100,
                SuccessComparison = ComparisonFunctions.NameCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.Suffix },
                PointsPerMatch = 50,
                NonMatchPenalty = -350,
                SuccessComparison = ComparisonFunctions.StringCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.BirthDate },
                PointsPerMatch = 250,
                SuccessComparison = ComparisonFunctions.DirectCompare,
                FallbackCriteria = new MatchCriteria
                {
                    MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.BirthDate },
                    PointsPerMatch = 0,
                    NonMatchPenalty = -100,
                    SuccessComparison = ComparisonFunctions.DateContinue
                }
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.Gender },
                PointsPerMatch = 0,
                NonMatchPenalty = -100,
                SuccessComparison = ComparisonFunctions.DirectCompare
            }
        };

        /// <summary>
        /// AddressBlock and ZipCode matching with a different City gives 100 + 50 - 50 = 100.
        /// RecordMatcher adds this to the phone score before filtering with the thresholds 200,
        /// 300, 400 and 200.
        /// </summary>
        internal static IEnumerable<MatchCriteria> AddressMatchCriteria = new List<MatchCriteria>
        {
            new MatchCriteria
            {
                // Address, phone, education and organization rules add nothing on a mismatch
                // except City, which subtracts 50.
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.AddressBlock },
                PointsPerMatch = 100,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.AddressBlockCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.ZipCode },
                PointsPerMatch = 50,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.PhoneOrZipCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.City },
                PointsPerMatch = 50,
                NonMatchPenalty = -50,
                SuccessComparison = ComparisonFunctions.StringCompare
            }
        };

        /// <summary>
        /// Scored in the same stage as the address rules. A single matching phone number adds 200,
        /// which alone reaches the single-accept threshold of 200 for that stage, given no earlier
        /// losses.
        /// </summary>
        internal static IEnumerable<MatchCriteria> PhoneMatchCriteria = new List<MatchCriteria>
        {
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.PhoneNumber },
                PointsPerMatch = 200,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.PhoneOrZipCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.EmailFirstPart },
                PointsPerMatch = 50,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.StringCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.EmailAddress },
                PointsPerMatch = 150,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.StringCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.WebSite },
                PointsPerMatch = 200,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.StringCompare
            }
        };

        /// <summary>
        /// Scored in the last stage. A school and a graduating class that both match add 100 + 50 =
        /// 150. If the filter still cannot decide after this, every remaining candidate is returned
        /// by score.
        /// </summary>
        internal static IEnumerable<MatchCriteria> EducationMatchCriteria = new List<MatchCriteria>
        {
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.School },
                PointsPerMatch = 100,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.StringCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.GraduatingClass },
                PointsPerMatch = 50,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.StringCompare
            }
        };

        /// <summary>
        /// The organization stage filters with the same thresholds as the bio stage (100, 200, 350,
        /// 250). A matching organization and job title add 150 on top of the bio total.
        /// </summary>
        internal static IEnumerable<MatchCriteria> OrganizationMatchCriteria = new List<MatchCriteria>
        {
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.Organization },
                PointsPerMatch = 100,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.StringCompare
            },
            new MatchCriteria
            {
                MatchTypes = new HashSet<MatchInformationType> { MatchInformationType.JobTitle },
                PointsPerMatch = 50,
                NonMatchPenalty = 0,
                SuccessComparison = ComparisonFunctions.StringCompare
            }
        };

        /// <summary>
        /// A value of the wrong type throws InvalidCastException. A null first argument throws on
        /// the member call, except in DateContinue, where TryParse returns false for null.
        /// </summary>
        static class ComparisonFunctions
        {
            /// <summary>
            /// Throws when a is null; values must be checked for presence before comparing.
            /// </summary>
            public static Func<object, object, bool> DirectCompare = (a, b) => a.Equals(b);
            /// <summary>
            /// The comparison is culture-aware and ignores case, so "Boston" matches "BOSTON".
            /// Whitespace is not trimmed, so "Boston " does not match "Boston". A null b gives
            /// false.
            /// </summary>
            public static Func<object, object, bool> StringCompare = (a, b) => ((string)a).Equals((string)b, StringComparison.CurrentCultureIgnoreCase);

            /// <summary>
            /// "Ann" against "ANN" is true. "A" against "A" is false, so two equal initials can
            /// earn only the 50 from the InitialCompare fallback.
            /// </summary>
            public static Func<object, object, bool> NameCompare = (a, b) =>
            {
                var nameA = (string)a;
                var nameB = (string)b;
                // One-letter names never count as full-name matches; they are left to
                // InitialCompare in the fallback.
                return nameA.Length > 1 && nameB.Length > 1 && nameA.Equals(nameB, StringComparison.CurrentCultureIgnoreCase);
            };
            /// <summary>
            /// "J" against "john" is true, and "J" against "j" is also true. "Jo" against "John" is
            /// false, because neither side is a single letter. An empty string on either side gives
            /// false.
            /// </summary>
            public static Func<object, object, bool> InitialCompare = (a, b) =>
            {
                var first = (string)a;
                var second = (string)b;
                // True only when one side is a single letter and the other starts with it,
                // ignoring case.
                return (first.Length == 1 && second.IndexOf(first, StringComparison.CurrentCultureIgnoreCase) == 0)
                    || (second.Length == 1 && first.IndexOf(second, StringComparison.CurrentCultureIgnoreCase) == 0);
            };

            /// <summary>
            /// Set once when the class is first used, from today's date at that time, so a
            /// long-running process keeps the old cutoff.
            /// </summary>
            static DateTime continueThreshold = DateTime.Today.AddYears(-5);
            /// <summary>
            /// Used as the fallback after an exact BirthDate mismatch. Either date within the last
            /// five years, or dates on the same day of the year, avoids the -100. Text that cannot
            /// be parsed counts as a failure.
            /// </summary>
            public static Func<object, object, bool> DateContinue = (a, b) =>
            {
                DateTime firstDateTime;
                DateTime secondDateTime;
                // TryParse uses the current culture, so "03/04/2001" may be read as March or
                // April. The month and day test ignores the year and the time of day. For example,
                // 1999-03-04 against 2001-03-04 passes: the fallback adds 0 points and the -100 is
                // avoided.
                return
                    DateTime.TryParse((string)a, out firstDateTime) &&
                    DateTime.TryParse((string)b, out secondDateTime) &&
                    (
                        firstDateTime >= continueThreshold ||
                        secondDateTime >= continueThreshold ||
                        (firstDateTime.Month == secondDateTime.Month && firstDateTime.Day == secondDateTime.Day)
                    );
            };

            /// <summary>
            /// "555-1234" matches "(555) 555-1234" because it is contained in it. "5551234" does
            /// not match "555-1234", since differences in punctuation are not removed.
            /// </summary>
            public static Func<object, object, bool> PhoneOrZipCompare = (a, b) =>
            {
                var first = (string)a;
                var second = (string)b;
                // This is a substring test in either direction, so "12345" matches "12345-6789".
                // An empty string matches anything.
                return first.IndexOf(second, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || second.IndexOf(first, StringComparison.CurrentCultureIgnoreCase) >= 0;
            };

            public static Func<object, object, bool> AddressBlockCompare = (a, b) =>
            {
                var blockA = (IEnumerable<string>)a;
                // Contains uses ordinary string equality, so letter case and spacing must agree
                // exactly, and repeated lines change nothing. ["1 Main St"] matches ["1 Main St",
                // "Apt 2"]. ["1 Main St", "Apt 2"] against ["1 Main St", "Apt 3"] fails. A block
                // with no lines passes All, so it matches any block.
                var blockB = (IEnumerable<string>)b;
                // Lines are compared exactly, in any order. The match succeeds when either block's
                // lines all appear in the other.
                return blockA.All(q => blockB.Contains(q)) || blockB.All(q => blockA.Contains(q));
            };
        }

    }
}
