/*
 * Drives the main page of a device set up by ProvisionedDevice. Each test opens a Session, asks
 * its Brain for something, then waits on its Puppet for a message type, optionally matched by a
 * predicate over the JSON payload, and asserts on fields of that payload. Puppet.Clear comes
 * before a request whose answer has the same type as an earlier message, so that earlier message
 * cannot satisfy the next wait. Sessions opened one after another in a test see the same device
 * state, so a setting saved in one session is read back in the next.
 */
using System;
using System.IO;
using System.Linq;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    /// <summary>
    /// The main page's jobs on a provisioned device, through MainBrain as the start joins it.
    /// </summary>
    public sealed class MainPageTests : ProvisionedDevice
    {
        /// <summary>
        /// Saving in a first session and reading in a second shows that the setting outlives the
        /// session that saved it.
        /// </summary>
        [Fact]
        public void Status_ReachesThePageAtStartAndConfigFollowsTheUserSettings()
        {
            using (Session session = new Session())
            {
                // Settings travel as a list of Name and RuntimeSetting pairs, with the value
                // written as a string.
                session.Brain.SaveSettings("{\"settings\":[{\"Name\":\"IsCentrallyManagedDevice\",\"RuntimeSetting\":\"true\"}]}");
                // Waiting for the save result before the session is disposed lets the second
                // session start only after the save has answered.
                session.Puppet.WaitFor("SET_SAVING_SETTINGS_RESULT");
            }
            using (Session session = new Session())
            {
                // No request is made here: every one of these types must reach the page at start
                // on its own.
                foreach (string type in new[] { "HOME_UPDATE_STATE", "UPDATE_BACKUP_STATS", "SET_CURRENT_ACTIVITY", "UPDATE_RECENT_ACTIVITY", "SET_PROTECT_SET", "SET_DEVICE_PROVISION", "SET_ALLOW_VAULT_ERASE", "SET_ALERTS_STATE" })
                {
                    session.Puppet.WaitFor(type);
                }
                // No backup has run on this device yet, and the home state reports NotProtected.
                Assert.Equal("NotProtected", (string)session.Puppet.WaitFor("HOME_UPDATE_STATE")["ProtectionState"]);
                // UPDATE_CONFIG is waited for only after asking, and it carries the value saved by
                // the first session.
                session.Brain.RequestToUpdateConfig();
                Assert.True((bool)session.Puppet.WaitFor("UPDATE_CONFIG")["IsCentrallyManagedDevice"]);
            }
        }

        [Fact]
        public void ProtectSet_CategoriesAreAddedChangedAndDeleted()
        {
            using (Session session = new Session())
            {
                session.Brain.UpdateCategory(Data.Category);
                // The save result is checked first; the predicate then skips protect sets until
                // the first category has two folders, the second of them an exclusion.
                Assert.True((bool)session.Puppet.WaitFor("SET_POLICY_SAVE_RESULT")["Success"]);
                JObject set = session.Puppet.WaitFor("SET_PROTECT_SET", p => p["Categories"][0]["Folders"].Count() == 2);
                Assert.Equal("Exclusion", (string)set["Categories"][0]["Folders"][1]["Type"]);

                // Without this, the wait below could match the protect set already received.
                session.Puppet.Clear();
                // Photos is a new category with one inclusion folder, sub, so the set grows to two
                // categories.
                session.Brain.UpdateCategory("{\"name\":\"Photos\",\"folders\":[{\"path\":\"" + Data.Folder + "/sub\",\"type\":\"Inclusion\"}]}");
                session.Puppet.WaitFor("SET_PROTECT_SET", p => p["Categories"].Count() == 2);
                session.Puppet.Clear();
                session.Brain.DeleteCategory("{\"name\":\"All Files\"}");
                // Deleting All Files leaves only Photos, which shows that the category from
                // Data.Category is the one named All Files.
                Assert.Equal("Photos", (string)session.Puppet.WaitFor("SET_PROTECT_SET", p => p["Categories"].Count() == 1)["Categories"][0]["Name"]);
            }
        }

        [Fact]
        public void BackUpNow_CopiesTheProtectedFilesIntoTheVault()
        {
            // BackedUp gives a session whose forced scan, processing and stats messages are
            // followed here before the vault on disk is checked.
            using (Session session = BackedUp())
            {
                session.Puppet.WaitFor("COMPLETE_FORCED_SCAN");
                session.Puppet.WaitFor("UPDATE_SCAN_STATE", p => (string)p["State"] == "Completed");
                session.Puppet.WaitFor("UPDATE_PROCESSING_INFO", p => (string)p["CurrentFile"]["FilePath"] == Path.Combine(Data.Folder, "a.txt"));
                // Three files are counted: a.txt, b.txt and sub/c.txt.
                JObject stats = session.Puppet.WaitFor("UPDATE_BACKUP_STATS", p => (long)p["CatalogSummary"]["TotalFiles"] == 3);
                // 5 + 11 + 7 = 23 bytes; the 5 and 7 match "alpha" and "charlie" read back from
                // a.txt and c.txt.
                Assert.Equal(5 + 11 + 7, (long)stats["CatalogSummary"]["TotalBytes"]);
                // A last backup time within the last minute ties the home state to this run rather
                // than to an earlier one.
                session.Puppet.WaitFor("HOME_UPDATE_STATE", p => (DateTime)p["LastBackupTimeUtc"] > DateTime.UtcNow.AddMinutes(-1));
                // The vault mirrors the source path under Service.Folder/vault; the leading slash
                // is trimmed because Path.Combine drops every earlier part when a later one is
                // rooted.
                Assert.Equal("charlie", File.ReadAllText(Path.Combine(Service.Folder, "vault", Data.Folder.TrimStart('/'), "sub", "c.txt")));
                // Files under skip must not be copied into the vault.
                Assert.False(File.Exists(Path.Combine(Service.Folder, "vault", Data.Folder.TrimStart('/'), "skip", "x.txt")));
            }
        }

        [Fact]
        public void RecentActivity_ListsTheFilesOfABackup()
        {
            using (Session session = BackedUp())
            {
                // The id of the first listed activity is sent back to ask for its details.
                string id = (string)session.Puppet.WaitFor("UPDATE_RECENT_ACTIVITY", p => p["Activities"].Any())["Activities"][0]["Id"];
                // The doubled braces in the interpolated string produce a literal JSON object
                // holding only the id.
                session.Brain.GetRecentActivityDetails($"{{\"id\":\"{id}\"}}");
                JObject details = session.Puppet.WaitFor("UPDATE_RECENT_ACTIVITY_DETAILS");
                Assert.Equal("ProcessingSet", (string)details["Type"]);
                // The details are a ProcessingSet that lists the same three files as the backup
                // stats.
                Assert.Equal(3, details["Files"].Count());
            }
        }

        [Fact]
        public void Alerts_ShowTheUnreadableFileAndRunTheirCommands()
        {
            using (Session session = BackedUp())
            {
                // The predicate waits for an alerts state that holds the file issues alert,
                // because earlier alert states may not have it.
                JObject alerts = session.Puppet.WaitFor("SET_ALERTS_STATE", p => p["Alerts"].Any(a => (string)a["Key"] == "Alert_FileIssues"));
                Assert.Equal("ViewFilesWithIssues", (string)alerts["Alerts"].First(a => (string)a["Key"] == "Alert_FileIssues")["Command"]);

                session.Brain.ExecuteAlertCommand("{\"command\":\"ViewFilesWithIssues\"}");
                // Running the alert's own command answers with the file issues, and Data.Broken
                // must be the only one.
                Assert.Equal(Data.Broken, (string)session.Puppet.WaitFor("UPDATE_FILE_ISSUES")["Issues"].Single()["FilePath"]);
                session.Brain.ExecuteAlertCommand("{\"command\":\"Url\",\"url\":\"https://mgmt.example/console\"}");
                session.Brain.ExecuteAlertCommand("{\"command\":\"UpdateClient\"}");
                session.Brain.ExecuteAlertCommand("{\"command\":\"InitializeARE\"}");
                // Puppet.Calls must hold exactly these two entries in this order: the Url command
                // appears as OpenSupport with its address, UpdateClient by name, and InitializeARE
                // adds no entry.
                Assert.Equal(new[] { "OpenSupport https://mgmt.example/console", "UpdateClient" }, session.Puppet.Calls);
            }
        }

        [Fact]
        public void Settings_AreShownSavedAndTheProxyChecked()
        {
            using (Session session = new Session())
            {
                // AllowVaultErase starts as the string "true", and no proxy is set yet.
                session.Brain.GetSettings();
                Assert.Equal("true", (string)session.Puppet.WaitFor("SET_SETTINGS_AND_DEFAULTS")["Settings"].Single(s => (string)s["Name"] == "AllowVaultErase")["RuntimeSetting"]);
                // The proxy is present as a JSON null, not absent, so Type is checked rather than
                // the value.
                Assert.Equal(JTokenType.Null, session.Puppet.WaitFor("SET_PROXY_SETTINGS")["Proxy"].Type);

                // A single save can carry both settings and a proxy, and each part gets its own
                // result message.
                session.Brain.SaveSettings("{\"settings\":[{\"Name\":\"AllowVaultErase\",\"RuntimeSetting\":\"false\"}],\"proxy\":{\"server\":\"proxy.example:3128\"}}");
                Assert.True((bool)session.Puppet.WaitFor("SET_SAVING_SETTINGS_RESULT")["Success"]);
                Assert.Equal("Success", (string)session.Puppet.WaitFor("SET_SAVE_PROXY_SETTINGS_RESULT")["Result"]);
                session.Puppet.Clear();
                // A server with a space and a non-numeric port answers CantParseServer.
                session.Brain.SaveSettings("{\"proxy\":{\"server\":\"proxy example:x\"}}");
                Assert.Equal("CantParseServer", (string)session.Puppet.WaitFor("SET_SAVE_PROXY_SETTINGS_RESULT")["Result"]);

                session.Brain.GetSettings();
                Assert.Equal("false", (string)session.Puppet.WaitFor("SET_SETTINGS_AND_DEFAULTS")["Settings"].Single(s => (string)s["Name"] == "AllowVaultErase")["RuntimeSetting"]);
                // The port comes from the host:port server string of the first save, 3128, so the
                // refused second save did not replace it.
                Assert.Equal(3128, (int)session.Puppet.WaitFor("SET_PROXY_SETTINGS")["Proxy"]["Port"]);
            }
        }

        [Fact]
        public void AboutAndHelp_ShowTheProvisioningAndOpenTheHelpOfTheActivationServer()
        {
            using (Session session = new Session())
            {
                session.Brain.OpenAboutModal();
                // The about modal reports the activation address that ProvisionedDevice used.
                Assert.Equal("https://mgmt.example", (string)session.Puppet.WaitFor("OPEN_ABOUT_MODAL")["Provisioning"]["LastActivationUrl"]);
                session.Brain.OpenSupport();
                session.Brain.VisitWebsite();
                // OpenSupport builds its address from that activation address plus the help path
                // for en-US, while VisitWebsite is recorded by name with no address.
                Assert.Equal(new[] { "OpenSupport https://mgmt.example/help/en-US/", "VisitWebsiteLink" }, session.Puppet.Calls);
            }
        }

        [Fact]
        public void FolderSelection_EachVerdictOfTheBrainAndTheRules()
        {
            using (Session session = new Session())
            {
                session.Brain.UpdateCategory(Data.Category);
                session.Puppet.WaitFor("SET_POLICY_SAVE_RESULT");
                // Each pair is a selected folder and the error key that must come back for the All
                // Files category: the root, null, a folder that does not exist, a path under /proc
                // and the skip folder.
                var verdicts = new[]
                {
                    ("/", "ProtectTask_EditRuleDiag_LocationValidation_CannotSelectDrive"),
                    (null, "ProtectTask_EditRuleDiag_UnableToValidateLocation"),
                    (Data.Folder + "/none", "ProtectTask_EditRuleDiag_LocationValidation_IllegalPath"),
                    ("/proc/self", "ProtectTask_EditRuleDiag_LocationValidation_DriveDoesNotSupport"),
                    (Data.Folder + "/skip", "ProtectTask_EditRuleDiag_LocationValidation_CanNotProtect")
                };
                foreach (var (folder, error) in verdicts)
                {
                    // Clearing each round makes every wait see only the answer to its own folder.
                    session.Puppet.Clear();
                    // OnFolderSelected is called directly with the folder, so no picker is
                    // involved in these cases.
                    session.Brain.OnFolderSelected(new LoggingContext(true, "[Tests]", "Folder"), folder, "All Files");
                    Assert.Equal(error, (string)session.Puppet.WaitFor("SELECT_FOLDER_ERROR")["Error"]);
                }
                // SelectFolder goes through the Puppet, which answers with NextFolder; an accepted
                // folder comes back as SELECT_FOLDER instead of an error.
                session.Puppet.NextFolder = Data.Folder + "/sub";
                session.Brain.SelectFolder("All Files");
                Assert.Equal(Data.Folder + "/sub", (string)session.Puppet.WaitFor("SELECT_FOLDER")["Folder"]);
            }
        }
    }
}
