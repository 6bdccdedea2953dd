/*
 * Flags, field by field, where one left record summary and a list of right summaries differ. It
 * writes difference flags on the summaries and on their address, phone, email and education
 * entries. CompareMatches runs three steps in a fixed order: it resets the left, compares each
 * right with the left, and then makes a second pass over the rights. During the first pass the
 * left gathers results: once any right differs in a field, the left keeps OtherDifferent for that
 * field and that right gets ThisDifferent. The second pass reads the finished left flags and marks
 * a right that agreed with the left as OtherDifferent when another right differed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects;

namespace BelraNor.Shell.Matching
{
    static class MatchComparer
    {
        /// <summary>
        /// Writes every flag on leftSummary and on each right summary, so any earlier results on
        /// these objects are replaced. With an empty rightSummaries the left ends up all AllSame.
        /// Example with rights R1 and R2 where only R1's title differs from the left: after the
        /// first pass the left title is OtherDifferent, R1 is ThisDifferent and R2 is AllSame; the
        /// second pass then turns R2 to OtherDifferent.
        /// </summary>
        internal static void CompareMatches(IBBSessionContext sessionContext, SummaryItem leftSummary, IList<SummaryItem> rightSummaries)
        {
            // The left is reset only once, before any comparison, so its flags can collect
            // differences from every right summary; resetting it for each right would keep only
            // the last right's result.
            ResetSummary(leftSummary);
            CompareRightSummaries(sessionContext, leftSummary, rightSummaries);
            // Must come after all rights are compared, because it reads the left flags that the
            // whole first pass built up.
            UpdateRightSummariesBasedOnOtherSummaries(sessionContext, leftSummary, rightSummaries);
        }

        static void CompareRightSummaries(IBBSessionContext sessionContext, SummaryItem leftSummary, IList<SummaryItem> rightSummaries)
        {
            foreach (SummaryItem rightSummary in rightSummaries)
            {
                // Each right starts clean, so its flags reflect only its own comparison with the
                // left.
                ResetSummary(rightSummary);

                // Each scalar field follows one pattern: a mismatch sets OtherDifferent on the
                // left and ThisDifferent on this right. A match writes nothing, so an
                // OtherDifferent set on the left by an earlier right stays.
                if (leftSummary.Title != rightSummary.Title)
                {
                    leftSummary.TitleDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.TitleDifference = FieldDifferenceType.ThisDifferent;
                }

                if (leftSummary.Nickname != rightSummary.Nickname)
                {
                    leftSummary.NickNameDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.NickNameDifference = FieldDifferenceType.ThisDifferent;
                }

                if (leftSummary.BirthDate != rightSummary.BirthDate)
                {
                    leftSummary.BirthDateDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.BirthDateDifference = FieldDifferenceType.ThisDifferent;
                }

                if (leftSummary.Ethnicity != rightSummary.Ethnicity)
                {
                    leftSummary.EthnicityDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.EthnicityDifference = FieldDifferenceType.ThisDifferent;
                }

                if (leftSummary.Religion != rightSummary.Religion)
                {
                    leftSummary.ReligionDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.ReligionDifference = FieldDifferenceType.ThisDifferent;
                }

                if (leftSummary.Gender != rightSummary.Gender)
                {
                    leftSummary.GenderDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.GenderDifference = FieldDifferenceType.ThisDifferent;
                }

                if (leftSummary.ImportID != rightSummary.ImportID)
                {
                    leftSummary.ImportIDDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.ImportIDDifference = FieldDifferenceType.ThisDifferent;
                }

                if (leftSummary.Spouse != rightSummary.Spouse)
                {
                    leftSummary.SpouseDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.SpouseDifference = FieldDifferenceType.ThisDifferent;
                }

                // The four work fields share one flag, so a difference in any one of them marks
                // the whole business group on both sides.
                if (leftSummary.JobTitle != rightSummary.JobTitle ||
                    leftSummary.Organization != rightSummary.Organization ||
                    leftSummary.Industry != rightSummary.Industry ||
                    leftSummary.Profession != rightSummary.Profession)
                {
                    leftSummary.BusinessDifference = FieldDifferenceType.OtherDifferent;
                    rightSummary.BusinessDifference = FieldDifferenceType.ThisDifferent;
                }

                // Addresses and education take the session context because state, country and
                // school are compared by their code table display values.
                UpdateRightAddresses(sessionContext, leftSummary.Addresses, rightSummary.Addresses);

                UpdateRightPhones(leftSummary.Phones, rightSummary.Phones);

                UpdateRightEmails(leftSummary.Emails, rightSummary.Emails);

                UpdateRightEducations(sessionContext, leftSummary.EducationHistory, rightSummary.EducationHistory);
            }
        }

        /// <summary>
        /// Pairs each left address with a right one and flags mismatches on both sides. The second
        /// loop flags right addresses that have no counterpart.
        /// </summary>
        static void UpdateRightAddresses(IBBSessionContext sessionContext, List<SummaryItem.AddressInfo> leftList, List<SummaryItem.AddressInfo> rightList)
        {
            foreach (SummaryItem.AddressInfo leftAddress in leftList)
            {
                SummaryItem.AddressInfo rightAddress = null;

                // Business addresses pair with each other whatever their Type, so a business
                // address stored under different Types on the two sides is still compared.
                if (leftAddress.IsBusiness)
                {
                    rightAddress = rightList.FirstOrDefault(a => a.IsBusiness);
                }
                // Falls back to the first right address whose Type equals the left's, ignoring
                // case under the current culture. This covers non-business addresses and business
                // ones when the right has no business address.
                if (rightAddress == null)
                {
                    rightAddress = rightList.FirstOrDefault(a => String.Compare(a.Type, leftAddress.Type, StringComparison.CurrentCultureIgnoreCase) == 0);
                }

                // With no counterpart on the right, only the left is flagged, because there is no
                // right entry to mark.
                if (rightAddress == null)
                {
                    leftAddress.Difference = FieldDifferenceType.OtherDifferent;
                }
                else if (leftAddress.AddressBlock != rightAddress.AddressBlock ||
                         leftAddress.City != rightAddress.City ||
                         CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumStates, leftAddress.State) != CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumStates, rightAddress.State) ||
                         leftAddress.Zip != rightAddress.Zip ||
                         leftAddress.Region != rightAddress.Region ||
                         CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumCountry, leftAddress.Country) != CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumCountry, rightAddress.Country))
                {
                    // State and Country were compared through their code table display values, so
                    // two stored codes that show the same text count as equal; the other parts are
                    // compared directly.
                    leftAddress.Difference = FieldDifferenceType.OtherDifferent;
                    rightAddress.Difference = FieldDifferenceType.ThisDifferent;
                }
            }

            // Flags right addresses the first loop could not pair. A business right address is
            // skipped when the left has any business address, because the first loop pairs
            // business addresses with each other. Any other right address becomes ThisDifferent
            // when no left address has the same Type.
            foreach (SummaryItem.AddressInfo rightAddress in rightList)
            {
                if (rightAddress.IsBusiness)
                {
                    if (leftList.Any(a => a.IsBusiness))
                        continue;
                }

                if (!leftList.Any(a => String.Compare(a.Type, rightAddress.Type, StringComparison.CurrentCultureIgnoreCase) == 0))
                {
                    rightAddress.Difference = FieldDifferenceType.ThisDifferent;
                }
            }
        }

        /// <summary>
        /// Pairs phones by Type, ignoring case under the current culture, and each left phone takes
        /// the first right phone of that Type. Example: left Home 111 against right Home 222 and
        /// Cell 333 marks left Home OtherDifferent and right Home ThisDifferent, and the second
        /// loop marks right Cell ThisDifferent.
        /// </summary>
        static void UpdateRightPhones(List<SummaryItem.PhoneInfo> leftList, List<SummaryItem.PhoneInfo> rightList)
        {
            foreach (SummaryItem.PhoneInfo leftPhone in leftList)
            {
                SummaryItem.PhoneInfo rightPhone = rightList.FirstOrDefault(p => String.Compare(p.Type, leftPhone.Type, StringComparison.CurrentCultureIgnoreCase) == 0);

                if (rightPhone == null)
                {
                    leftPhone.Difference = FieldDifferenceType.OtherDifferent;
                }
                else if (leftPhone.Phone != rightPhone.Phone)
                {
                    leftPhone.Difference = FieldDifferenceType.OtherDifferent;
                    rightPhone.Difference = FieldDifferenceType.ThisDifferent;
                }
            }

            // A right phone whose Type has no left phone is flagged here; a right phone with a
            // left partner already got any flag it needs from the first loop.
            foreach (SummaryItem.PhoneInfo rightPhone in rightList)
            {
                if (!leftList.Any(p => String.Compare(p.Type, rightPhone.Type, StringComparison.CurrentCultureIgnoreCase) == 0))
                {
                    rightPhone.Difference = FieldDifferenceType.ThisDifferent;
                }
            }
        }

        /// <summary>
        /// Works like UpdateRightPhones: emails are paired by Type and compared by their Email
        /// value.
        /// </summary>
        static void UpdateRightEmails(List<SummaryItem.EmailInfo> leftList, List<SummaryItem.EmailInfo> rightList)
        {
            foreach (SummaryItem.EmailInfo leftEmail in leftList)
            {
                SummaryItem.EmailInfo rightEmail = rightList.FirstOrDefault(e => String.Compare(e.Type, leftEmail.Type, StringComparison.CurrentCultureIgnoreCase) == 0);

                if (rightEmail == null)
                {
                    leftEmail.Difference = FieldDifferenceType.OtherDifferent;
                }
                else if (leftEmail.Email != rightEmail.Email)
                {
                    leftEmail.Difference = FieldDifferenceType.OtherDifferent;
                    rightEmail.Difference = FieldDifferenceType.ThisDifferent;
                }
            }

            foreach (SummaryItem.EmailInfo rightEmail in rightList)
            {
                if (!leftList.Any(e => String.Compare(e.Type, rightEmail.Type, StringComparison.CurrentCultureIgnoreCase) == 0))
                {
                    rightEmail.Difference = FieldDifferenceType.ThisDifferent;
                }
            }
        }

        /// <summary>
        /// Education entries have no key, so two entries pair only when every field matches, with
        /// School compared by its code table display value. This means both sides are never flagged
        /// together: an entry is either paired and stays AllSame, or unpaired and flagged on its
        /// own side only.
        /// </summary>
        static void UpdateRightEducations(IBBSessionContext sessionContext, List<SummaryItem.EducationInfo> leftList, List<SummaryItem.EducationInfo> rightList)
        {
            foreach (SummaryItem.EducationInfo leftEducation in leftList)
            {
                SummaryItem.EducationInfo rightEducation = rightList.FirstOrDefault(e =>
                    CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, e.School) == CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, leftEducation.School) &&
                    e.ClassOf == leftEducation.ClassOf &&
                    e.Status == leftEducation.Status &&
                    e.DateEnrolled == leftEducation.DateEnrolled &&
                    e.DateLeft == leftEducation.DateLeft &&
                    e.Degree == leftEducation.Degree &&
                    e.Major == leftEducation.Major &&
                    e.Minor == leftEducation.Minor
                );

                if (rightEducation == null)
                {
                    leftEducation.Difference = FieldDifferenceType.OtherDifferent;
                }
            }

            // Mirrors the first loop from the right side, using the same full-field equality, so
            // an unmatched right entry becomes ThisDifferent.
            foreach (SummaryItem.EducationInfo rightEducation in rightList)
            {
                if (!leftList.Any(e =>
                    CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, e.School) == CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, rightEducation.School) &&
                    e.ClassOf == rightEducation.ClassOf &&
                    e.Status == rightEducation.Status &&
                    e.DateEnrolled == rightEducation.DateEnrolled &&
                    e.DateLeft == rightEducation.DateLeft &&
                    e.Degree == rightEducation.Degree &&
                    e.Major == rightEducation.Major &&
                    e.Minor == rightEducation.Minor)
                )
                {
                    rightEducation.Difference = FieldDifferenceType.ThisDifferent;
                }
            }
        }

        /// <summary>
        /// Second pass. A right field that is still AllSame takes OtherDifferent from the left,
        /// meaning this right agrees with the left but some other right does not. Only AllSame
        /// fields are changed, so a ThisDifferent right keeps its flag. A left field still AllSame
        /// means no right differed, and nothing changes.
        /// </summary>
        static void UpdateRightSummariesBasedOnOtherSummaries(IBBSessionContext sessionContext, SummaryItem leftSummary, IList<SummaryItem> rightSummaries)
        {
            foreach (SummaryItem rightSummary in rightSummaries)
            {
                if (rightSummary.TitleDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.TitleDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.TitleDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.NickNameDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.NickNameDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.NickNameDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.BirthDateDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.BirthDateDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.BirthDateDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.EthnicityDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.EthnicityDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.EthnicityDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.ReligionDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.ReligionDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.ReligionDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.GenderDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.GenderDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.GenderDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.ImportIDDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.ImportIDDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.ImportIDDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.SpouseDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.SpouseDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.SpouseDifference = FieldDifferenceType.OtherDifferent;
                    }
                }
                
                if (rightSummary.BusinessDifference == FieldDifferenceType.AllSame)
                {
                    if (leftSummary.BusinessDifference == FieldDifferenceType.OtherDifferent)
                    {
                        rightSummary.BusinessDifference = FieldDifferenceType.OtherDifferent;
                    }
                }

                // The list helpers find each AllSame right item's left partner with First, which
                // throws when nothing matches. An item left AllSame by the first pass had a left
                // partner there; otherwise it would be ThisDifferent.
                UpdateRightAddressesBasedOnOtherAddresses(leftSummary.Addresses, rightSummary.Addresses);

                UpdateRightListBasedOnOtherSummaryLists<SummaryItem.PhoneInfo>(leftSummary.Phones, rightSummary.Phones);

                UpdateRightListBasedOnOtherSummaryLists<SummaryItem.EmailInfo>(leftSummary.Emails, rightSummary.Emails);

                UpdateRightEducationsBasedOnOtherEducations(sessionContext, leftSummary.EducationHistory, rightSummary.EducationHistory);
            }
        }

        /// <summary>
        /// Serves both phones and emails through their shared TypeInfo base, which supplies Type
        /// and Difference. The left partner is the first left item with the same Type ignoring
        /// case, the same rule the first pass used.
        /// </summary>
        static void UpdateRightListBasedOnOtherSummaryLists<T>(List<T> leftList, List<T> rightList)
            where T : SummaryItem.TypeInfo
        {
            foreach (var rightItem in rightList)
            {
                if (rightItem.Difference == FieldDifferenceType.AllSame)
                {
                    if (leftList.First(l => String.Compare(l.Type, rightItem.Type, StringComparison.CurrentCultureIgnoreCase) == 0).Difference == FieldDifferenceType.OtherDifferent)
                    {
                        rightItem.Difference = FieldDifferenceType.OtherDifferent;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the left partner the same way the first pass did: the first left business
        /// address for a business right address, and otherwise the first left address with the same
        /// Type.
        /// </summary>
        static void UpdateRightAddressesBasedOnOtherAddresses(List<SummaryItem.AddressInfo> leftList, List<SummaryItem.AddressInfo> rightList)
        {
            foreach (var rightItem in rightList)
            {
                if (rightItem.Difference == FieldDifferenceType.AllSame)
                {
                    SummaryItem.AddressInfo leftItem = null;
                    if (rightItem.IsBusiness)
                    {
                        leftItem = leftList.FirstOrDefault(l => l.IsBusiness);
                    }
                    if (leftItem == null)
                    {
                        // Reaching this line, an AllSame right address either was not business or
                        // found no left business address, so it passed the Type check in
                        // UpdateRightAddresses and a left address with that Type exists for First.
                        leftItem = leftList.First(l => String.Compare(l.Type, rightItem.Type, StringComparison.CurrentCultureIgnoreCase) == 0);
                    }

                    if (leftItem.Difference == FieldDifferenceType.OtherDifferent)
                    {
                        rightItem.Difference = FieldDifferenceType.OtherDifferent;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs entries by the same full-field equality as UpdateRightEducations. An AllSame right
        /// entry had an exact left match there, and First relies on that match.
        /// </summary>
        static void UpdateRightEducationsBasedOnOtherEducations(IBBSessionContext sessionContext, List<SummaryItem.EducationInfo> leftList, List<SummaryItem.EducationInfo> rightList)
        {
            foreach (var rightItem in rightList)
            {
                if (rightItem.Difference == FieldDifferenceType.AllSame)
                {
                    if (leftList.First(e =>
                           CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, e.School) == CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, rightItem.School) &&
                           e.ClassOf == rightItem.ClassOf &&
                           e.Status == rightItem.Status &&
                           e.DateEnrolled == rightItem.DateEnrolled &&
                           e.DateLeft == rightItem.DateLeft &&
                           e.Degree == rightItem.Degree &&
                           e.Major == rightItem.Major &&
                           e.Minor == rightItem.Minor).Difference == FieldDifferenceType.OtherDifferent)
                    {
                        rightItem.Difference = FieldDifferenceType.OtherDifferent;
                    }
                }
            }
        }

        /// <summary>
        /// Puts every summary flag, and the flag on each address, phone, email and education entry,
        /// back to AllSame, the state the comparison treats as unflagged.
        /// </summary>
        static void ResetSummary(SummaryItem summary)
        {
            summary.TitleDifference = FieldDifferenceType.AllSame;
            summary.NickNameDifference = FieldDifferenceType.AllSame;
            summary.BirthDateDifference = FieldDifferenceType.AllSame;
            summary.EthnicityDifference = FieldDifferenceType.AllSame;
            summary.ReligionDifference = FieldDifferenceType.AllSame;
            summary.GenderDifference = FieldDifferenceType.AllSame;
            summary.ImportIDDifference = FieldDifferenceType.AllSame;
            summary.SpouseDifference = FieldDifferenceType.AllSame;
            summary.BusinessDifference = FieldDifferenceType.AllSame;
            foreach (SummaryItem.AddressInfo address in summary.Addresses)
            {
                address.Difference = FieldDifferenceType.AllSame;
            }
            foreach (SummaryItem.PhoneInfo phone in summary.Phones)
            {
                phone.Difference = FieldDifferenceType.AllSame;
            }
            foreach (SummaryItem.EmailInfo email in summary.Emails)
            {
                email.Difference = FieldDifferenceType.AllSame;
            }
            foreach (SummaryItem.EducationInfo education in summary.EducationHistory)
            {
                education.Difference = FieldDifferenceType.AllSame;
            }
        }
    }
}
