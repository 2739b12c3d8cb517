/*
 * Handles erasing the vault. It tells the page whether the user policy allows erasing, checks and
 * starts an erase, cancels it and forwards its progress. The allowance comes from
 * UserPolicySettings.ResfreshInstance, which also updates the shared cached settings.
 * HandleInitiateVaultErase checks the client status locally, then submits the job, and commits it
 * only after a successful submission; each outcome is reported as a
 * SetStartVaultEraseResultMessage. Cancelling and progress both take the job id from the client
 * status's current erase information, as the helper keeps no state of its own.
 */
using System.Collections.Generic;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Policy;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Erasing the vault: whether it is allowed, starting and cancelling it, and its progress.
    /// </summary>
    public class VaultEraseHelper : StateHelper
    {
        public VaultEraseHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        public void SendAllowVaultEraseMessage(LoggingContext loggingContext)
        {
            // ResfreshInstance hands over the cached settings even when the refresh fails, so a
            // failed refresh answers from the last known settings. With no settings or no such
            // setting, erasing is not allowed.
            UserPolicySettings.ResfreshInstance(loggingContext, (updated, userPolicySettingsList, userState) =>
                Send(loggingContext, new SetAllowVaultEraseMessage
                {
                    AllowVaultErase = userPolicySettingsList?.GetUserPolicySetting(UserPolicySettingNames.AllowVaultErase)?.BooleanRuntimeSetting ?? false
                }), null);
        }

        /// <summary>
        /// Submits and commits an erase of {"items": [catalog paths]} (none: the whole vault), unless a
        /// restore or an erase runs or the vault is offline.
        /// </summary>
        public void HandleInitiateVaultErase(LoggingContext loggingContext, JObject data)
        {
            CurrentClientStatus status = _protectionService.CurrentClientStatus;
            // The order decides the reported reason: a restore that is preparing while the vault
            // is offline gives CurrentlyRestoring, not VaultIsOffline.
            StartVaultEraseResultType check = IsRunning(status.RestoreProcessingState) ? StartVaultEraseResultType.CurrentlyRestoring
                : IsRunning(status.VaultEraseProcessingState) ? StartVaultEraseResultType.CurrentlyVaultErasing
                : !status.VaultIsOnline ? StartVaultEraseResultType.VaultIsOffline
                : StartVaultEraseResultType.AllGood;
            if (check != StartVaultEraseResultType.AllGood)
            {
                Send(loggingContext, new SetStartVaultEraseResultMessage { Result = check });
                return;
            }

            // Null data or missing items give an empty list.
            RestoreOrVaultEraseRequest request = new RestoreOrVaultEraseRequest { Items = data?["items"]?.ToObject<List<string>>() ?? new List<string>() };
            _protectionService.SubmitVaultEraseRequest(loggingContext, request, (messageResponse, input, submission, userState) =>
            {
                if (!Succeeded(loggingContext, "SubmitVaultEraseRequest", messageResponse) || !submission.Success)
                {
                    // A null submission and reasons other than CatalogSyncing and VaultOffline all
                    // map to SubmissionError.
                    SubmissionFailureReason reason = submission?.FailureReason ?? SubmissionFailureReason.None;
                    Send(loggingContext, new SetStartVaultEraseResultMessage
                    {
                        Result = reason == SubmissionFailureReason.CatalogSyncing ? StartVaultEraseResultType.CatalogSyncing
                            : reason == SubmissionFailureReason.VaultOffline ? StartVaultEraseResultType.VaultIsOffline
                            : StartVaultEraseResultType.SubmissionError
                    });
                    return;
                }
                // JobSubmitted is sent only once the commit also succeeds. The job id goes with
                // either outcome.
                _protectionService.CommitJobForProcessing(loggingContext, new IdentityMessage { Id = submission.JobId }, (commitResponse, identity, output, commitState) =>
                    Send(loggingContext, new SetStartVaultEraseResultMessage
                    {
                        Result = Succeeded(loggingContext, "CommitJobForProcessing", commitResponse) && output.Success ? StartVaultEraseResultType.JobSubmitted : StartVaultEraseResultType.SubmissionError,
                        JobId = submission.JobId
                    }), null);
            }, null);
        }

        public void HandleCancelVaultErase(LoggingContext loggingContext)
        {
            // Nothing is sent to the page, and a failed cancel is only logged.
            IdentityMessage job = new IdentityMessage { Id = _protectionService.CurrentClientStatus.CurrentVaultEraseProcessingInformation.JobId };
            _protectionService.CancelJob(loggingContext, job, (messageResponse, input, output, userState) =>
                Succeeded(loggingContext, "CancelJob", messageResponse), null);
        }

        /// <summary>
        /// Sends the erase's state and progress with the files of its job.
        /// </summary>
        public void OnVaultEraseProcessingInformationChanged(LoggingContext loggingContext)
        {
            // The information is captured before the file list is requested, while State is read
            // in the callback, so the two can come from different moments. A failed file list
            // still sends the status, with null Files.
            VaultEraseProcessingInformation information = _protectionService.CurrentClientStatus.CurrentVaultEraseProcessingInformation;
            _protectionService.GetVaultEraseJobFileList(loggingContext, new JobFileListQuery { Id = information.JobId }, (messageResponse, input, output, userState) =>
                Send(loggingContext, new UpdateVaultEraseStatusMessage
                {
                    State = _protectionService.VaultEraseProcessingState,
                    Information = information,
                    Files = Succeeded(loggingContext, "GetVaultEraseJobFileList", messageResponse) ? output.Files : null
                }), null);
        }
    }
}
