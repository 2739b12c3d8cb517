/*
 * Declares access to a protection service in three parts: non-command properties for online status
 * and threading plus a SetBrain hook, command methods, and read-only state getters. Each command
 * returns void and takes a LoggingContext, usually an input message, a CommandCompletedHandler
 * typed on its input and output messages, and an object userState. Many state getters return the
 * same types that IBrain's change callbacks receive, such as CatalogSummary, ScannerContext and
 * LocalDeviceState.
 */
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using System.Threading;
using ui.brain.Brains;
namespace ui.brain.ProtectionService
{
    public interface IProtectionService
    {

        #region Non-Service Command Properties
        /// <summary>
        /// A System.Threading wait handle, so callers can block on it with WaitOne; the interface
        /// does not say when it is set or reset.
        /// </summary>
        EventWaitHandle ServerOnlineEvent { get; }
        /// <summary>
        /// Write-only: a caller supplies the SynchronizationContext but cannot read it back through
        /// this interface.
        /// </summary>
        SynchronizationContext SynchronizationContext { set; }
        /// <summary>
        /// ProtectionServiceOnline, VaultIsOnline and ConnectivityStatus are independent members
        /// here, and no relationship between them is declared.
        /// </summary>
        bool ProtectionServiceOnline { get; }
        #endregion
        /// <summary>
        /// Takes a single IBrain; no getter for it is declared, and there is no way to register
        /// more than one brain.
        /// </summary>
        void SetBrain(IBrain brain);
        /// <summary>
        /// Both settable and gettable, and typed like the output of DeviceHasBeenProvisioned's
        /// completion handler, so a caller can keep that output here.
        /// </summary>
        DeviceHasBeenProvisionedOutput DeviceHasBeenProvisionedOutput { set; get; }
        #region Service Command Methods
        /// <summary>
        /// The usual command shape is an input message, then a completion handler typed &lt;input,
        /// output&gt;, then userState. Because the method returns void, the output type appears
        /// only in the handler's type arguments.
        /// </summary>
        void ActivateDevice(
            LoggingContext context,
            ActivationInput activationInput,
            CommandCompletedHandler<ActivationInput, ActivationOutcome> activateDeviceCompletedHandler,
            object userState);
        void CancelJob(
            LoggingContext context,
            IdentityMessage jobIdentity,
            CommandCompletedHandler<IdentityMessage, SimpleStringMessage> cancelJobCompleted,
            object userState);
        void CommitJobForProcessing(
            LoggingContext context,
            IdentityMessage jobIdentity,
            CommandCompletedHandler<IdentityMessage, SimpleStringMessage> commitJobForProcessingCompleted,
            object userState);
        void DeviceHasBeenProvisioned(
            LoggingContext context,
            DeviceHasBeenProvisionedInput input,
            CommandCompletedHandler<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput> deviceHasBeenProvisionedCompletedHandler,
            object userState);
        /// <summary>
        /// This is not IDisposable.Dispose: it takes a LoggingContext and an int named as a
        /// millisecond wait. The interface does not extend IDisposable, so a using statement cannot
        /// dispose it.
        /// </summary>
        void Dispose(LoggingContext loggingContext, int timeWillingToWaitMs);
        /// <summary>
        /// Takes no input message, yet its handler's input type is EmptyMessage, so only the
        /// handler type records the empty input.
        /// </summary>
        void ForceAScanToBeScheduledImmediately(
            LoggingContext context,
            CommandCompletedHandler<EmptyMessage, SimpleStringMessage> forceAScanToBeScheduledImmediatelyCompleted,
            object userState);
        void GetActivationInformation(LoggingContext context,
             ActivationIdentity activationIdentity,
             CommandCompletedHandler<ActivationIdentity, ActivationInformation> getActivationInformationCompletedHandler,
             object userState);
        /// <summary>
        /// Unlike ForceAScanToBeScheduledImmediately, this command passes its EmptyMessage input
        /// explicitly as a parameter.
        /// </summary>
        void GetAtRestEncryptionInitState(
            LoggingContext context,
            EmptyMessage input,
            CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput> GetAtRestEncryptionCompletedHandler,
            object userState);
        void GetActivityList(
            LoggingContext context,
            ActivityRequestMessage activityRequestMessage,
            CommandCompletedHandler<ActivityRequestMessage, ActivityMessage> getActivityCompleted,
            object userState);
        void GetBackupActivityFileList(
            LoggingContext context,
            JobFileListQuery fileListQuery,
            CommandCompletedHandler<JobFileListQuery, FileProcessingJobListMessage> getBackupActivityFileListCompleted,
            object userState);
        void GetFileIssueList(
            LoggingContext context,
            IssueListQuery query,
            CommandCompletedHandler<IssueListQuery, IssueListMessage> getFileIssueListCompletedHandler,
            object userState);

        void GetRestoreJobFileList(
            LoggingContext context,
            JobFileListQuery fileListQuery,
            CommandCompletedHandler<JobFileListQuery, RestoreJobListMessage> getRestoreJobFileListCompleted,
            object userState);
        void GetVaultEraseJobFileList(
            LoggingContext context,
            JobFileListQuery fileListQuery,
            CommandCompletedHandler<JobFileListQuery, VaultEraseJobListMessage> getVaultEraseJobFileListCompleted,
            object userState);
        void GetUserPolicyConfiguration(
            LoggingContext context,
            GetConfigurationInput getConfigurationInput,
            CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput> getConfigurationCompletedhandler,
            object userState);
        void GetUserPolicySettings(
            LoggingContext context,
            GetUserPolicySettingInput getSettingInput,
            CommandCompletedHandler<GetUserPolicySettingInput, UserPolicySettingList> getUserPolicySettingCompletedHandler,
            object userState);
        /// <summary>
        /// Like Dispose, this takes no completion handler or userState; its input is a
        /// GetAtRestEncryptionStateOutput, the output type of GetAtRestEncryptionInitState.
        /// </summary>
        void InitializeEncryption(
            LoggingContext context,
            GetAtRestEncryptionStateOutput currentState);
        void LoadCatalogLocationChildren(
            LoggingContext context,
            CatalogLocationQuery query,
            CommandCompletedHandler<CatalogLocationQuery, CatalogLocationList> catalogReadCompletedHandler,
            object userState);
        void PerformIssueActions(
            LoggingContext context,
            FileIssueActionMessage fileIssueActionMessage,
            CommandCompletedHandler<FileIssueActionMessage, FileIssueActionResultMessage> performIssueActionsCompletedHandler,
            object userState);
        void SaveUserPolicyConfiguration(
            LoggingContext context,
            SaveConfigurationInput saveConfigurationInput,
            CommandCompletedHandler<SaveConfigurationInput, SaveConfigurationOutput> saveConfigurationCompletedhandler,
            object userState);
        void SaveUserSettings(
            LoggingContext context,
            UserPolicySettingList userPolicySettingList,
            CommandCompletedHandler<UserPolicySettingList, SimpleStringMessage> saveUserPolicySettingCompletedHandler,
            object userState);
        void SearchCatalog(
            LoggingContext context,
            CatalogSearchQuery query,
            CommandCompletedHandler<CatalogSearchQuery, CatalogLocationList> catalogSearchCompletedhandler,
            object userState);
        void SubmitRestoreRequest(
            LoggingContext context,
            RestoreOrVaultEraseRequest restoreRequest,
            CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> restoreRequestCompletedHandler,
            object userState);
        /// <summary>
        /// Shares RestoreOrVaultEraseRequest and SubmissionResult with SubmitRestoreRequest; at
        /// this level, only the method called tells the two kinds of request apart.
        /// </summary>
        void SubmitVaultEraseRequest(
            LoggingContext context,
            RestoreOrVaultEraseRequest vaultEraseRequest,
            CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> vaultEraseRequestCompletedHandler,
            object userState);
        /// <summary>
        /// Takes no input parameter; the handler's input type is NoInputMessage, not the
        /// EmptyMessage used by ForceAScanToBeScheduledImmediately.
        /// </summary>
        void UserPolicyGetUserProxy(
            LoggingContext context,
            CommandCompletedHandler<NoInputMessage, ProxyContextMessage> getUserProxyCompletedHandler,
            object userState);
        /// <summary>
        /// Takes a WebProxyItem, but its handler's input type is ProxyContextMessage, which is the
        /// output type of UserPolicyGetUserProxy.
        /// </summary>
        void UserPolicySetUserProxy(
            LoggingContext context,
            WebProxyItem userProxy,
            CommandCompletedHandler<ProxyContextMessage, SimpleOutputMessage> setUserProxyCompletedHandler,
            object userState);
        void UserPolicyProcessingRuleQuery(
            LoggingContext context,
            RuleQueryInput ruleQueryInput,
            CommandCompletedHandler<RuleQueryInput, RuleQueryOutput> processingRuleQueryCompletedhandler,
            object userState);
        void VerifyServiceCanWriteToLocation(
            LoggingContext context,
            VerifyServiceCanWriteToLocationInput verifyServiceCanWriteToLocationInput,
            CommandCompletedHandler<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput> verifyServiceCanWriteToLocationCompletedHandler,
            object userState);
        #endregion
        #region Service State Properties
        CatalogSummary CatalogSummary { get; }
        ClientCodeUpdate ClientCodeUpdate { get; }
        MessageConnectivityStatus ConnectivityStatus { get; }
        CurrentActivity CurrentActivity { get; }
        CurrentClientStatus CurrentClientStatus { get; }
        FileProcessingInformation CurrentFileBeingProcessed { get; }
        MessageSummary CurrentMessageSummary { get; }
        /// <summary>
        /// A plain string, the same type passed to IBrain.OnNotificatonDefinitionsChanged, whose
        /// parameter is named contextMenuDefinition.
        /// </summary>
        string CurrentNotificationDefinitions { get; }
        RestoreFileProcessingInformation CurrentRestoreFileBeingProcessed { get; }
        /// <summary>
        /// A double, so fractional rates can be represented; it is separate from the long
        /// EstimatedTransferBytesRemaining getter below.
        /// </summary>
        double CurrentTransferSpeedBytesPerSecond { get; }
        /// <summary>
        /// Fully qualified because this file does not import the Notifier namespace, which
        /// IBrain.cs does import.
        /// </summary>
        Dalvabex.Client.Infrastructure.Notifier.UserNotificationEventType CurrentUserNotificationEvents { get; }
        DeviceLevelIssues DeviceLevelIssues { get; }
        TransferProcessingInformation DownloadProcessingInformation { get; }
        /// <summary>
        /// Typed long, so byte counts above int's 2,147,483,647 limit still fit.
        /// </summary>
        long EstimatedTransferBytesRemaining { get; }
        IssueSummary IssueSummary { get; }
        /// <summary>
        /// Written as System.DateTime because this file imports System.Threading but not System;
        /// IBrain's matching callback takes a plain DateTime.
        /// </summary>
        System.DateTime LastCompleteBackupTimeUtc { get; }
        LocalDeviceState LocalDeviceState { get; }
        /// <summary>
        /// Same int type as the currentCount passed to
        /// IBrain.OnFilesRequiringProcessingCountChanged.
        /// </summary>
        int NumberOfFilesRequiringProcessing { get; }
        ScannerContext ScannerContext { get; }
        /// <summary>
        /// DownloadProcessingInformation and this generically named getter share the
        /// TransferProcessingInformation type; IBrain has separate upload and download callbacks of
        /// that type.
        /// </summary>
        TransferProcessingInformation TransferProcessingInformation { get; }
        /// <summary>
        /// Uploads have their own TransferStatus getter; no matching download status getter is
        /// declared.
        /// </summary>
        TransferStatus UploadTransferStatus { get; }
        /// <summary>
        /// Vault erase is the only activity with a ProcessingState getter here, even though IBrain
        /// receives ProcessingState changes for file processing, restore and scanning.
        /// </summary>
        ProcessingState VaultEraseProcessingState { get; }
        bool VaultIsOnline { get; }
        VaultServerState VaultServerState { get; }
        string VaultServerStateMessage { get; }
        #endregion
    }
}
