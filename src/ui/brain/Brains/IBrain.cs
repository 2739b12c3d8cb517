/*
 * Declares the callback contract that an IProtectionService drives through SetBrain. Every
 * notification method returns void and takes a LoggingContext first, followed by the changed value
 * or values. The BrainPuppet property links the brain to an IBrainPuppet, so an implementation
 * sits between a protection service and a host. Six callbacks carry both a current and a previous
 * value; the rest carry only the new value, or nothing beyond the context.
 */
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using System;
namespace ui.brain.Brains
{
    public interface IBrain
    {
        #region Properties
        /// <summary>
        /// Settable, so a puppet can be attached or replaced after construction; the interface does
        /// not say whether it may be null when a callback arrives.
        /// </summary>
        IBrainPuppet BrainPuppet { get; set; }

        string Page { get; }
        #endregion

        #region Methods
        #region Brain Specific
        /// <summary>
        /// Takes only a caller-supplied source label; how or where the timing is recorded is left
        /// to the implementation.
        /// </summary>
        void LogTiming(string source);
        #endregion

        #region Service Messages

        /// <summary>
        /// Single-value callbacks such as this one pass only the new object, and many of their
        /// payload types match a getter on IProtectionService, for example CatalogSummary.
        /// </summary>
        void OnCatalogSummaryChanged(
            LoggingContext loggingContext,
            CatalogSummary catalogSummary);
        void OnClientCodeUpdateChanged(
            LoggingContext loggingContext,
            ClientCodeUpdate clientCodeUpdate);
        void OnCurrentActivityChanged(
            LoggingContext loggingContext,
            CurrentActivity currentActivity
            );
        void OnCurrentFileBeingProcessedChanged(
            LoggingContext loggingContext,
            FileProcessingInformation currentFileProcessingInformation
        );
        /// <summary>
        /// Carries no payload beyond the logging context; the value itself is not passed, though
        /// IProtectionService exposes a CurrentMessageSummary getter.
        /// </summary>
        void OnCurrentMessageSummaryChanged(
            LoggingContext loggingContext
        );
        void OnCurrentUserNotificationEvents(
            LoggingContext loggingContext,
            UserNotificationEventType eventType);
        void OnCurrentRestoreFileBeingProcessedChanged(
            LoggingContext loggingContext,
            RestoreFileProcessingInformation restoreFileProcessingInformation
        );
        void OnDeviceLevelIssuesChanged(
            LoggingContext loggingContext,
            DeviceLevelIssues deviceLevelIssues);
        /// <summary>
        /// Uses the .NET EventHandler shape (sender, EventArgs) with a LoggingContext in front; no
        /// device id is passed, so an implementation that needs it must get it elsewhere.
        /// </summary>
        void OnDeviceIdChanged(
            LoggingContext loggingContext,
            object sender, EventArgs e);
        void OnDownloadProcessingInformationChanged(
            LoggingContext loggingContext,
            TransferProcessingInformation downloadProcessingInformation
        );
        /// <summary>
        /// First of the current/previous pairs: currentState comes before previousState, and
        /// swapping them at a call site still compiles because both have the same type.
        /// </summary>
        void OnFileProcessingStateChanged(
            LoggingContext loggingContext,
            ProcessingState currentState,
            ProcessingState previousState
        );
        void OnFilesRequiringProcessingCountChanged(
            LoggingContext loggingContext,
            int currentCount);
        void OnIssueSummaryChanged(
            LoggingContext loggingContext,
            IssueSummary issueSummary);
        void OnJobInformationEvent(
            LoggingContext loggingContext,
            JobEventInformation eventInformation
        );
        void OnLastCompleteBackupTimeChanged(
            LoggingContext loggingContext,
            DateTime dateTime);
        void OnLocalDeviceStateChanged(
            LoggingContext loggingContext,
            LocalDeviceState currentState,
            LocalDeviceState previousState);
        void OnNewActivity(
            LoggingContext loggingContext,
            ActivityType activityType);
        /// <summary>
        /// The single string is named contextMenuDefinition; it has the same type as
        /// IProtectionService.CurrentNotificationDefinitions.
        /// </summary>
        void OnNotificatonDefinitionsChanged(
            LoggingContext loggingContext,
            string contextMenuDefinition);
        /// <summary>
        /// Unlike the other callbacks, this one also carries an updated flag and an untyped
        /// userState object, like the userState argument of the command methods.
        /// </summary>
        void OnProcessPolicySetChange(
            LoggingContext loggingContext,
            bool updated,
            UserPolicySettingList userPolicySettingsList,
            object userState
            );
        void OnProtectionServiceConnectivityStatusChanged(
            LoggingContext loggingContext,
            MessageConnectivityStatus connectivityStatus);
        void OnRestoreProcessingStateChanged(
            LoggingContext loggingContext,
            ProcessingState currentState,
            ProcessingState previousState
        );
        void OnScannerContextChanged(
            LoggingContext loggingContext,
            ScannerContext scannerContext);
        void OnScannerProcessingStateChanged(
            LoggingContext loggingContext,
            ProcessingState currentState,
            ProcessingState previousState
        );
        void OnUploadProcessingInformationChanged(
            LoggingContext loggingContext,
            TransferProcessingInformation uploadProcessingInformation
        );
        void OnVaultEraseProcessingInformationChanged(
            LoggingContext loggingContext,
            VaultEraseProcessingInformation vaultEraseProcessingInformation
        );
        void OnVaultServerStateChanged(
            LoggingContext loggingContext,
            VaultServerState currentState,
            VaultServerState previousState
        );
        /// <summary>
        /// Passes plain strings, current first; nothing in this signature rules out null or empty
        /// messages.
        /// </summary>
        void OnVaultServerStateMessageChanged(
            LoggingContext loggingContext,
            string currentMessage,
            string previousMessage
        );
        #endregion
        #endregion
    }
}
