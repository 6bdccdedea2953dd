/*
 * Marks field-by-field differences between one left record summary and a list of right summaries,
 * storing the result as FieldDifferenceType flags on the summaries and on their address, phone,
 * e-mail and education items. CompareMatches resets the left summary once, then runs two passes
 * over all right summaries. The first pass compares each right summary with the left, setting
 * ThisDifferent on the right and OtherDifferent on the left wherever a value differs, so the left
 * flags build up across every right summary. The second pass then marks right fields that are
 * still AllSame as OtherDifferent when the left flag shows that some other right summary differs
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.Shell.Matching {
    internal static partial class MatchComparer {
        /// <summary>
        /// The two passes must run in this order, because the second pass reads left flags that are
        /// complete only after every right summary has been compared. Example: left Title "Dr",
        /// right A "Dr", right B "Mr": the first pass leaves A AllSame and sets B ThisDifferent and
        /// left OtherDifferent; the second pass then sets A to OtherDifferent.
        /// </summary>
        internal static void CompareMatches(IBBSessionContext sessionContext, SummaryItem leftSummary, IList<SummaryItem> rightSummaries) {
            // The left summary is reset only here, not once per right summary, so a difference
            // found against any one right summary stays on the left.
            ResetSummary(leftSummary);

            CompareRightSummaries(sessionContext, leftSummary, rightSummaries);
            UpdateRightSummariesBasedOnOtherSummaries(sessionContext, leftSummary, rightSummaries);
        }

        /// <summary>
        /// First pass. Scalar fields are compared with != one right summary at a time; a left field
        /// ends OtherDifferent if it differs from at least one right summary, and nothing here sets
        /// a left flag back to AllSame.
        /// </summary>
        private static void CompareRightSummaries(
            IBBSessionContext sessionContext, SummaryItem leftSummary, IList<SummaryItem> rightSummaries) {
            foreach (var rightSummary in rightSummaries) {
                // Each right summary is reset on its own, so its ThisDifferent flags describe only
                // its difference from the left record. ResetSummary clears every flag, so no
                // earlier values carry over into this run.
                ResetSummary(rightSummary);

                // Titles are different
                if (leftSummary.Title != rightSummary.Title) {
                    leftSummary.TitleDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.TitleDifference = FieldDifferenceType.ThisDifferent;
                }

                // Nicknames are different
                if (leftSummary.Nickname != rightSummary.Nickname) {
                    leftSummary.NickNameDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.NickNameDifference = FieldDifferenceType.ThisDifferent;
                }

                // Birthdates are different
                if (leftSummary.BirthDate != rightSummary.BirthDate) {
                    leftSummary.BirthDateDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.BirthDateDifference = FieldDifferenceType.ThisDifferent;
                }

                // Ethnicity are different
                if (leftSummary.Ethnicity != rightSummary.Ethnicity) {
                    leftSummary.EthnicityDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.EthnicityDifference = FieldDifferenceType.ThisDifferent;
                }

                // Religions are different
                if (leftSummary.Religion != rightSummary.Religion) {
                    leftSummary.ReligionDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.ReligionDifference = FieldDifferenceType.ThisDifferent;
                }

                // Genders are different
                if (leftSummary.Gender != rightSummary.Gender) {
                    leftSummary.GenderDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.GenderDifference = FieldDifferenceType.ThisDifferent;
                }

                // DatabaseIDs are different
                if (leftSummary.ImportID != rightSummary.ImportID) {
                    leftSummary.ImportIDDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.ImportIDDifference = FieldDifferenceType.ThisDifferent;
                }

                // Spouses are different
                if (leftSummary.Spouse != rightSummary.Spouse) {
                    leftSummary.SpouseDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.SpouseDifference = FieldDifferenceType.ThisDifferent;
                }

                // Business info is different
                if (
                    leftSummary.JobTitle != rightSummary.JobTitle
                    || leftSummary.Organization != rightSummary.Organization
                    || leftSummary.Industry != rightSummary.Industry
                    || leftSummary.Profession != rightSummary.Profession) {
                    // Job title, organization, industry and profession share one flag, so a
                    // mismatch in any one of the four marks the whole group on both sides.
                    leftSummary.BusinessDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.BusinessDifference = FieldDifferenceType.ThisDifferent;
                }

                // The phone, e-mail and education helpers below never write AllSame, so items that
                // match keep the AllSame value set by the resets.
                UpdateRightAddresses(sessionContext, leftSummary.Addresses, rightSummary.Addresses);
                UpdateRightPhones(leftSummary.Phones, rightSummary.Phones);
                UpdateRightEmails(leftSummary.Emails, rightSummary.Emails);
                UpdateRightEducations(sessionContext, leftSummary.EducationHistory, rightSummary.EducationHistory);
            }
        }

        /// <summary>
        /// Pairs phones by Type, compared ignoring case under the current culture, and takes the
        /// first right phone of each left type. A left phone with no right phone of its type is
        /// marked OtherDifferent on its own, since there is no right item to flag; a pair with
        /// different Phone values marks both sides.
        /// </summary>
        private static void UpdateRightPhones(List<SummaryItem.PhoneInfo> leftList, List<SummaryItem.PhoneInfo> rightList) {
            // Update this ones that are different
            foreach (var leftPhone in leftList) {
                var rightPhone =
                    rightList.FirstOrDefault(
                        p => String.Compare(p.Type, leftPhone.Type, StringComparison.CurrentCultureIgnoreCase) == 0);

                if (rightPhone == null) {
                    leftPhone.Difference = FieldDifferenceType.OtherDifferent;
                }
                else if (leftPhone.Phone != rightPhone.Phone) {
                    leftPhone.Difference = FieldDifferenceType.OtherDifferent;
                    rightPhone.Difference = FieldDifferenceType.ThisDifferent;
                }
            }

            // Check right list for different phones
            foreach (var rightPhone in rightList) {
                // Reverse check: a right phone whose Type is absent from the left list becomes
                // ThisDifferent. As a result, any right phone still AllSame afterwards has a left
                // phone of the same Type, and the second pass relies on that.
                if (!leftList.Any(
                        p =>
                        String.Compare(p.Type, rightPhone.Type, StringComparison.CurrentCultureIgnoreCase) == 0)) {
                    rightPhone.Difference = FieldDifferenceType.ThisDifferent;
                }
            }
        }

        /// <summary>
        /// Uses the same pairing and flagging as UpdateRightPhones, applied to e-mail items and
        /// their Email value.
        /// </summary>
        private static void UpdateRightEmails(List<SummaryItem.EmailInfo> leftList, List<SummaryItem.EmailInfo> rightList) {
            // Update this ones that are different
            foreach (var leftEmail in leftList) {
                var rightEmail =
                    rightList.FirstOrDefault(
                        p => String.Compare(p.Type, leftEmail.Type, StringComparison.CurrentCultureIgnoreCase) == 0);

                if (rightEmail == null) {
                    leftEmail.Difference = FieldDifferenceType.OtherDifferent;
                }
                else if (leftEmail.Email != rightEmail.Email) {
                    leftEmail.Difference = FieldDifferenceType.OtherDifferent;
                    rightEmail.Difference = FieldDifferenceType.ThisDifferent;
                }
            }

            // Check right list for different email
            foreach (var rightEmail in rightList) {
                // As with phones, only right e-mails whose Type exists on the left can stay
                // AllSame after this loop.
                if (!leftList.Any(
                        p =>
                        String.Compare(p.Type, rightEmail.Type, StringComparison.CurrentCultureIgnoreCase) == 0)) {
                    rightEmail.Difference = FieldDifferenceType.ThisDifferent;
                }
            }
        }

        /// <summary>
        /// Education entries have no Type key, so they are paired by their field values, and the
        /// two directions use different rules: left-to-right matching is lenient, while
        /// right-to-left matching requires exact equality.
        /// </summary>
        private static void UpdateRightEducations(
            IBBSessionContext sessionContext, List<SummaryItem.EducationInfo> leftList, List<SummaryItem.EducationInfo> rightList) {
            SummaryItem.EducationInfo rightEducation;

            // Update this ones that are different
            foreach (var leftEducation in leftList) {
                // A blank left Concentration or Class matches any right value. Section is checked
                // only when the left Class equals "I" ignoring case, and a blank left Section also
                // matches any value. Only the left item is flagged here; right items are flagged
                // only by the reverse loop.
                rightEducation =
                    rightList.FirstOrDefault(
                        e =>
                        e.School == leftEducation.School && e.Degree == leftEducation.Degree
                        && e.Graduation == leftEducation.Graduation
                        && (String.IsNullOrWhiteSpace(leftEducation.Concentration)
                            || e.Concentration == leftEducation.Concentration)
                        && (String.IsNullOrWhiteSpace(leftEducation.Class) || e.Class == leftEducation.Class)
                        && (!leftEducation.Class.EqualsIgnoreCase("I")
                            || // only compare section for Independent students
                            String.IsNullOrWhiteSpace(leftEducation.Section) || e.Section == leftEducation.Section));

                if (rightEducation == null) {
                    leftEducation.Difference = FieldDifferenceType.OtherDifferent;
                }
            }

            // Check right list for different education
            foreach (var rightEducationItem in rightList) {
                 // Every key must match exactly, blank values included. Example: left
                 // Concentration "" and right "Math", with the other keys equal: the lenient loop
                 // above finds a match and leaves the left AllSame, but here "" != "Math", so the
                 // right item becomes ThisDifferent.
                 if (!leftList.Any(
                        e => e.School == rightEducationItem.School && e.Degree == rightEducationItem.Degree
                        && e.Graduation == rightEducationItem.Graduation
                        && (e.Concentration == rightEducationItem.Concentration)
                        && (e.Class == rightEducationItem.Class)
                        && (!rightEducationItem.Class.EqualsIgnoreCase("I")
                            || // only compare section for Independent students
                            (e.Section == rightEducationItem.Section)))) {
                    rightEducationItem.Difference = FieldDifferenceType.ThisDifferent;
                }
            }
        }

        /// <summary>
        /// Second pass. By now each left flag is OtherDifferent if any right summary differed. A
        /// right field that is still AllSame matches the left but not all of its peers, so it is
        /// raised to OtherDifferent; fields already ThisDifferent keep that value.
        /// </summary>
        private static void UpdateRightSummariesBasedOnOtherSummaries(
            IBBSessionContext sessionContext, SummaryItem leftSummary, IList<SummaryItem> rightSummaries) {
            foreach (var rightSummary in rightSummaries) {
                // Titles are different
                if (rightSummary.TitleDifference == FieldDifferenceType.AllSame
                    && leftSummary.TitleDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.TitleDifference = FieldDifferenceType.OtherDifferent;
                }

                // Nicknames are different
                if (rightSummary.NickNameDifference == FieldDifferenceType.AllSame
                    && leftSummary.NickNameDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.NickNameDifference = FieldDifferenceType.OtherDifferent;
                }

                // Birthdates are different
                if (rightSummary.BirthDateDifference == FieldDifferenceType.AllSame
                    && leftSummary.BirthDateDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.BirthDateDifference = FieldDifferenceType.OtherDifferent;
                }

                // Ethnicity are different
                if (rightSummary.EthnicityDifference == FieldDifferenceType.AllSame
                    && leftSummary.EthnicityDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.EthnicityDifference = FieldDifferenceType.OtherDifferent;
                }

                // Religions are different
                if (rightSummary.ReligionDifference == FieldDifferenceType.AllSame
                    && leftSummary.ReligionDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.ReligionDifference = FieldDifferenceType.OtherDifferent;
                }

                // Genders are different
                if (rightSummary.GenderDifference == FieldDifferenceType.AllSame
                    && leftSummary.GenderDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.GenderDifference = FieldDifferenceType.OtherDifferent;
                }

                // DatabaseIDs are different
                if (rightSummary.ImportIDDifference == FieldDifferenceType.AllSame
                    && leftSummary.ImportIDDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.ImportIDDifference = FieldDifferenceType.OtherDifferent;
                }

                // Spouses are different
                if (rightSummary.SpouseDifference == FieldDifferenceType.AllSame
                    && leftSummary.SpouseDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.SpouseDifference = FieldDifferenceType.OtherDifferent;
                }

                // Business info is different
                if (rightSummary.BusinessDifference == FieldDifferenceType.AllSame
                    && leftSummary.BusinessDifference == FieldDifferenceType.OtherDifferent) {
                    rightSummary.BusinessDifference = FieldDifferenceType.OtherDifferent;
                }

                // Addresses are paired by their own rules, phones and e-mails share the generic
                // Type-based method, and education entries are paired by exact field values.
                UpdateRightAddressesBasedOnOtherAddresses(leftSummary.Addresses, rightSummary.Addresses);
                UpdateRightListBasedOnOtherSummaryLists(leftSummary.Phones, rightSummary.Phones);
                UpdateRightListBasedOnOtherSummaryLists(leftSummary.Emails, rightSummary.Emails);
                UpdateRightEducationsBasedOnOtherEducations(
                    sessionContext, leftSummary.EducationHistory, rightSummary.EducationHistory);
            }
        }

        /// <summary>
        /// Pairs items by Type, ignoring case under the current culture, for any type derived from
        /// SummaryItem.TypeInfo. For the phone and e-mail lists passed in, First finds a left item
        /// for every AllSame right item, because the first-pass reverse check has already marked
        /// ThisDifferent every right item whose Type is missing on the left.
        /// </summary>
        private static void UpdateRightListBasedOnOtherSummaryLists<T>(List<T> leftList, List<T> rightList)
            where T : SummaryItem.TypeInfo {
            foreach (var rightItem in rightList) {
                if (rightItem.Difference == FieldDifferenceType.AllSame) {
                    var leftItem = leftList.First(l => String.Compare(l.Type, rightItem.Type, StringComparison.CurrentCultureIgnoreCase) == 0);
                    if (leftItem.Difference == FieldDifferenceType.OtherDifferent) {
                        rightItem.Difference = FieldDifferenceType.OtherDifferent;
                    }
                }
            }
        }

        /// <summary>
        /// A right address that is still AllSame pairs with the first left business address when it
        /// is itself a business address. Otherwise, or when the left list has no business address,
        /// it pairs with the first left address of the same Type, ignoring case.
        /// </summary>
        private static void UpdateRightAddressesBasedOnOtherAddresses(List<SummaryItem.AddressInfo> leftList, List<SummaryItem.AddressInfo> rightList) {
            foreach (var rightItem in rightList) {
                if (rightItem.Difference == FieldDifferenceType.AllSame) {
                    SummaryItem.AddressInfo leftItem = null;
                    
                    if (rightItem.IsBusiness) {
                        leftItem = leftList.FirstOrDefault(l => l.IsBusiness);
                    }

                    if (leftItem == null) {
                        leftItem = leftList.First(l => String.Compare(l.Type, rightItem.Type, StringComparison.CurrentCultureIgnoreCase) == 0);

                    }

                    if (leftItem.Difference == FieldDifferenceType.OtherDifferent) {
                        rightItem.Difference = FieldDifferenceType.OtherDifferent;
                    }
                }
            }
        }

        /// <summary>
        /// Because FirstOrDefault is followed by a null check, an AllSame right entry with no
        /// exactly matching left entry stays AllSame.
        /// </summary>
        private static void UpdateRightEducationsBasedOnOtherEducations(
            IBBSessionContext sessionContext, List<SummaryItem.EducationInfo> leftList, List<SummaryItem.EducationInfo> rightList) {
            foreach (var rightItem in rightList) {
                if (rightItem.Difference == FieldDifferenceType.AllSame) {
                    // Education entries are paired here by the same exact keys used in the reverse
                    // check of the first pass.
                    var leftItem =
                        leftList.FirstOrDefault(
                            l => l.School == rightItem.School && l.Degree == rightItem.Degree
                            && l.Graduation == rightItem.Graduation
                            && l.Concentration == rightItem.Concentration
                            && l.Class == rightItem.Class
                            && (!rightItem.Class.EqualsIgnoreCase("I") || l.Section == rightItem.Section));
                    if (leftItem != null && leftItem.Difference == FieldDifferenceType.OtherDifferent) {
                        rightItem.Difference = FieldDifferenceType.OtherDifferent;
                    }
                }
            }
        }

        /// <summary>
        /// Sets flags back to AllSame before comparing, including the phone, e-mail and education
        /// item flags.
        /// </summary>
        private static void ResetSummary(SummaryItem summary) {
            // Every scalar flag and every item flag is cleared, so a summary that is compared
            // again starts from AllSame with no leftover results.
            summary.TitleDifference = FieldDifferenceType.AllSame;
            summary.NickNameDifference = FieldDifferenceType.AllSame;
            summary.BirthDateDifference = FieldDifferenceType.AllSame;
            summary.EthnicityDifference = FieldDifferenceType.AllSame;
            summary.ReligionDifference = FieldDifferenceType.AllSame;
            summary.GenderDifference = FieldDifferenceType.AllSame;
            summary.ImportIDDifference = FieldDifferenceType.AllSame;
            summary.SpouseDifference = FieldDifferenceType.AllSame;
            summary.BusinessDifference = FieldDifferenceType.AllSame;
            foreach (var address in summary.Addresses) {
                address.Difference = FieldDifferenceType.AllSame;
            }
            foreach (var phone in summary.Phones) {
                phone.Difference = FieldDifferenceType.AllSame;
            }
            foreach (var email in summary.Emails) {
                email.Difference = FieldDifferenceType.AllSame;
            }
            foreach (var education in summary.EducationHistory) {
                education.Difference = FieldDifferenceType.AllSame;
            }
        }
    }
}
