/*
 * Covers restore, vault erase and file issues on sessions from BackedUp, with a plain Session
 * where nothing has been backed up. Each test asks the Brain for an action and waits on the Puppet
 * for the answering message, clearing the Puppet first wherever an earlier message of the same
 * type would match the wait. A restore folder is offered by setting Puppet.NextFolder before
 * SelectRestoreFolder is called. Tests that cancel a running restore or erase first call
 * AddFiles(10), so the job still has files left when the cancel arrives. The folder restored into
 * is created by its test and deleted after the session ends.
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
    /// Restore, vault erase and file issues on a backed-up device, through MainBrain.
    /// </summary>
    public sealed class RestoreTests : ProvisionedDevice
    {
        /// <summary>
        /// Sibling of Data.Folder that receives restored files; it is kept outside the backed-up
        /// folder.
        /// </summary>
        private string Restored => Data.Folder + "-restored";

        /// <summary>
        /// A new context is built on each access.
        /// </summary>
        private static LoggingContext Context => new LoggingContext(true, "[Tests]", "Restore");

        /// <summary>
        /// NextFolder must be set before the call, because the Puppet answers the folder prompt
        /// with whatever it holds at that moment.
        /// </summary>
        private void SelectRestoreFolder(Session session, string folder)
        {
            session.Puppet.NextFolder = folder;
            session.Brain.SelectRestoreFolder();
        }

        [Fact]
        public void Catalog_IsBrowsedAndSearched()
        {
            using (Session session = BackedUp())
            {
                // Looking up Data.Folder lists only its direct children, so sub appears as one
                // entry and c.txt does not.
                session.Brain.InitiateRestorePathLookup($"{{\"path\":\"{Data.Folder}\"}}");
                JObject view = session.Puppet.WaitFor("UPDATE_RESTORE_CURRENT_VIEW");
                // The names are sorted before comparing, so the assertion does not depend on the
                // order in the message.
                Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, view["Children"].Select(c => (string)c["Name"]).OrderBy(n => n));

                // Searching for C.TX finds sub/c.txt, so the search ignores case and matches part
                // of a name.
                session.Brain.InitiateRestorePathSearch("{\"text\":\"C.TX\"}");
                JObject search = session.Puppet.WaitFor("UPDATE_RESTORE_SEARCH_VIEW");
                Assert.Equal("None", (string)search["Error"]);
                Assert.Equal(Data.Folder + "/sub/c.txt", (string)search["Results"].Single()["Path"]);
                session.Puppet.Clear();
                // A search with no text answers UnableToLoad rather than an empty result list.
                session.Brain.InitiateRestorePathSearch("{\"text\":\"\"}");
                Assert.Equal("UnableToLoad", (string)session.Puppet.WaitFor("UPDATE_RESTORE_SEARCH_VIEW")["Error"]);
            }
        }

        [Fact]
        public void Restorability_NeedsFilesInAnOnlineVault()
        {
            // A fresh session without a backup answers NotRestorable, while the session from
            // BackedUp answers Restorable.
            using (Session session = new Session())
            {
                session.Brain.InitiateConfirmRestorability();
                Assert.Equal("NotRestorable", (string)session.Puppet.WaitFor("CONFIRM_RESTORABILITY")["Result"]);
            }
            using (Session session = BackedUp())
            {
                session.Brain.InitiateConfirmRestorability();
                Assert.Equal("Restorable", (string)session.Puppet.WaitFor("CONFIRM_RESTORABILITY")["Result"]);
            }
        }

        [Fact]
        public void Restore_CopiesTheChosenFilesIntoTheChosenFolder()
        {
            // The target is created before it is offered as the restore folder.
            Directory.CreateDirectory(Restored);
            using (Session session = BackedUp())
            {
                SelectRestoreFolder(session, Restored);
                Assert.Equal("FolderSelected", (string)session.Puppet.WaitFor("SET_SELECT_RESTORE_FOLDER_RESULT")["Result"]);
                // The items are the sub folder and a.txt; sub holds one file, c.txt, so the job
                // counts 2 files.
                session.Brain.CreateRestoreJob($"{{\"items\":[\"{Data.Folder}/sub\",\"{Data.Folder}/a.txt\"]}}");
                // The predicate skips confirmations until one answers AllGood.
                Assert.Equal(2, (int)session.Puppet.WaitFor("SET_RESTORE_JOB_CONFIRMATION", p => (string)p["Result"] == "AllGood")["Submission"]["TotalFiles"]);
                session.Brain.StartRestore("{}");

                Assert.Equal("Completed", (string)session.Puppet.WaitFor("SET_LAST_RESTORE_RESULT")["Job"]["JobState"]);
                session.Puppet.WaitFor("UPDATE_RESTORE_DOWNLOAD_STATUS", p => (string)p["State"] == "DoneDownloading");
                // Target paths keep the layout below Data.Folder, so sub/c.txt lands at
                // Restored/sub/c.txt.
                session.Puppet.WaitFor("UPDATE_CURRENT_RESTORE_FILE_DETAILS", p => (string)p["File"]["TargetPath"] == Restored + "/sub/c.txt");
                session.Puppet.WaitFor("UPDATE_RESTORE_JOB_DETAILS", p => (string)p["Job"]["JobState"] == "Running");
                session.Puppet.WaitFor("UPDATE_RECENT_ACTIVITY", p => p["Activities"].Any(a => (string)a["ActivityType"] == "Restore"));
                Assert.Equal("alpha", File.ReadAllText(Restored + "/a.txt"));
                Assert.Equal("charlie", File.ReadAllText(Restored + "/sub/c.txt"));
            }
            // This runs only after the session has been disposed.
            Directory.Delete(Restored, true);
        }

        [Fact]
        public void Restore_JobsAreCancelledBeforeAndWhileTheyRun()
        {
            // The extra files give the restore enough work that FilesProcessed can be checked
            // against TotalFiles after a cancel.
            AddFiles(10);
            using (Session session = BackedUp())
            {
                session.Brain.CreateRestoreJob("{}");
                session.Puppet.WaitFor("SET_RESTORE_JOB_CONFIRMATION");
                // Cancelling at the confirmation step yields a Cancelled job with 0 files
                // processed.
                session.Brain.CancelRestoreSubmission();
                Assert.Equal(0, (int)session.Puppet.WaitFor("SET_LAST_RESTORE_RESULT", p => (string)p["Job"]["JobState"] == "Cancelled")["Job"]["FilesProcessed"]);
                // The cancelled result is cleared, so the second wait below matches only the new
                // job.
                session.Puppet.Clear();

                session.Brain.CreateRestoreJob("{}");
                session.Puppet.WaitFor("SET_RESTORE_JOB_CONFIRMATION");
                session.Brain.StartRestore("{}");
                // The cancel is sent only once the job reports Running, so it meets a job in
                // progress.
                session.Puppet.WaitFor("UPDATE_RESTORE_JOB_DETAILS", p => (string)p["Job"]["JobState"] == "Running");
                session.Brain.CancelRestoreJob();
                JObject job = (JObject)session.Puppet.WaitFor("SET_LAST_RESTORE_RESULT", p => (string)p["Job"]["JobState"] == "Cancelled")["Job"];
                // A job cancelled midway must stop before processing all of its files.
                Assert.True((int)job["FilesProcessed"] < (int)job["TotalFiles"]);
            }
        }

        [Fact]
        public void RestoreFolder_IsKeptOnlyWhenTheServiceCanWriteThere()
        {
            using (Session session = new Session())
            {
                // /proc/sys is refused with Error.
                SelectRestoreFolder(session, "/proc/sys");
                Assert.Equal("Error", (string)session.Puppet.WaitFor("SET_SELECT_RESTORE_FOLDER_RESULT")["Result"]);
                session.Puppet.Clear();
                // Calling the selection callback with null for both values is answered as
                // Cancelled.
                session.Brain.OnRestoreLocationSelected(Context, null, null);
                Assert.Equal("Cancelled", (string)session.Puppet.WaitFor("SET_SELECT_RESTORE_FOLDER_RESULT")["Result"]);
            }
        }

        [Fact]
        public void FileIssues_AreRetriedAndIgnored()
        {
            // A symbolic link to a file that does not exist adds a second issue beside the
            // broken.txt one.
            File.CreateSymbolicLink(Data.Folder + "/gone.txt", Data.Folder + "/nowhere.txt");
            using (Session session = BackedUp())
            {
                session.Brain.InitiateFileIssuesLookup("{}");
                // The lookup is waited on until both issues are listed.
                JArray issues = (JArray)session.Puppet.WaitFor("UPDATE_FILE_ISSUES", p => p["Issues"].Count() == 2)["Issues"];
                // Id finds an issue's id by the end of its path; Single throws if none or more
                // than one matches.
                string Id(string name) => (string)issues.Single(i => ((string)i["FilePath"]).EndsWith(name))["Id"];

                // The file at Data.Missing is written before the retry of broken.txt; after the
                // retry only the gone.txt issue remains and the catalog counts four files instead
                // of three.
                File.WriteAllText(Data.Missing, "found");
                session.Puppet.Clear();
                session.Brain.ResolveFileIssues($"{{\"action\":\"Retry\",\"ids\":[\"{Id("broken.txt")}\"]}}");
                Assert.EndsWith("gone.txt", (string)session.Puppet.WaitFor("UPDATE_FILE_ISSUES", p => p["Issues"].Count() == 1)["Issues"].Single()["FilePath"]);
                session.Puppet.WaitFor("UPDATE_BACKUP_STATS", p => (long)p["CatalogSummary"]["TotalFiles"] == 4);

                // Ignore removes the last issue even though the link still points nowhere.
                session.Brain.ResolveFileIssues($"{{\"action\":\"Ignore\",\"ids\":[\"{Id("gone.txt")}\"]}}");
                session.Puppet.WaitFor("UPDATE_FILE_ISSUES", p => !p["Issues"].Any());
            }
        }

        [Fact]
        public void VaultErase_EmptiesTheVaultAndCanBeCancelled()
        {
            AddFiles(10);
            using (Session session = BackedUp())
            {
                // Erase clears the Puppet, asks for an erase and takes the job id from the
                // JobSubmitted answer; the status wait then matches that job id, so a status from
                // an earlier erase cannot end it.
                JObject Erase(string request, Func<JObject, bool> until)
                {
                    session.Puppet.Clear();
                    session.Brain.InitiateVaultErase(request);
                    string jobId = (string)session.Puppet.WaitFor("SET_START_VAULT_ERASE_RESULT", p => (string)p["Result"] == "JobSubmitted")["JobId"];
                    return session.Puppet.WaitFor("UPDATE_VAULT_ERASE_STATUS", p => (string)p["Information"]["JobId"] == jobId && until((JObject)p["Information"]));
                }

                // Erasing sub removes its single file, c.txt.
                Assert.Equal(1, (int)Erase($"{{\"items\":[\"{Data.Folder}/sub\"]}}", i => (string)i["State"] == "Completed")["Information"]["FilesErased"]);
                // The full erase is waited on until it is Processing, so the cancel below meets a
                // running job.
                Erase("{}", i => (string)i["State"] == "Processing");
                session.Brain.CancelVaultErase();
                // A cancelled erase reports Completed, with fewer files erased than its total.
                JObject cancelled = (JObject)session.Puppet.WaitFor("UPDATE_VAULT_ERASE_STATUS", p => (string)p["Information"]["State"] == "Completed")["Information"];
                Assert.True((int)cancelled["FilesErased"] < (int)cancelled["TotalFiles"]);
                // A last full erase runs to Completed, after which the stats show 0 files, the
                // vault holds no files and restorability falls back to NotRestorable.
                Erase("{}", i => (string)i["State"] == "Completed");

                session.Puppet.WaitFor("UPDATE_BACKUP_STATS", p => (long)p["CatalogSummary"]["TotalFiles"] == 0);
                Assert.Empty(Directory.GetFiles(Path.Combine(Service.Folder, "vault"), "*", SearchOption.AllDirectories));
                session.Brain.InitiateConfirmRestorability();
                Assert.Equal("NotRestorable", (string)session.Puppet.WaitFor("CONFIRM_RESTORABILITY")["Result"]);
            }
        }

        [Fact]
        public void VaultErase_IsRefusedWhileBusyOfflineOrNotAllowed()
        {
            AddFiles(10);
            using (Session session = BackedUp())
            {
                session.Brain.CreateRestoreJob("{}");
                session.Puppet.WaitFor("SET_RESTORE_JOB_CONFIRMATION");
                session.Brain.StartRestore("{}");
                // Either state shows the restore still busy when the erase is asked for, and the
                // erase answers CurrentlyRestoring.
                session.Puppet.WaitFor("UPDATE_RESTORE_DOWNLOAD_STATUS", p => (string)p["State"] == "PreparingFiles" || (string)p["State"] == "DownloadingBlocks");
                session.Brain.InitiateVaultErase("{}");
                Assert.Equal("CurrentlyRestoring", (string)session.Puppet.WaitFor("SET_START_VAULT_ERASE_RESULT")["Result"]);
                // The restore is cancelled and its result awaited, so the next case is not refused
                // for restoring.
                session.Brain.CancelRestoreJob();
                session.Puppet.WaitFor("SET_LAST_RESTORE_RESULT");
                session.Puppet.Clear();

                // A scan started just before the erase makes it answer CatalogSyncing; the scan is
                // then left to finish before the next case.
                session.Brain.StartScan();
                session.Brain.InitiateVaultErase("{}");
                Assert.Equal("CatalogSyncing", (string)session.Puppet.WaitFor("SET_START_VAULT_ERASE_RESULT")["Result"]);
                session.Puppet.WaitFor("UPDATE_SCAN_STATE", p => (string)p["State"] == "Completed");
                session.Puppet.Clear();

                // With the vault folder moved aside, the erase answers VaultIsOffline.
                Directory.Move(Path.Combine(Service.Folder, "vault"), Path.Combine(Service.Folder, "vault-away"));
                session.Brain.InitiateVaultErase("{}");
                Assert.Equal("VaultIsOffline", (string)session.Puppet.WaitFor("SET_START_VAULT_ERASE_RESULT")["Result"]);
                session.Puppet.Clear();

                // AllowVaultErase is turned off here and read back in a new session from the
                // SET_ALLOW_VAULT_ERASE message sent at start.
                session.Brain.SaveSettings("{\"settings\":[{\"Name\":\"AllowVaultErase\",\"RuntimeSetting\":\"false\"}]}");
                session.Puppet.WaitFor("SET_SAVING_SETTINGS_RESULT");
            }
            using (Session session = new Session())
            {
                Assert.False((bool)session.Puppet.WaitFor("SET_ALLOW_VAULT_ERASE")["AllowVaultErase"]);
            }
        }
    }
}
