/*
 * Tests the data layer the plug-in reads the host's database through: record loading with
 * addresses, phones, education and employers, name searches, code tables, and business rules. Each
 * test opens its own TestHost and disposes it at the end. GeneralInfo keeps version-dependent
 * answers in private static fields that live for the whole test process. ResetVersionCache clears
 * those fields by reflection, so the version test can change VERSIONINFO and have the new value
 * read again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using Eltelix.PIA.RE7.BBInterfaces;
using Xunit;

namespace BelraNor.Tests
{
    // The data layer of 003 as the plug-in calls it, over the stand-in host.
    public class DataObjectTests
    {
        [Fact]
        public void ViewRecordsReadRecordsWithTheirPartsAndRefuseIdsThatMatchNothing()
        {
            using (var host = new TestHost())
            using (var formatter = new FieldFormatter(host.Session))
            {
                // Id 99 matches no record, so the result holds only records 1 and 2. An unknown id
                // among known ones is dropped rather than failing the call. The list is keyed by
                // ID so each record can be picked out below.
                var records = ViewRecord.LoadRecords(host.Session, new List<int> { 1, 2, 99 }, formatter).ToDictionary(r => r.ID);

                Assert.Equal(new[] { 1, 2 }, records.Keys.OrderBy(k => k));
                var john = records[1];
                Assert.Equal(new[] { "John", "Smith", "Mr.", "Catholic", "Irish", "Mary", "RECORDS-1" },
                    new[] { john.FirstName, john.LastName, john.Title1, john.Religion, john.Ethnicity, john.SpouseFirstName, john.ImportID });
                Assert.Equal(Gender.Male, john.Gender);
                // Dates come back as strings in the current culture's short date format. The
                // expected value is formatted with "d" as well, so the test passes under any
                // culture.
                Assert.Equal(new DateTime(1970, 3, 15).ToString("d"), john.DateOfBirth);
                Assert.Equal("Jones", records[2].MaidenName);

                var address = Assert.Single(john.Addresses);
                Assert.Equal(new[] { "Home", "12 Elm Street", "Boston", "MA", "02101", "United States", "Northeast" },
                    new[] { address.Type, address.Block, address.City, address.State, address.Zipcode, address.Country, address.Region });
                Assert.True(address.IsPrimary);
                // Phones include the email entry next to the phone number, in this order.
                Assert.Equal(new[] { "Home 617-555-0101", "Email john.smith@example.com" }, john.Phones.Select(p => p.Type + " " + p.Number));

                var education = Assert.Single(john.EducationRelations);
                // Two majors come back joined with ", " in one string.
                Assert.Equal(new[] { "State University", "1992", "B.A.", "Graduated", "History, Biology", "Mathematics", new DateTime(1992, 5, 20).ToString("d") },
                    new[] { education.School, education.ClassOf, education.Degree, education.Status, education.Major, education.Minor, education.DateGraduated });
                var employer = Assert.Single(john.OrganizationRelations);
                Assert.Equal(new[] { "Acme Corp", "Engineer", "Engineer", "Finance" }, new[] { employer.OrganizationName, employer.Position, employer.Profession, employer.Industry });
                Assert.True(employer.IsPrimary);

                // When none of the ids matches, LoadRecords throws InvalidOperationException
                // instead of returning an empty list.
                Assert.Throws<InvalidOperationException>(() => ViewRecord.LoadRecords(host.Session, new List<int> { 98, 99 }, formatter));
            }
        }

        [Fact]
        public void RecordsAreFoundByLastNameAndByFirstName()
        {
            using (var host = new TestHost())
            {
                // The last-name search ignores case: "smith" finds records 1 and 2. The result
                // order isn't fixed, so it is sorted before comparing.
                Assert.Equal(new[] { 1, 2 }, SQLHelper.FindRecordsByLastName(host.Session, "smith").OrderBy(i => i));
                Assert.Equal(new[] { 4 }, SQLHelper.FindRecordsByFirstName(host.Session, "Robert"));
                Assert.Empty(SQLHelper.FindRecordsByLastName(host.Session, "Acme Corp"));
            }
        }

        [Fact]
        public void CodeTableEntriesAreReadAndNewOnesCreatedAndFound()
        {
            using (var host = new TestHost())
            {
                var phoneTypes = CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, host.Session);
                // The fixture's phone-type table has 13 entries. LongDescriptions holds all of
                // them, while PhoneNumberTypes leaves some out: "Email" is not among them, but
                // "Home Fax" is.
                Assert.Equal(13, phoneTypes.LongDescriptions.Count);
                Assert.Contains("CC Email", phoneTypes.LongDescriptions.Keys);
                Assert.Contains("Home Fax", phoneTypes.PhoneNumberTypes);
                Assert.DoesNotContain("Email", phoneTypes.PhoneNumberTypes);

                // Create returns the new entry's id, which is kept to check that the entry is
                // found again after the cache is cleared.
                int carPhone = phoneTypes.Create("Car Phone");
                // A long description is matched without regard to case: "massachusetts" gives
                // "MA". "Vermont" gives "Ve"; after the cache is cleared, "VE" still gives
                // "Vermont".
                Assert.Equal("MA", CodeTableServer.GetCodeTableDisplayValue(host.Session, ECodeTableNumbers.tbnumStates, "massachusetts"));
                Assert.Equal("Ve", CodeTableServer.GetCodeTableDisplayValue(host.Session, ECodeTableNumbers.tbnumStates, "Vermont"));

                // Clearing the cache makes the next GetCodeTableServer read the table from the
                // database. Finding "Car Phone" again shows that Create wrote it there, and that
                // GetEntryId ignores case.
                CodeTableServer.ClearCache();
                phoneTypes = CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumPhoneTypes, host.Session);
                Assert.Equal(carPhone, phoneTypes.GetEntryId("car phone"));
                Assert.Contains("Car Phone", phoneTypes.PhoneNumberTypes);
                Assert.Equal("Vermont", CodeTableServer.GetCodeTableServer(ECodeTableNumbers.tbnumStates, host.Session).GetLongDescription("VE"));
            }
        }

        [Fact]
        public void BusinessRulesFiscalYearAndVersionDependentChoices()
        {
            using (var host = new TestHost())
            {
                Assert.Equal("Home 2", BusinessRules.GetDefaultAlternateAddressType(host.Session));
                // A two-digit class year is widened: 92 becomes "1992".
                Assert.Equal("1992", BusinessRules.FormatClassOf(host.Session, 92));

                // The fiscal year ends on 30 June. If that date has already passed this year, the
                // expected end is next year's 30 June. On 30 June itself the comparison is false,
                // so the expected end is today.
                var endOfJune = new DateTime(DateTime.Today.Year, 6, 30);
                Assert.Equal(endOfJune < DateTime.Today ? endOfJune.AddYears(1) : endOfJune, GeneralInfo.GetLastDayOfFiscalYear(host.Session));

                // This clears values that earlier tests in the same process may have cached, so
                // the fixture's own version is read.
                ResetVersionCache();
                Assert.False(GeneralInfo.GetPhonesTiedToAddresses(host.Session));
                Assert.True(GeneralInfo.GenderIsCodeTableField(host.Session));
                // Setting VERSIONINFO row 1 to 790 flips both answers. The cache must be cleared
                // between the reads, or the old answers would stay.
                host.Scalar("UPDATE VERSIONINFO SET VALUE = 790 WHERE INFO = 1");
                ResetVersionCache();
                Assert.True(GeneralInfo.GetPhonesTiedToAddresses(host.Session));
                Assert.False(GeneralInfo.GenderIsCodeTableField(host.Session));
                // This is cleared again so later tests in the process don't see answers drawn from
                // the changed version.
                ResetVersionCache();
            }
        }

        /// <summary>
        /// GeneralInfo keeps the host's version for the whole process; a test of another version
        /// starts it afresh.
        /// </summary>
        internal static void ResetVersionCache()
        {
            // The names must match GeneralInfo's private static fields exactly. A wrong name makes
            // GetField return null, and SetValue then fails with a NullReferenceException.
            foreach (var name in new[] { "raiserEdgeMajorVersion", "raiserEdgeVersion", "phonesTiedToAddresses", "genderIsCodeTableField" })
            {
                typeof(GeneralInfo).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }
    }
}
