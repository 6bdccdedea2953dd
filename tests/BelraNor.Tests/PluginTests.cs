using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelraNor.RE7DataObjects;
using BelraNor.Settings;
using BelraNor.Settings.Revisions;
using BelraNor.Shell.ReviewChanges;
using clBLL.nSync;
using clBLL.nUserManagement;
using Xunit;

namespace BelraNor.Tests
{
    // The plug-in's core as the host and its pages use it.
    public class PluginTests
    {
        [Fact]
        public void HostSeesTheProductAndOnlySupervisorsMayUseIt()
        {
            using (var supervisor = new PluginHost())
            {
                // ValidForSystem is true for the Supervisor user and false for the Clerk checked
                // below.
                Assert.True(supervisor.Plugin.ValidForSystem());
                Assert.Equal("BelraNor", supervisor.Plugin.ProductName);
                // DocumentName and HeaderImage are file paths, and the files must exist next to
                // the test output.
                Assert.True(File.Exists(supervisor.Plugin.DocumentName));
                Assert.Equal("wp_plugin_icon.png", Path.GetFileName(supervisor.Plugin.HeaderImage));
                Assert.True(File.Exists(supervisor.Plugin.HeaderImage));
            }
            using (var clerk = new PluginHost("Clerk"))
            {
                Assert.False(clerk.Plugin.ValidForSystem());
            }
        }

        [Fact]
        public void SecondUserIsRefusedTheLockUntilThePluginClosesDown()
        {
            using (var plugin = new PluginHost())
            using (var clerk = plugin.Host.OtherShell("Clerk"))
            using (var clerkLock = new LockManager(clerk.SessionContext))
            {
                // The lock handle is stored in the static LockHandle; a positive value means the
                // lock was granted.
                PluginMain.LockHandle = new LockManager(PluginMain.SessionContext).CreateLock();
                Assert.True(PluginMain.LockHandle > 0);
                // While the lock is held, a second session's CreateLock returns 0. GetLockUserInfo
                // then names the holder as "user on machine".
                Assert.Equal(0, clerkLock.CreateLock());
                Assert.Equal("Supervisor on " + Environment.MachineName, clerkLock.GetLockUserInfo());

                // Closing down releases the lock and resets LockHandle to 0, which lets the other
                // session take it.
                plugin.Plugin.OnCloseDown();
                Assert.Equal(0, PluginMain.LockHandle);
                Assert.True(clerkLock.CreateLock() > 0);
            }
        }

        [Fact]
        public void SettingsAreSavedAndReadBackWithThePasswordEncrypted()
        {
            using (var plugin = new PluginHost())
            {
                var session = PluginMain.SessionContext;
                plugin.Connect("Secret-Word-7");
                PluginMain.ConnectionSettings.ConfigurationStage = ConfigurationStage.Matching;
                // A non-zero offset of -4 hours is used so the read-back can show that the offset
                // survives unchanged.
                PluginMain.ConnectionSettings.LastSyncDate = new DateTimeOffset(2026, 5, 4, 3, 2, 1, TimeSpan.FromHours(-4));
                PluginMain.ConnectionSettings.Save(session);
                PluginMain.RoleSettings.Teacher = false;
                PluginMain.RoleSettings.Save(session);
                PluginMain.AddressSettings.PhoneTypeExclusions.Add(25);
                PluginMain.AddressSettings.Save(session);
                PluginMain.DataScrubbingSettings.TitleAbbreviations = new List<AbbreviationEntry> { new AbbreviationEntry { Equivalent = "Doctor", Abbreviation = "Dr." } };
                PluginMain.DataScrubbingSettings.CleanupTitleAbbreviations = true;
                PluginMain.DataScrubbingSettings.Save(session);
                // After the cache is cleared, the scrubbing settings are loaded and saved again
                // without their abbreviation list being touched. The assertions below show the
                // list still holds its entry after that second save.
                PluginMain.ClearSettingCache();
                // Saved again without its lists being read.
                PluginMain.DataScrubbingSettings.CleanupCapitalization = true;
                PluginMain.DataScrubbingSettings.Save(session);
                PluginMain.StudentSettings.ConstituentTimingMode = ConstituentTimingMode.GraduationOrLeaving;
                PluginMain.StudentSettings.Save(session);
                PluginMain.ParentSettings.ConstituentGenderMode = ConstituentGenderMode.Female;
                PluginMain.ParentSettings.Save(session);
                PluginMain.EmployeeSettings.UpdateConstituentCodeTimingMode = DateMethod.LastDayOfAcademicYear;
                PluginMain.EmployeeSettings.Save(session);

                // The stored stream holds only the encrypted element, never the plain password.
                Assert.DoesNotContain("Secret-Word-7", plugin.Stream("ConnectionSettings"));
                Assert.Contains("<TorbeRaPasswordEncrypted>", plugin.Stream("ConnectionSettings"));
                // The cache is cleared so every assertion below reads the saved streams.
                PluginMain.ClearSettingCache();

                var connection = PluginMain.ConnectionSettings;
                Assert.Equal(new[] { "https://school.example/", "sync.plugin", "Secret-Word-7" }, new[] { connection.TorbeRaURLAsString, connection.TorbeRaUserName, connection.TorbeRaPasswordDecrypted });
                Assert.Equal(ConfigurationStage.Matching, connection.ConfigurationStage);
                // Read on a machine ahead of UTC.
                string zone = Environment.GetEnvironmentVariable("TZ");
                // TZ is switched to a zone ahead of UTC, and TimeZoneInfo's cache is cleared so
                // the local zone is read again. LastSyncDate must still come back with its -4 hour
                // offset. The finally block restores TZ even if the assertion fails.
                Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
                TimeZoneInfo.ClearCachedData();
                try
                {
                    Assert.Equal(new DateTimeOffset(2026, 5, 4, 3, 2, 1, TimeSpan.FromHours(-4)), connection.LastSyncDate);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TZ", zone);
                    TimeZoneInfo.ClearCachedData();
                }
                Assert.False(PluginMain.RoleSettings.Teacher);
                // Coach was never set, so this is its default value.
                Assert.True(PluginMain.RoleSettings.Coach);
                Assert.Equal(new[] { 25 }, PluginMain.AddressSettings.PhoneTypeExclusions);
                Assert.True(PluginMain.DataScrubbingSettings.CleanupCapitalization);
                Assert.True(PluginMain.DataScrubbingSettings.CleanupTitleAbbreviations);
                Assert.Equal("Dr.", PluginMain.DataScrubbingSettings.TitleAbbreviations.Single().Abbreviation);
                Assert.Equal(ConstituentTimingMode.GraduationOrLeaving, PluginMain.StudentSettings.ConstituentTimingMode);
                Assert.Equal(ConstituentGenderMode.Female, PluginMain.ParentSettings.ConstituentGenderMode);
                Assert.Equal(DateMethod.LastDayOfAcademicYear, PluginMain.EmployeeSettings.UpdateConstituentCodeTimingMode);
            }
        }

        [Fact]
        public void OlderAddressSettingsWithPhoneTypeNamesAreReadAsIds()
        {
            using (var plugin = new PluginHost())
            {
                // The stream is written directly in the older form, which lists phone types by
                // name. Only "Pager" resolves, to id 32. "Beeper" matches no entry and is dropped.
                plugin.Host.Scalar("INSERT INTO TEXTSTREAMS VALUES (@p0, @p1)", @"\Eltelix\System\TorbeRaPlugin\AddressSettings",
                    "<AddressSettings><PhoneTypeExclusions><Item>Pager</Item><Item>Beeper</Item></PhoneTypeExclusions></AddressSettings>");
                Assert.Equal(new[] { 32 }, PluginMain.AddressSettings.PhoneTypeExclusions);
                Assert.True(PluginMain.AddressSettings.IsExcludedPhoneType(PluginMain.SessionContext, "Pager"));
            }
        }

        [Fact]
        public void RevisionsRunOnceEachUpToTheLatest()
        {
            // The server starts with legacy business processing on. The revisions are expected to
            // turn it off, which the gateway call below checks.
            using (var server = StandInServer.School(data => data["UseLegacyBusinessProcessing"] = true))
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                var settings = PluginMain.ConnectionSettings;
                settings.ConfigurationStage = ConfigurationStage.Matching;
                settings.LastSyncDate = new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero);
                settings.Save(PluginMain.SessionContext);
                // An older History stream with one change set is written directly. The revisions
                // move it into ChangeSetIndex and a ChangeSet stream keyed by its ID. The change
                // date is taken from the D element.
                plugin.Host.Scalar("INSERT INTO TEXTSTREAMS VALUES (@p0, @p1)", @"\Eltelix\System\TorbeRaPlugin\History",
                    "<History><PreviousChangeSets><ChangeSet><Changes><Update ID=\"1\" N=\"John Smith\" What=\"Nickname\" From=\"Jack\" To=\"Johnny\"><D>2025-03-01</D></Update></Changes></ChangeSet></PreviousChangeSets></History>");

                RevisionRunner.RunRevisions(PluginMain.SessionContext);

                PluginMain.ClearSettingCache();
                settings = PluginMain.ConnectionSettings;
                // The run ends at revision 25. It moves the stage to SentBackToSettings and copies
                // LastSyncDate into LastLinkCreationDate.
                Assert.Equal(25, settings.RevisionNumber);
                Assert.Equal(ConfigurationStage.SentBackToSettings, settings.ConfigurationStage);
                Assert.Equal(settings.LastSyncDate, settings.LastLinkCreationDate);
                Assert.False(new TorbeRaGateway("sync.plugin", "Harbor-Lights-42", null).GetBusinessProcessingOption());
                var changeSet = Assert.Single(PluginMain.ChangeSetIndex.ChangeSets);
                Assert.Equal(new DateTime(2025, 3, 1), changeSet.ChangeDate);
                var update = Assert.Single(RE7Streamable.Load<ChangeSet>(PluginMain.SessionContext, @"ChangeSet\" + changeSet.ID).Changes);
                Assert.Equal(new[] { "Nickname", "Jack", "Johnny" }, new[] { update.WhatChanged, update.ChangedFrom, update.ChangedTo });

                // With the revision number already at 25, a second run performs nothing. The stage
                // set back by hand therefore stays Matching.
                settings.ConfigurationStage = ConfigurationStage.Matching;
                RevisionRunner.RunRevisions(PluginMain.SessionContext);
                Assert.Equal(ConfigurationStage.Matching, settings.ConfigurationStage);
            }
        }

        [Fact]
        public void ConnectionCheckTellsReadyWrongLoginAndIntegrationState()
        {
            using (var plugin = new PluginHost())
            {
                // Every server uses the same port, so each using block ends, and kills its server,
                // before the next one starts.
                using (StandInServer.School())
                {
                    Assert.Equal(TorbeRaGateway.ConnectionStatus.Ready, new TorbeRaGateway("sync.plugin", "Harbor-Lights-42", null).ValidateConnection());
                    // A wrong password is reported as NoLoginContext, not as a failed connection.
                    Assert.Equal(TorbeRaGateway.ConnectionStatus.NoLoginContext, new TorbeRaGateway("sync.plugin", "wrong", null).ValidateConnection());
                }
                // A password with a non-ASCII character must reach the server intact for the login
                // to succeed.
                using (StandInServer.School(data => data["Login"]["Password"] = "Hafenlichter-Straße-42"))
                {
                    Assert.Equal(TorbeRaGateway.ConnectionStatus.Ready, new TorbeRaGateway("sync.plugin", "Hafenlichter-Straße-42", null).ValidateConnection());
                }
                using (StandInServer.School(data => data["Integration"]["enabled"] = false))
                {
                    Assert.Equal(TorbeRaGateway.ConnectionStatus.NotEnabled, new TorbeRaGateway("sync.plugin", "Harbor-Lights-42", null).ValidateConnection());
                }
                // With both flags false, the result is NotInstalled, not NotEnabled, so the
                // installed flag is the one checked first.
                using (StandInServer.School(data => { data["Integration"]["enabled"] = false; data["Integration"]["installed"] = false; }))
                {
                    Assert.Equal(TorbeRaGateway.ConnectionStatus.NotInstalled, new TorbeRaGateway("sync.plugin", "Harbor-Lights-42", null).ValidateConnection());
                }
            }
        }

        [Fact]
        public void UserIsScrubbedAsTheSettingsSay()
        {
            using (var plugin = new PluginHost())
            {
                var settings = PluginMain.DataScrubbingSettings;
                settings.CleanupCapitalization = true;
                settings.CleanupTitleAbbreviations = true;
                settings.CleanupAddressAbbreviations = true;
                // The settings are only changed in memory, not saved, and the scrub still follows
                // them. Worked through: "mary-ann" becomes "Mary-Ann" and "O'BRIEN" becomes
                // "O'Brien". "doctor" becomes "Dr.", while "junior" is left as it is. "12 elm
                // street" becomes "12 Elm St.", "new york" becomes "New York", and
                // "Business/College" is cut to "Business".
                var user = new UserExtendedSync
                {
                    firstname = "mary-ann",
                    lastname = "O'BRIEN",
                    prefix = "doctor",
                    suffix = "junior",
                    AddressList = new List<AddressExtended> { new AddressExtended { address_type = "Business/College", addressline1 = "12 elm street", city = "new york" } },
                };

                DataScrubber.ScrubUser(user);

                Assert.Equal(new[] { "Mary-Ann", "O'Brien", "Dr.", "junior", "12 Elm St.", "New York", "Business" },
                    new[] { user.firstname, user.lastname, user.prefix, user.suffix, user.AddressList[0].addressline1, user.AddressList[0].city, user.AddressList[0].address_type });
            }
        }

        [Fact]
        public void ErrorsAreReportedToTheSchoolPlatform()
        {
            using (var server = StandInServer.School())
            using (var plugin = new PluginHost())
            {
                plugin.Connect();
                // Only the error, which carries an exception, reaches the server. The warning does
                // not, so exactly one line is expected.
                CommonLog.LogEvent("Could not save record 12", new InvalidOperationException("disk full"));
                CommonLog.LogEvent("Just a warning", null, System.Diagnostics.EventLogEntryType.Warning);

                // The report reaches the server's output through a separate process. The pause
                // gives it time to arrive, and the lock guards Output, which the output handler
                // fills on another thread.
                System.Threading.Thread.Sleep(500);
                lock (server.Output)
                {
                    var logged = Assert.Single(server.Output);
                    Assert.Contains("Could not save record 12", logged);
                }
            }
        }
    }
}
