/*
 * Drives a restore from the page: choosing the target folder, creating the job, starting or
 * cancelling it, and forwarding progress. _restoreFolder is set only after the service confirms it
 * can write there, and it becomes the target of the next HandleCreateRestoreJob. _jobId is set by
 * a successful submission or by a current restore activity. HandleStartRestore (when given no id)
 * and both cancel handlers act on that job. The usual order is to select a folder (optionally),
 * create the job and then start it. Progress then arrives through the On... handlers, which read
 * the service's current status.
 */
using System;
using System.Collections.Generic;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Restoring files: the folder to restore into, the job, and its progress.
    /// </summary>
    public class RestoreStateHelper : StateHelper
    {
        /// <summary>
        /// Stays null until a writable folder is confirmed. A later choice that is cancelled or not
        /// writable keeps the previous folder.
        /// </summary>
        private string _restoreFolder;
        /// <summary>
        /// Guid.Empty until a job is submitted or a restore activity is seen.
        /// </summary>
        private Guid _jobId;

        public RestoreStateHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        /// <summary>
        /// Keeps a folder the service can write to; no folder means the choice was cancelled.
        /// </summary>
        public void OnRestoreLocationSelected(LoggingContext loggingContext, string selectedFolder)
        {
            // Null or "" counts as cancelled, without calling the service.
            if (string.IsNullOrEmpty(selectedFolder))
            {
                Send(loggingContext, new SetSelectRestoreFolderResultMessage { Result = SelectRestoreFolderResultType.Cancelled });
                return;
            }
            VerifyServiceCanWriteToLocationInput input = new VerifyServiceCanWriteToLocationInput { Location = selectedFolder };
            _protectionService.VerifyServiceCanWriteToLocation(loggingContext, input, (messageResponse, verifyInput, output, userState) =>
            {
                // A failed command counts the same as an unwritable folder. Folder is sent in both
                // cases, but only a writable one is kept.
                bool canWrite = Succeeded(loggingContext, "VerifyServiceCanWriteToLocation", messageResponse) && output.CanWrite;
                if (canWrite)
                {
                    _restoreFolder = selectedFolder;
                }
                Send(loggingContext, new SetSelectRestoreFolderResultMessage
                {
                    Result = canWrite ? SelectRestoreFolderResultType.FolderSelected : SelectRestoreFolderResultType.Error,
                    Folder = selectedFolder
                });
            }, null);
        }

        /// <summary>
        /// Makes a job restoring {"items": [catalog paths]} (none: everything) into the chosen folder (none
        /// chosen: where the files were); it waits for StartRestore.
        /// </summary>
        public void HandleCreateRestoreJob(LoggingContext loggingContext, JObject request)
        {
            RestoreOrVaultEraseRequest restoreRequest = new RestoreOrVaultEraseRequest
            {
                Items = request?["items"]?.ToObject<List<string>>() ?? new List<string>(),
                TargetLocation = _restoreFolder
            };
            _protectionService.SubmitRestoreRequest(loggingContext, restoreRequest, (messageResponse, input, submission, userState) =>
            {
                bool submitted = Succeeded(loggingContext, "SubmitRestoreRequest", messageResponse) && submission.Success;
                if (submitted)
                {
                    // Only a successful submission replaces the job id; otherwise the previous one
                    // stays.
                    _jobId = submission.JobId;
                }
                Send(loggingContext, new SetRestoreJobConfirmationMessage
                {
                    Result = submitted ? RestoreJobConfirmationType.AllGood : RestoreJobConfirmationType.Error,
                    Submission = submission
                });
            }, null);
        }

        /// <summary>
        /// Starts the job {"jobId"}, by default the one made last.
        /// </summary>
        public void HandleStartRestore(LoggingContext loggingContext, JObject data)
        {
            // A missing or unparseable jobId, such as "abc", falls back to the last job id kept.
            Guid jobId = Guid.TryParse(JsonParser.GetString(data, "jobId", null), out Guid given) ? given : _jobId;
            _protectionService.CommitJobForProcessing(loggingContext, new IdentityMessage { Id = jobId }, (messageResponse, input, output, userState) =>
            {
                // Only failure is reported here; after a successful commit the page learns of
                // progress through the job events.
                if (!Succeeded(loggingContext, "CommitJobForProcessing", messageResponse) || !output.Success)
                {
                    Send(loggingContext, new SetRestoreJobConfirmationMessage { Result = RestoreJobConfirmationType.Error });
                }
            }, null);
        }

        /// <summary>
        /// Both cancel handlers act on _jobId. The outcome is not sent to the page, and a failed
        /// cancel is only logged.
        /// </summary>
        public void HandleCancelRestoreSubmission(LoggingContext loggingContext) => CancelJob(loggingContext);

        public void HandleCancelRestoreJob(LoggingContext loggingContext) => CancelJob(loggingContext);

        public void OnCurrentActivityChanged(LoggingContext loggingContext, CurrentActivity currentActivity)
        {
            // Backup or erase activities, or a null activity, leave _jobId unchanged.
            if (currentActivity != null && currentActivity.ActivityType == ActivityType.Restore)
            {
                _jobId = currentActivity.JobId;
            }
        }

        public void OnRestoreProcessingStateChanged(LoggingContext loggingContext) => SendDownloadStatus(loggingContext);

        public void OnDownloadProcessingInformationChanged(LoggingContext loggingContext) => SendDownloadStatus(loggingContext);

        public void OnCurrentRestoreFileBeingProcessedChanged(LoggingContext loggingContext)
        {
            Send(loggingContext, new UpdateCurrentRestoreFileDetailsMessage { File = _protectionService.CurrentRestoreFileBeingProcessed });
        }

        public void OnJobInformationEvent(LoggingContext loggingContext, JobEventInformation eventInformation)
        {
            // Events for jobs that are not restores are ignored.
            if (eventInformation.JobType != ActivityType.Restore)
            {
                return;
            }
            Send(loggingContext, new UpdateRestoreJobDetailsMessage { Job = eventInformation });
            // Every restore event is forwarded as details. Only the end states Completed,
            // Cancelled and Failed also become the last restore result.
            if (eventInformation.JobState == JobState.Completed || eventInformation.JobState == JobState.Cancelled || eventInformation.JobState == JobState.Failed)
            {
                Send(loggingContext, new SetLastRestoreResultMessage { Job = eventInformation });
            }
        }

        private void CancelJob(LoggingContext loggingContext)
        {
            _protectionService.CancelJob(loggingContext, new IdentityMessage { Id = _jobId }, (messageResponse, input, output, userState) =>
                Succeeded(loggingContext, "CancelJob", messageResponse), null);
        }

        private void SendDownloadStatus(LoggingContext loggingContext)
        {
            // Processing is split by bytes received: Processing with 0 bytes gives PreparingFiles,
            // and with 4096 bytes it gives DownloadingBlocks. Idle gives None.
            ProcessingState state = _protectionService.CurrentClientStatus.RestoreProcessingState;
            TransferProcessingInformation download = _protectionService.DownloadProcessingInformation;
            Send(loggingContext, new UpdateRestoreDownloadStatusMessage
            {
                State = state == ProcessingState.Preparing ? RestoreDownloadState.PreparingToRestore
                    : state == ProcessingState.Processing ? (download.BytesTransferred > 0 ? RestoreDownloadState.DownloadingBlocks : RestoreDownloadState.PreparingFiles)
                    : state == ProcessingState.Completed ? RestoreDownloadState.DoneDownloading
                    : RestoreDownloadState.None,
                Download = download
            });
        }
    }
}
