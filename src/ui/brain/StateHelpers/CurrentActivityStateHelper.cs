/*
 * Forwards the service's current activity, scanner state, file-processing figures and catalog
 * totals to the page, using one message type for each. Scanner and file-processing states are
 * cached from their state-change events, because the other handlers for those areas receive no
 * state. Each of those sends pairs the cached state with values reread from the service.
 */
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;
using ui.brain.Messages;
using ui.brain.ProtectionService;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Tells the page what runs now: the current job, the scanner, the file being backed up and the
    /// backup's totals.
    /// </summary>
    public class CurrentActivityStateHelper : StateHelper
    {
        /// <summary>
        /// Hold the last state reported by each state-change event; before the first event they
        /// keep the enum's default value.
        /// </summary>
        private ProcessingState _scannerState;
        private ProcessingState _fileProcessingState;

        public CurrentActivityStateHelper(LoggingContext loggingContext, BrainBase brain, IProtectionService protectionService)
            : base(brain, protectionService)
        {
        }

        public void UpdateCurrentActivity(LoggingContext loggingContext)
        {
            CurrentActivity currentActivity = _protectionService.CurrentActivity;
            // Example: Restore gives Restoring, VaultErase gives VaultErasing, and any other
            // activity type gives Protecting.
            CurrentActivityType activityType = currentActivity.ActivityType == ActivityType.Restore ? CurrentActivityType.Restoring
                : currentActivity.ActivityType == ActivityType.VaultErase ? CurrentActivityType.VaultErasing
                : CurrentActivityType.Protecting;
            Send(loggingContext, new SetCurrentActivityMessage { ActivityType = activityType, State = currentActivity.State });
        }

        public void OnCurrentActivityChanged(LoggingContext loggingContext) => UpdateCurrentActivity(loggingContext);

        public void OnProcessPolicySetChange(LoggingContext loggingContext) => UpdateCurrentActivity(loggingContext);

        public void OnScannerProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            _scannerState = currentState;
            // Sends the new state with the scanner context read from the service, through the same
            // path as a context change; previousState is unused.
            OnScannerContextChanged(loggingContext, _protectionService.ScannerContext);
        }

        public void OnScannerContextChanged(LoggingContext loggingContext, ScannerContext scannerContext)
        {
            Send(loggingContext, new UpdateScanStateMessage { State = _scannerState, Context = scannerContext });
        }

        public void OnFileProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            _fileProcessingState = currentState;
            SendProcessingInfo(loggingContext);
        }

        /// <summary>
        /// The count and upload arguments are ignored; SendProcessingInfo rereads both from the
        /// service.
        /// </summary>
        public void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext, int currentCount) => SendProcessingInfo(loggingContext);

        public void OnCurrentFileBeingProcessedChanged(LoggingContext loggingContext) => SendProcessingInfo(loggingContext);

        public void OnUploadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation uploadProcessingInformation) => SendProcessingInfo(loggingContext);

        public void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary)
        {
            // The summary is forwarded exactly as the event delivered it.
            Send(loggingContext, new UpdateBackupStatsMessage { CatalogSummary = catalogSummary });
        }

        private void SendProcessingInfo(LoggingContext loggingContext)
        {
            // Only the state comes from the cache; the remaining count, current file and upload
            // are read from the service at send time.
            Send(loggingContext, new UpdateProcessingInfoMessage
            {
                State = _fileProcessingState,
                FilesRemaining = _protectionService.NumberOfFilesRequiringProcessing,
                CurrentFile = _protectionService.CurrentFileBeingProcessed,
                Upload = _protectionService.TransferProcessingInformation
            });
        }
    }
}
