/*
 * Runs the record classes end to end against a fresh database that each TestHost provides. Each
 * test builds a record, saves it, then opens a new Record by ID to check what was stored. The
 * first test also changes the reopened record and saves it again, so it covers updates, removals
 * and relationship deletion as well as inserts. Each test works inside its own TestHost, and
 * disposing the host deletes that database copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using Xunit;
using Record = BelraNor.RE7DataObjects.Record;

namespace BelraNor.Tests
{
    // Constituent records saved and loaded through 003's classes, as the plug-in uses them.
    public class RecordTests
    {
        [Fact]
        public void PersonWithItsPartsIsSavedLoadedChangedAndSavedAgain()
        {
            using (var host = new TestHost())
            {
                var session = host.Session;
                int id;
                // The first Record is disposed before the reload below, so later assertions read
                // what Save and SaveRelationships wrote, not values still held in memory.
                using (var record = new Record(session))
                {
                    record.SetAsIndividual();
                    record.FirstName = "Anna";
                    record.LastName = "Lee";
                    record.Title1 = "Dr.";
                    record.Gender = Gender.Female;
                    record.DateOfBirth = new DateTime(1980, 2, 29);
                    record.IsConstituent = true;
                    // Each Add returns the new child for filling in; SetAsPrimary marks this
                    // address as the one read back later through Addresses.Primary.
                    var home = record.Addresses.Add();
                    home.Type = "Home";
                    home.Block = "5 Pine Road";
                    home.City = "Salem";
                    home.State = "Massachusetts";
                    home.Country = "United States";
                    home.SetAsPrimary();
                    var summer = record.Addresses.Add();
                    summer.Type = "Summer";
                    summer.Block = "1 Beach Way";
                    summer.SetAsAlternate(false);
                    record.Phones.Add().Type = "Home";
                    // Phones is indexed from 1 here: index 1 is the phone just added with type
                    // Home, and the second test confirms this.
                    record.Phones[1].Number = "978-555-0100";
                    var email = record.Phones.Add();
                    email.Type = "Email";
                    email.Number = "anna@example.com";
                    var code = record.ConstituentCodes.Add();
                    code.Code = "Parent";
                    code.DateFrom = new DateTime(2020, 9, 1);
                    // Save writes the record with its addresses, phones and codes and assigns its
                    // ID; relationships are saved by a separate call, after the ID exists.
                    record.Save();
                    id = record.ID;

                    // Relationships are refreshed only after Save has given the record an ID, and
                    // they are written by their own SaveRelationships call.
                    record.RefreshRelationships();
                    record.EducationRelations.Add(new EducationRelation(session) { School = "Hillside School", ClassOf = "1998", Degree = "B.S.", Major = "Biology", Minor = "History" });
                    // RelationID 4 points at a record already in the seeded database; marking the
                    // relation as spouse later sets SPOUSE_ID on that record.
                    record.IndividualRelations.Add(new IndividualRelation(session) { RelationID = 4, RelationCode = "Wife", ReciprocalRelationCode = "Husband", IsSpouse = true });
                    record.OrganizationRelations.Add(new OrganizationRelation(session) { OrganizationName = "Globex", Position = "Chemist", Industry = "Finance", IsPrimary = true, WebAddress = "https://globex.example" });
                    record.SaveRelationships();
                }

                // The lookup passes a lower-case import ID while the record holds RECORDS- plus
                // its ID, so the match is expected to ignore case.
                Assert.Equal(id, SQLHelper.GetRecordsIDFromImportID(session, "records-" + id));
                using (var record = new Record(session, id))
                {
                    Assert.Equal(new[] { "Anna", "Lee", "Dr.", "RECORDS-" + id }, new[] { record.FirstName, record.LastName, record.Title1, record.ImportID });
                    Assert.Equal(Gender.Female, record.Gender);
                    Assert.Equal(new DateTime(1980, 2, 29), record.DateOfBirth);
                    Assert.True(record.IsConstituent && record.IsIndividual && record.HasSpouse);
                    // Empty fields still take a slot in the join: the summer address has no city
                    // or state, so Type, Block, two empty strings and False leave three spaces
                    // before False. The state entered as a full name is read back as its code.
                    Assert.Equal(new[] { "Home 5 Pine Road Salem MA True", "Summer 1 Beach Way   False" },
                        record.Addresses.Select(a => string.Join(" ", a.Type, a.Block, a.City, a.State, a.IsPrimary)));
                    Assert.Equal(new[] { "Home 978-555-0100", "Email anna@example.com" }, record.Phones.Select(p => p.Type + " " + p.Number));
                    var code = Assert.Single(record.ConstituentCodes);
                    Assert.Equal("Parent", code.Code);
                    Assert.Equal(new DateTime(2020, 9, 1), code.DateFrom);
                    var education = Assert.Single(record.EducationRelations);
                    Assert.Equal(new[] { "Hillside School", "1998", "B.S.", "Biology", "History" }, new[] { education.School, education.ClassOf, education.Degree, education.Major, education.Minor });
                    var spouse = Assert.Single(record.IndividualRelations);
                    Assert.Equal(4, spouse.RelationID);
                    // The spouse's first name is never set in this test; it comes from the seeded
                    // record 4.
                    Assert.Equal("Robert", spouse.RelationFirstName);
                    // Saving the spouse relation also writes the reverse link on the other record.
                    Assert.Equal(id, host.Scalar("SELECT SPOUSE_ID FROM RECORDS WHERE ID = 4"));
                    var employer = Assert.Single(record.OrganizationRelations);
                    Assert.Equal(new[] { "Globex", "Chemist", "Finance", "https://globex.example" }, new[] { employer.OrganizationName, employer.Position, employer.Industry, employer.WebAddress });
                    // Only IsPrimary was set on the employer, yet the test expects IsEmployee to
                    // be true after the reload too.
                    Assert.True(employer.IsPrimary && employer.IsEmployee);

                    record.LastName = "Lee-Brown";
                    record.Addresses.Primary.City = "Beverly";
                    // Removing a phone does not delete it: after the reload it is still listed,
                    // marked Inactive.
                    record.Phones.Remove(record.Phones.Single(p => p.Type == "Email"));
                    // A relationship is removed by flagging it and then calling SaveRelationships,
                    // which also clears the spouse link on record 4.
                    spouse.PendingDeletion = true;
                    record.Save();
                    record.SaveRelationships();
                }

                using (var record = new Record(session, id))
                {
                    Assert.Equal("Lee-Brown", record.LastName);
                    Assert.Equal("Beverly", record.Addresses.Primary.City);
                    Assert.True(record.Phones.Single(p => p.Type == "Email").Inactive);
                    Assert.Empty(record.IndividualRelations);
                    Assert.False(record.HasSpouse);
                    Assert.Null(host.Scalar("SELECT SPOUSE_ID FROM RECORDS WHERE ID = 4"));
                }
            }
        }

        [Fact]
        public void PhonesTiedToAddressesInOlderVersionsAreSavedWithTheirAddress()
        {
            using (var host = new TestHost())
            {
                // Lowering the stored version switches the classes to the layout where phones
                // belong to addresses; the version cache is reset so the new value is read.
                host.Scalar("UPDATE VERSIONINFO SET VALUE = 790 WHERE INFO = 1");
                DataObjectTests.ResetVersionCache();
                try
                {
                    int id;
                    using (var record = new Record(host.Session))
                    {
                        record.SetAsIndividual();
                        record.LastName = "Park";
                        // In that layout the record-level Phones collection is null.
                        Assert.Null(record.Phones);
                        var home = record.Addresses.Add();
                        home.Type = "Home";
                        home.Block = "9 Hill Street";
                        home.SetAsPrimary();
                        foreach (var number in new[] { "555-0001", "555-0002" })
                        {
                            var phone = home.Phones.Add();
                            phone.Type = "Home";
                            phone.Number = number;
                        }
                        record.Save();
                        id = record.ID;
                    }
                    using (var record = new Record(host.Session, id))
                    {
                        var phones = record.Addresses.Primary.Phones;
                        Assert.Equal(new[] { "555-0001", "555-0002" }, phones.Select(p => p.Number));
                        // Index 1 is the first phone added, so removing it leaves only the second
                        // number.
                        phones.Remove(phones[1]);
                        record.Save();
                    }
                    using (var formatter = new FieldFormatter(host.Session))
                    {
                        // The removal is checked through ViewRecord, a separate loading path,
                        // rather than through Record again.
                        Assert.Equal(new[] { "555-0002" }, ViewRecord.LoadRecord(host.Session, id, formatter).Phones.Select(p => p.Number));
                    }
                }
                finally
                {
                    // The cache is reset again in finally so the lowered version does not carry
                    // into later tests, even when an assertion fails.
                    DataObjectTests.ResetVersionCache();
                }
            }
        }

        [Fact]
        public void OrganizationRecordIsSavedAndLoaded()
        {
            using (var host = new TestHost())
            {
                int id;
                using (var record = new Record(host.Session))
                {
                    record.SetAsOrganization();
                    record.OrganizationName = "Initech";
                    record.Save();
                    id = record.ID;
                }
                // Reloading shows that the record kept its organization type and name.
                using (var record = new Record(host.Session, id, true))
                {
                    Assert.True(record.IsOrganization);
                    Assert.Equal("Initech", record.OrganizationName);
                    // The name lookup is given a lower-case name, so it is expected to ignore
                    // case.
                    Assert.Equal(id, SQLHelper.GetOrganizationFromName(host.Session, "initech"));
                }
            }
        }

        [Fact]
        public void ConstituentSearchReturnsTheSelectedRecordOrNothing()
        {
            using (var host = new TestHost())
            {
                // With no selection set in the shell, the search returns 0; once a selection is
                // set, that ID is returned.
                Assert.Equal(0, Record.ShowConstituentSearch(host.Session));
                host.Shell.SearchSelection = 4;
                Assert.Equal(4, Record.ShowConstituentSearch(host.Session));
            }
        }
    }
}
