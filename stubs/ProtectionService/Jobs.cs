// Stand-in for the protection service: the scan into the vault, restore and vault-erase jobs, and the activities they leave.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;

namespace ProtectionService
{
    public partial class ProtectionServiceHost
    {
        /// <summary>
        /// A scan, or a restore or vault erase with its files (TargetPath set for a restore).
        /// </summary>
        private class Job
        {
            public readonly Guid Id = Guid.NewGuid();
            public ActivityType Type;
            public readonly List<RestoreFileProcessingInformation> Files = new List<RestoreFileProcessingInformation>();
            public bool Committed;
            public volatile bool Cancelled;
            public int FilesProcessed;
            public int FilesFailed;

            public JobEventInformation Information(JobState state) => new JobEventInformation
            {
                JobId = Id, JobType = Type, JobState = state, TotalFiles = Files.Count, FilesProcessed = FilesProcessed, FilesFailed = FilesFailed
            };
        }

        private readonly Dictionary<Guid, Job> _jobs = new Dictionary<Guid, Job>();
        private Job _scan;
        private Job _runningJob;

        private void StartWorker(Action work)
        {
            _workers.RemoveAll(w => !w.IsAlive);
            var worker = new Thread(() =>
            {
                using (var logging = new MethodLogging(_loggingContext, "ProtectionServiceHost.StartWorker"))
                {
                    try
                    {
                        work();
                    }
                    catch (Exception e)
                    {
                        logging.LogException(LogLevel.Error, "Background job failed", e);
                    }
                }
            }) { IsBackground = true, Name = "ProtectionService job" };
            _workers.Add(worker);
            worker.Start();
        }

        /// <summary>
        /// One step of a background job: changes the status under the lock and pushes what changed.
        /// </summary>
        private void Step(Action change)
        {
            lock (_lock)
            {
                change();
                Publish();
            }
        }

        private static void Transferred(TransferProcessingInformation transfer, long size, bool done, DateTime started)
        {
            transfer.FilesTransferred += done ? 1 : 0;
            transfer.BytesTransferred += done ? size : 0;
            transfer.EstimatedTransferBytesRemaining = Math.Max(0, transfer.EstimatedTransferBytesRemaining - size);
            transfer.CurrentTransferSpeedBytesPerSecond = transfer.BytesTransferred / Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds);
        }

        private void AddActivity(Job job, DateTime started, ProcessingSetInformation processingSet, JobEventInformation information, List<RestoreFileProcessingInformation> files)
        {
            _state.Activities.Add(new StoredActivity
            {
                Information = new ActivityInformation { Id = job.Id, ActivityType = job.Type, StartTimeUtc = started, EndTimeUtc = DateTime.UtcNow, ProcessingSet = processingSet, JobInformation = information },
                Files = files
            });
            Raise("NewActivity", job.Type);
        }

        private SimpleStringMessage ForceAScanToBeScheduledImmediately()
        {
            string refusal = !_state.Device.HasBeenProvisioned ? "The device is not provisioned"
                : !VaultIsOnline ? $"The vault folder {_vaultFolder} is missing"
                : _scan != null ? "A scan is already running"
                : null;
            if (refusal != null)
            {
                return new SimpleStringMessage { Success = false, Value = refusal };
            }
            Job scan = _scan = new Job { Type = ActivityType.Backup };
            StartWorker(() => Scan(scan));
            return new SimpleStringMessage { Success = true, Value = $"Scan {scan.Id} scheduled" };
        }

        /// <summary>
        /// Walks the included folders less the excluded ones, then copies the files that are new or
        /// changed since the catalog (size or last-modified time) into the vault.
        /// </summary>
        private void Scan(Job scan)
        {
            DateTime started = DateTime.UtcNow;
            var found = new HashSet<string>();
            var sizes = new Dictionary<string, long>();
            var copied = new List<RestoreFileProcessingInformation>();
            bool issuesFound = false;
            List<string> included = null;
            List<string> excluded = null;
            Step(() =>
            {
                _status.ScannerProcessingState = ProcessingState.Preparing;
                _status.ScannerContext = new ScannerContext();
                _status.FileProcessingState = ProcessingState.Idle;
                _status.NumberOfFilesRequiringProcessing = 0;
                _status.UploadProcessingInformation = new TransferProcessingInformation();
                _status.CurrentActivity = new CurrentActivity { ActivityType = ActivityType.Backup, JobId = scan.Id, State = ProcessingState.Preparing };
                included = IncludedLocations.ToList();
                excluded = _state.Configuration.RuleSets.SelectMany(r => r.ExcludedLocations).Select(Paths.OnDisk).ToList();
            });
            Step(() => _status.ScannerProcessingState = _status.CurrentActivity.State = ProcessingState.Processing);
            var folderOptions = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            var fileOptions = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (string location in included.Where(l => Directory.Exists(Paths.OnDisk(l))))
            {
                string root = Paths.OnDisk(location).TrimEnd('/');
                string top = root.Length == 0 ? "/" : root;
                IEnumerable<string> folders = new[] { top }.Concat(Directory.EnumerateDirectories(top, "*", folderOptions));
                foreach (string folder in folders.Where(f => !excluded.Any(e => Paths.IsAtOrUnder(f, e))).TakeWhile(_ => !_stopping))
                {
                    Step(() =>
                    {
                        _status.ScannerContext.CurrentFolder = location.TrimEnd('/') + folder.Substring(root.Length);
                        _status.ScannerContext.FoldersScanned++;
                        foreach (string onDisk in Directory.EnumerateFiles(folder, "*", fileOptions).Where(f => !excluded.Any(e => Paths.IsAtOrUnder(f, e))).OrderBy(f => f, StringComparer.Ordinal))
                        {
                            string path = location.TrimEnd('/') + onDisk.Substring(root.Length);
                            FileInfo file = Paths.Target(onDisk);
                            long size = file.Exists ? file.Length : 0;
                            if (found.Add(path) && (!_state.Catalog.TryGetValue(path, out CatalogEntry known) || !file.Exists || known.Size != size || known.LastModifiedUtc != file.LastWriteTimeUtc))
                            {
                                sizes.Add(path, size);
                                _status.NumberOfFilesRequiringProcessing++;
                            }
                        }
                        _status.ScannerContext.FilesFound = found.Count;
                    });
                }
            }
            TransferProcessingInformation upload = _status.UploadProcessingInformation;
            Step(() =>
            {
                _status.ScannerProcessingState = ProcessingState.Completed;
                _status.FileProcessingState = ProcessingState.Processing;
                upload.TransferStatus = TransferStatus.Transferring;
                upload.EstimatedTransferBytesRemaining = sizes.Values.Sum();
            });
            foreach (KeyValuePair<string, long> file in sizes.TakeWhile(f => !_stopping))
            {
                Step(() => _status.CurrentFileBeingProcessed = new FileProcessingInformation { FilePath = file.Key, FileSize = file.Value });
                Thread.Sleep(_settings.TransferDelayMilliseconds);
                Step(() =>
                {
                    string reason = BackUp(file.Key);
                    if (reason == null)
                    {
                        copied.Add(new RestoreFileProcessingInformation { FilePath = file.Key, FileSize = file.Value });
                    }
                    else
                    {
                        issuesFound |= AddIssue(file.Key, reason);
                    }
                    Transferred(upload, file.Value, reason == null, started);
                    _status.NumberOfFilesRequiringProcessing--;
                    Save();
                });
            }
            if (_stopping)
            {
                return;
            }
            Step(() =>
            {
                _status.FileProcessingState = ProcessingState.Completed;
                _status.CurrentFileBeingProcessed = new FileProcessingInformation();
                _status.CurrentActivity = new CurrentActivity();
                _status.CurrentUserNotificationEvents |= UserNotificationEventType.BackupCompleted | (issuesFound ? UserNotificationEventType.FileIssuesFound : 0);
                upload.TransferStatus = TransferStatus.Completed;
                _state.LastCompleteBackupTimeUtc = DateTime.UtcNow;
                _scan = null;
                var processingSet = new ProcessingSetInformation { FilesProcessed = copied.Count, BytesProcessed = copied.Sum(f => f.FileSize), FilesFailed = sizes.Count - copied.Count };
                AddActivity(scan, started, processingSet, null, copied);
                Save();
            });
        }

        private SubmissionResult Submit(RestoreOrVaultEraseRequest request, ActivityType type)
        {
            var result = new SubmissionResult
            {
                FailureReason = !VaultIsOnline ? SubmissionFailureReason.VaultOffline
                    : _scan != null ? SubmissionFailureReason.CatalogSyncing
                    : _runningJob != null ? SubmissionFailureReason.JobAlreadyRunning
                    : SubmissionFailureReason.None
            };
            if (result.FailureReason != SubmissionFailureReason.None)
            {
                return result;
            }
            List<string> items = (request.Items ?? new List<string>()).Where(i => !string.IsNullOrEmpty(i)).Select(i => i.Length > 1 ? i.TrimEnd('/') : i).DefaultIfEmpty("/").ToList();
            var job = new Job { Type = type };
            foreach (string path in _state.Catalog.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                string item = items.FirstOrDefault(i => Paths.IsAtOrUnder(path, i));
                if (item != null)
                {
                    string relative = path.Substring(Paths.Parent(item).TrimEnd('/').Length).TrimStart('/');
                    string target = type != ActivityType.Restore ? null : request.TargetLocation == null ? path : Path.Combine(request.TargetLocation, relative);
                    job.Files.Add(new RestoreFileProcessingInformation { FilePath = path, TargetPath = target, FileSize = _state.Catalog[path].Size });
                }
            }
            if (job.Files.Count == 0)
            {
                result.FailureReason = SubmissionFailureReason.NothingToProcess;
                return result;
            }
            _jobs.Add(job.Id, job);
            Raise("JobInformationEvent", job.Information(JobState.Submitted));
            return new SubmissionResult { Success = true, JobId = job.Id, TotalFiles = job.Files.Count, TotalBytes = job.Files.Sum(f => f.FileSize) };
        }

        private SimpleStringMessage CommitJobForProcessing(IdentityMessage input)
        {
            string refusal = !_jobs.TryGetValue(input.Id, out Job job) || job.Committed ? $"No job {input.Id} waits for commit"
                : _scan != null ? "A scan is running"
                : _runningJob != null ? $"Job {_runningJob.Id} is running"
                : null;
            if (refusal != null)
            {
                return new SimpleStringMessage { Success = false, Value = refusal };
            }
            job.Committed = true;
            _runningJob = job;
            StartWorker(() => RunJob(job));
            return new SimpleStringMessage { Success = true, Value = $"Job {job.Id} started" };
        }

        private SimpleStringMessage CancelJob(IdentityMessage input)
        {
            if (!_jobs.TryGetValue(input.Id, out Job job))
            {
                return new SimpleStringMessage { Success = false, Value = $"No job {input.Id}" };
            }
            job.Cancelled = true;
            if (!job.Committed)
            {
                _jobs.Remove(job.Id);
                Raise("JobInformationEvent", job.Information(JobState.Cancelled));
            }
            return new SimpleStringMessage { Success = true, Value = job.Committed ? $"Job {job.Id} stops after the current file" : $"Job {job.Id} dropped" };
        }

        /// <summary>
        /// A restore copies each file from the vault to its target; a vault erase removes it from
        /// the vault and the catalog.
        /// </summary>
        private void RunJob(Job job)
        {
            DateTime started = DateTime.UtcNow;
            bool restore = job.Type == ActivityType.Restore;
            var done = new List<RestoreFileProcessingInformation>();
            var download = new TransferProcessingInformation { TransferStatus = TransferStatus.Transferring, EstimatedTransferBytesRemaining = job.Files.Sum(f => f.FileSize) };
            Step(() =>
            {
                _status.CurrentActivity = new CurrentActivity { ActivityType = job.Type, JobId = job.Id, State = ProcessingState.Preparing };
                if (restore)
                {
                    _status.DownloadProcessingInformation = download;
                }
                else
                {
                    _status.CurrentVaultEraseProcessingInformation = new VaultEraseProcessingInformation { JobId = job.Id, TotalFiles = job.Files.Count };
                }
                SetJobState(restore, ProcessingState.Preparing);
                Raise("JobInformationEvent", job.Information(JobState.Running));
            });
            Step(() =>
            {
                _status.CurrentActivity.State = ProcessingState.Processing;
                SetJobState(restore, ProcessingState.Processing);
            });
            foreach (RestoreFileProcessingInformation file in job.Files.TakeWhile(f => !job.Cancelled && !_stopping))
            {
                if (restore)
                {
                    Step(() => _status.CurrentRestoreFileBeingProcessed = file);
                }
                Thread.Sleep(_settings.TransferDelayMilliseconds);
                Step(() =>
                {
                    bool processed = Process(file, restore);
                    job.FilesProcessed += processed ? 1 : 0;
                    job.FilesFailed += processed ? 0 : 1;
                    if (processed)
                    {
                        done.Add(file);
                    }
                    if (restore)
                    {
                        Transferred(download, file.FileSize, processed, started);
                    }
                    else
                    {
                        _status.CurrentVaultEraseProcessingInformation.FilesErased = job.FilesProcessed;
                    }
                });
            }
            Step(() =>
            {
                JobState state = job.Cancelled || _stopping ? JobState.Cancelled : job.FilesProcessed == 0 ? JobState.Failed : JobState.Completed;
                SetJobState(restore, ProcessingState.Completed);
                download.TransferStatus = TransferStatus.Completed;
                _status.CurrentRestoreFileBeingProcessed = new RestoreFileProcessingInformation();
                _status.CurrentActivity = new CurrentActivity();
                _status.CurrentUserNotificationEvents |= restore ? UserNotificationEventType.RestoreCompleted : UserNotificationEventType.VaultEraseCompleted;
                _jobs.Remove(job.Id);
                _runningJob = null;
                Raise("JobInformationEvent", job.Information(state));
                AddActivity(job, started, null, job.Information(state), done);
                Save();
            });
        }

        private void SetJobState(bool restore, ProcessingState state)
        {
            if (restore)
            {
                _status.RestoreProcessingState = state;
            }
            else
            {
                _status.VaultEraseProcessingState = state;
                _status.CurrentVaultEraseProcessingInformation.State = state;
            }
        }

        private bool Process(RestoreFileProcessingInformation file, bool restore)
        {
            try
            {
                if (restore)
                {
                    string target = Paths.OnDisk(file.TargetPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(VaultPath(file.FilePath), target, true);
                }
                else
                {
                    File.Delete(VaultPath(file.FilePath));
                    _state.Catalog.Remove(file.FilePath);
                    Save();
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private ActivityMessage GetActivityList(ActivityRequestMessage input)
        {
            IEnumerable<ActivityInformation> activities = _state.Activities.Select(a => a.Information).Where(a => (a.ActivityType & input.ActivityTypes) != 0).Reverse();
            return new ActivityMessage { Activities = (input.MaxEntries > 0 ? activities.Take(input.MaxEntries) : activities).ToList() };
        }

        /// <summary>
        /// The files of a job that waits or runs, else of the activity it left.
        /// </summary>
        private List<RestoreFileProcessingInformation> JobFiles(Guid id, ActivityType type)
        {
            if (_jobs.TryGetValue(id, out Job job) && job.Type == type)
            {
                return job.Files;
            }
            StoredActivity activity = _state.Activities.FirstOrDefault(a => a.Information.Id == id && a.Information.ActivityType == type);
            return activity?.Files ?? throw new InvalidOperationException($"No {type} job or activity {id}");
        }

        private List<FileProcessingInformation> FilesWithoutTargets(Guid id, ActivityType type)
        {
            return JobFiles(id, type).Select(f => new FileProcessingInformation { FilePath = f.FilePath, FileSize = f.FileSize }).ToList();
        }
    }
}
