/*
 * Drives the sync jobs end to end. Each test edits the school platform's JSON data through a
 * callback, opens a PluginHost and connects, then makes the calls the plug-in's pages make. It
 * checks both the host records and the links held on the platform. Records added by the tests get
 * consecutive IDs from the seeded database, and several tests rely on this to point a platform
 * user's vendor_external_id at a record before it exists. IntegrationManager caches downloaded
 * data, so tests call ClearCache after changing anything that shapes the download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;
using BelraNor.Settings;
using BelraNor.Shell.Matching;
using Newtonsoft.Json.Linq;
using Xunit;
using Record = BelraNor.RE7DataObjects.Record;

namespace BelraNor.Tests
{
    // The sync jobs as their pages run them, against the stand-in host and school platform.
    public class SyncTests
    {
        /// <summary>
        /// Finds the user with the given user_id in the Users array so a test can edit it before
        /// the server serves it; First throws if there is no such user.
        /// </summary>
        static JObject User(JObject data, int userId)
        {
            return (JObject)data["Users"].First(u => (int)u["user_id"] == userId);
        }

        /// <summary>
        /// A constituent record as someone entered it before the plug-in was used.
        /// </summary>
        static int AddPerson(string firstName, string lastName, DateTime? birthDate = null)
        {
            // Uses the plug-in's own session, so the record lands in the database the sync jobs
            // read.
            using (var record = new Record(PluginMain.SessionContext))
            {
                record.SetAsIndividual();
                record.FirstName = firstName;
                record.LastName = lastName;
                record.DateOfBirth = birthDate;
                record.IsConstituent = true;
                record.Save();
                return record.ID;
            }
        }

        static TorbeRaGateway Gateway()
        {
            // Each call builds a new gateway with the same fixed sign-in, so tests can query and
            // change links on the platform directly.
            return new TorbeRaGateway("sync.plugin", "Harbor-Lights-42", null);
        }

        static void IncludeAllRoles()
        {
            var roles = PluginMain.RoleSettings;
            // Turns on four role flags and saves them, so that users with those roles fall within
            // the download.
            roles.PastStudents = roles.Alumni = roles.CurrentGrandparents = roles.Teacher = true;
            roles.Save(PluginMain.SessionContext);
        }

        [Fact]
        public void FirstDownloadTakesAllUsersOfTheChosenRolesThenOnlyChangedOnes()
        {
            // User 101 is marked as changed one hour ago, which is after the sync date set below.
            using (StandInServer.School(data => User(data, 101)["AuditDate"] = DateTime.Now.AddHours(-1)))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                // User 103 is put on the unconfirmed list before the first download, and the
                // expected result leaves it out.
                PluginMain.UnconfirmedRecords.RecordList.Add(new UnconfirmedRecord { TorbeRaID = 103 });

                // With no sync date yet, the download takes every user of the chosen roles, here
                // 102 then 101, and stores when links were first created.
                Assert.Equal(new[] { 102, 101 }, IntegrationManager.TorbeRaData.Select(u => u.user_id.Value));
                Assert.NotNull(PluginMain.ConnectionSettings.LastLinkCreationDate);

                PluginMain.ConnectionSettings.LastSyncDate = DateTime.Now.AddDays(-1);
                // TorbeRaData is cached, so clearing it forces a new download under the new sync
                // date; only 101, changed an hour ago against a sync date of yesterday, comes
                // back.
                IntegrationManager.ClearCache();
                Assert.Equal(new[] { 101 }, IntegrationManager.TorbeRaData.Select(u => u.user_id.Value));
            }
        }

        [Fact]
        public void MatchingFindsLinksNameMatchesSeveralCandidatesAndNone()
        {
            // User 101 is linked in advance to RECORDS-5, the import ID that the first record
            // added below receives.
            using (var server = StandInServer.School(data => User(data, 101)["vendor_external_id"] = "RECORDS-5"))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                IncludeAllRoles();
                // The assertion pins the ID, because the link set above depends on it.
                Assert.Equal(5, AddPerson("Emily", "Carter"));
                int daniel = AddPerson("Daniel", "Carter", new DateTime(1978, 6, 2));
                AddPerson("Laura", "Carter");
                AddPerson("Laura", "Carter");

                // With TrustLinkCompletely, the user linked to RECORDS-5 comes back as a quick
                // match on that record.
                var matches = new RecordMatcher(new RecordMatcherOptions { LinkBehavior = RecordMatcherLinkBehavior.TrustLinkCompletely })
                    .FindSummaryMatches(IntegrationManager.TorbeRaData).ToDictionary(m => m.Key.user_id.Value, m => m.Value);

                Assert.True(matches[101].IsQuickMatch);
                Assert.Equal(5, matches[101].Matches.Single().ID);
                Assert.Equal(daniel, matches[102].Matches.Single().ID);
                // Two records with the same name give user 103 two candidates, while user 105
                // matches no record at all.
                Assert.Equal(2, matches[103].Matches.Count);
                Assert.Empty(matches[105].Matches);
            }
        }

        /// <summary>
        /// What the matching page does: load the matches, confirm every group as it stands, and
        /// process the confirmed matches.
        /// </summary>
        static IList<Exception> ConfirmAndProcessAllMatches()
        {
            // Links count only as a hint here, so linked users go through the same confirmation as
            // the others.
            var model = new MatchRecordsViewModel();
            model.Load(new RecordMatcher(new RecordMatcherOptions { LinkBehavior = RecordMatcherLinkBehavior.TreatLinkAsAHint }));
            // ConfirmAllMatches is called after selecting each pair of count type and grouping
            // mode, so the groups shown under every list get confirmed.
            foreach (MatchCountType countType in Enum.GetValues(typeof(MatchCountType)))
            {
                foreach (GroupingMode groupingMode in Enum.GetValues(typeof(GroupingMode)))
                {
                    model.SetCurrentMatchList(countType, groupingMode);
                    model.ConfirmAllMatches();
                }
            }
            IntegrationManager.LoadFromConfirmedMatches(model.MatchConfirmations);
            // The tests treat an empty list of exceptions from ProcessRecords as every confirmed
            // match having been processed.
            return IntegrationManager.ProcessRecords(false);
        }

        [Fact]
        public void ConfirmedMatchesBecomeHostRecordsLinkedOnThePlatform()
        {
            // Between school years: no school year on the platform ends today or later.
            using (StandInServer.School(data => data["SchoolYears"] = JArray.Parse("[{ 'end_school_year': '2025-06-13T00:00:00' }]")))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                IncludeAllRoles();
                PluginMain.StudentSettings.StudentGraduates_EndConstituentCodeMethod = DateMethod.LastDayOfAcademicYear;
                PluginMain.StudentSettings.Save(PluginMain.SessionContext);
                int daniel = AddPerson("Daniel", "Carter", new DateTime(1978, 6, 2));

                Assert.Empty(ConfirmAndProcessAllMatches());

                var links = Gateway().GetLinkedUsers().ToDictionary(l => l.ID, l => l.ExternalID);
                // After processing, all five platform users are linked to a host record, whether
                // it was matched or newly created.
                Assert.Equal(new[] { 101, 102, 103, 104, 105 }, links.Keys.OrderBy(k => k));
                Assert.Equal("RECORDS-" + daniel, links[102]);
                using (var record = new Record(PluginMain.SessionContext, daniel))
                {
                    // The existing record matched for user 102 is updated from the platform, which
                    // supplies the middle name.
                    Assert.Equal("James", record.MiddleName);
                }
                // User 101 had no matching record, so the import ID from its link is used to find
                // the record created for it.
                int emma = SQLHelper.GetRecordsIDFromImportID(PluginMain.SessionContext, links[101]);
                using (var record = new Record(PluginMain.SessionContext, emma))
                {
                    Assert.Equal(new[] { "Emma", "Carter" }, new[] { record.FirstName, record.LastName });
                }
            }
        }
    
        [Fact]
        public void ReviewShowsNewAndUpdatedRecordsAndApplyingSavesAChangeSet()
        {
            // Users 101, 102 and 105 are marked as changed an hour ago, after the sync date set
            // below.
            using (StandInServer.School(data =>
            {
                foreach (var id in new[] { 101, 102, 105 })
                {
                    User(data, id)["AuditDate"] = DateTime.Now.AddHours(-1);
                }
                User(data, 102)["vendor_external_id"] = "RECORDS-5";
                User(data, 105)["vendor_external_id"] = "RECORDS-6";
                // User 105 was last synced two days ago and its alumni role changed two hours ago,
                // which places record 6 among the recent alumni.
                User(data, 105)["LastSyncDate"] = DateTime.Now.AddDays(-2);
                User(data, 105)["RoleList"] = JArray.FromObject(new[] { new { base_role_id = (int)BaseRoles.Alumni, role_description = "Alumni", ModifyDate = DateTime.Now.AddHours(-2) } });
            }))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                IncludeAllRoles();
                var settings = PluginMain.ConnectionSettings;
                // Marking setup complete and setting yesterday as the sync date makes the review
                // behave as a later, incremental sync.
                settings.ConfigurationStage = Settings.ConfigurationStage.SetupComplete;
                settings.LastSyncDate = DateTime.Now.AddDays(-1);
                settings.Save(PluginMain.SessionContext);
                // The IDs 5, 6 and 7 are asserted because the links above name RECORDS-5 and
                // RECORDS-6.
                Assert.Equal(5, AddPerson("Daniel", "Carter", new DateTime(1978, 6, 2)));
                Assert.Equal(6, AddPerson("Robert", "Nguyen"));
                // Emma has no link: a record of the same name is not hers until a match is confirmed.
                Assert.Equal(7, AddPerson("Emma", "Carter"));

                var review = new Shell.ReviewChanges.ReviewChangesViewModel();
                review.Load();

                // Only the unlinked user 101 is a new student; the update to record 5 and the
                // alumni entry for record 6 come from linked users.
                Assert.Equal("Emma Carter", Assert.Single(review.StudentsAdded).Name);
                Assert.Contains(review.Updates, u => u.RecordId == 5 && u.ChangedTo == "James");
                Assert.Equal(6, Assert.Single(review.RecentAlumni.Select(u => u.RecordId).Distinct()));

                // Applying with saveSyncDate true also stores a change set and moves LastSyncDate
                // to the present.
                Assert.Empty(IntegrationManager.ProcessRecords(saveSyncDate: true));

                // The settings cache is cleared so the change set index and sync date below are
                // read back from storage.
                PluginMain.ClearSettingCache();
                var changeSet = Assert.Single(PluginMain.ChangeSetIndex.ChangeSets);
                Assert.True(Gateway().ValidateLinks());
                var history = RE7Streamable.Load<Shell.ReviewChanges.ChangeSet>(PluginMain.SessionContext, @"ChangeSet\" + changeSet.ID).Changes;
                Assert.Contains(history, u => u.RecordId == 5 && u.ChangedTo == "James");
                Assert.True(PluginMain.ConnectionSettings.LastSyncDate > DateTime.Now.AddMinutes(-5));
                using (var daniel = new Record(PluginMain.SessionContext, 5))
                {
                    Assert.Equal("James", daniel.MiddleName);
                }
                // The new student gets record 8, the next ID after the three added above, rather
                // than being joined to record 7 of the same name.
                Assert.True(SQLHelper.GetRecordsIDFromImportID(PluginMain.SessionContext, "RECORDS-8") > 0);
            }
        }
    
        [Fact]
        public void RestoredDatabaseIsDetectedAndLinksMadeSinceAreRemovedOrKept()
        {
            using (StandInServer.School(data =>
            {
                // A random change set ID on the platform has no counterpart among the host's
                // change sets, so the links cannot be validated.
                data["LastChangeSetId"] = Guid.NewGuid();
                User(data, 101)["vendor_external_id"] = "RECORDS-1";
            }))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                // The host holds no change sets yet: it was restored from a backup made before the first.
                var gateway = Gateway();
                Assert.False(gateway.ValidateLinks());

                // Links created after this cutoff are treated as made since the backup.
                PluginMain.ConnectionSettings.LastLinkCreationDate = DateTimeOffset.Now.AddMinutes(-10);
                gateway.UpdateRepositoryItems(new List<RepositoryItem> { new RepositoryItem { ObjectType = 6, InternalId = 102, ExternalId = "RECORDS-2" } }, DateTime.Now);
                // DeleteInvalidLinks removes only the link written after the cutoff, 102, and
                // returns its user ID; the link for 101 came with the platform data and stays.
                Assert.Equal(new[] { 102 }, gateway.DeleteInvalidLinks(PluginMain.ConnectionSettings.LastLinkCreationDate));
                Assert.Equal(new[] { 101 }, gateway.GetLinkedUsers().Select(l => l.ID));
                // Saving the host's newest change set ID on the platform makes validation pass
                // again.
                gateway.SaveLastChangeSetId(PluginMain.ChangeSetIndex.ChangeSets.OrderByDescending(r => r.ChangeDate).Select(r => r.ID).FirstOrDefault());
                Assert.True(gateway.ValidateLinks());

                // A change set dated yesterday is added and the newest ID is saved the same way,
                // and validation still passes.
                PluginMain.ChangeSetIndex.ChangeSets.Add(new Shell.ReviewChanges.ChangeSetSummary { ID = Guid.NewGuid(), ChangeDate = DateTime.Now.AddDays(-1) });
                gateway.SaveLastChangeSetId(PluginMain.ChangeSetIndex.ChangeSets.OrderByDescending(r => r.ChangeDate).Select(r => r.ID).FirstOrDefault());
                Assert.True(gateway.ValidateLinks());
            }
        }

        [Fact]
        public void ChangedRolesAndUnlinkedSpousesBecomeCandidatesForMatching()
        {
            using (StandInServer.School(data => User(data, 102)["vendor_external_id"] = "RECORDS-1"))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                var unconfirmed = PluginMain.UnconfirmedRecords;
                // The included role list is captured before and after the roles are switched on,
                // and RolesChanged tells the review to compare the two.
                unconfirmed.OriginalRoleList = PluginMain.RoleSettings.IncludedRoleList;
                IncludeAllRoles();
                var settings = PluginMain.ConnectionSettings;
                settings.ConfigurationStage = Settings.ConfigurationStage.SetupComplete;
                settings.LastSyncDate = DateTime.Now.AddDays(-1);
                unconfirmed.NewRoleList = PluginMain.RoleSettings.IncludedRoleList;
                unconfirmed.RolesChanged = true;

                var review = new Shell.ReviewChanges.ReviewChangesViewModel();
                review.Load();

                // User 102 is linked to record 1, and the review reports a spouse who has no link.
                Assert.True(review.UnlinkedSpouseFound);
                // Users brought into scope by the new roles are queued as unconfirmed instead of
                // processed, and loading the review resets RolesChanged.
                Assert.Equal(new[] { 103, 104, 105 }, PluginMain.UnconfirmedRecords.RecordList.Select(r => r.TorbeRaID).OrderBy(i => i));
                Assert.False(PluginMain.UnconfirmedRecords.RolesChanged);
            }
        }

        [Fact]
        public void AdvancedSettingsUnlinkARecordReprocessLinkedOnesAndClearChangeSets()
        {
            using (StandInServer.School(data =>
            {
                User(data, 102)["vendor_external_id"] = "RECORDS-5";
                User(data, 103)["vendor_external_id"] = "RECORDS-6";
            }))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                // These records get IDs 5 and 6, matching the links set on users 102 and 103.
                AddPerson("Daniel", "Carter");
                AddPerson("Laura", "Carter");

                IntegrationManager.ClearCache();
                // LoadAllLinkedRecords makes the download include every linked user, so all linked
                // records can be processed again.
                IntegrationManager.LoadAllLinkedRecords = true;
                // Each linked user is paired with the host record found through its
                // vendor_external_id, forming the confirmed matches that processing takes.
                var confirmedMatches = IntegrationManager.TorbeRaData.Where(u => !string.IsNullOrEmpty(u.vendor_external_id))
                    .ToDictionary(u => u, u => (int?)IntegrationManager.RecordConstituencies[u.vendor_external_id].ID);
                IntegrationManager.LoadFromConfirmedMatches(confirmedMatches);
                Assert.Empty(IntegrationManager.ProcessRecords(true));
                using (var laura = new Record(PluginMain.SessionContext, 6))
                {
                    // Processing the linked records again fills the maiden name from the platform.
                    Assert.Equal("Mills", laura.MaidenName);
                }
                Assert.NotNull(PluginMain.ConnectionSettings.LastSyncDate);

                // Setting the shell's selection makes ShowConstituentSearch return record 5.
                plugin.Host.Shell.SearchSelection = 5;
                var gateway = Gateway();
                using (var daniel = new Record(PluginMain.SessionContext, Record.ShowConstituentSearch(PluginMain.SessionContext)))
                {
                    // The platform user is found by the record's import ID and unlinked, which
                    // leaves only 103 linked.
                    gateway.UnlinkRecord(gateway.GetUserByVendorExternalId(daniel.ImportID).user_id.Value);
                }
                Assert.Equal(new[] { 103 }, gateway.GetLinkedUsers().Select(l => l.ID));

                var changeSet = Assert.Single(PluginMain.ChangeSetIndex.ChangeSets);
                // Clearing change sets removes their stored content, so loading one by its ID
                // gives null Changes.
                SQLHelper.ClearChangeSets(PluginMain.SessionContext);
                Assert.Null(RE7Streamable.Load<Shell.ReviewChanges.ChangeSet>(PluginMain.SessionContext, @"ChangeSet\" + changeSet.ID).Changes);
            }
        }

        [Fact]
        public void BusinessProcessingOptionIsReadAndSaved()
        {
            // The option is read from the platform when the plug-in connects.
            using (StandInServer.School(data => data["UseLegacyBusinessProcessing"] = true))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                Assert.True(IntegrationManager.UseLegacyBusinessProcessing);

                Gateway().SaveBusinessProcessingOption(false);
                // The cached value is dropped, so the next read fetches the saved option from the
                // platform.
                IntegrationManager.ClearCache();
                Assert.False(IntegrationManager.UseLegacyBusinessProcessing);
            }
        }
    }
}
