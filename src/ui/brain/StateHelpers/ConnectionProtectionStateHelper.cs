/*
 * Holds a snapshot of seven values the home page shows and sends the whole snapshot as
 * HOME_UPDATE_STATE after each change. Event handlers overwrite one or two fields, either from
 * their arguments or by rereading the service, and then send. FinalizeState rereads five of the
 * fields at once. Connectivity and vault state are read from the service only in
 * InitiateUpdateProtectionStatusUI; after that they change only through events or
 * UpdateServerStatusUI.
 */
using System;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Keeps the home page's connection, vault and protection state and sends it as HOME_UPDATE_STATE.
    /// </summary>
    public class ConnectionProtectionStateHelper : StateHelper
    {
        /// <summary>
        /// Every message copies all of these fields, so a send after one change still carries the
        /// last known values of the others.
        /// </summary>
        private MessageConnectivityStatus _connectivityStatus;
        private VaultServerState _vaultServerState;
        private LocalDeviceState _localDeviceState;
        private DateTime _lastCompleteBackupTimeUtc;
        private int _filesRemaining;
        private DeviceLevelIssues _deviceLevelIssues;
        private TransferProcessingInformation _upload;

        /// <summary>
        /// Fills the snapshot at construction but sends nothing; the first message goes out on the
        /// first event or explicit send.
        /// </summary>
        public ConnectionProtectionStateHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
            InitiateUpdateProtectionStatusUI(loggingContext);
        }

        public void UpdateServerStatusUI(LoggingContext loggingContext, VaultServerState vaultServerState)
        {
            // Stored without sending; the next message carries it.
            _vaultServerState = vaultServerState;
        }

        /// <summary>
        /// Reads the whole state from the service; SendMessage sends it.
        /// </summary>
        public void InitiateUpdateProtectionStatusUI(LoggingContext loggingContext)
        {
            // Nothing is sent here; SendMessage or FinalizeUpdateProtectionStatusUI publishes the
            // values read.
            _connectivityStatus = _protectionService.ConnectivityStatus;
            _vaultServerState = _protectionService.VaultServerState;
            FinalizeState();
        }

        /// <summary>
        /// Completes the state given so far with the service's and sends it.
        /// </summary>
        public void FinalizeUpdateProtectionStatusUI(LoggingContext loggingContext)
        {
            // FinalizeState must run first so the message carries fresh values; connectivity and
            // vault state are not reread and keep what was last set.
            FinalizeState();
            SendMessage(loggingContext);
        }

        public void SendMessage(LoggingContext loggingContext)
        {
            Send(loggingContext, new HomeUpdateStateMessage
            {
                ConnectivityStatus = _connectivityStatus,
                VaultServerState = _vaultServerState,
                ProtectionState = _localDeviceState,
                LastBackupTimeUtc = _lastCompleteBackupTimeUtc,
                FilesRemaining = _filesRemaining,
                DeviceLevelIssues = _deviceLevelIssues,
                Upload = _upload
            });
        }

        public void OnProtectionServiceConnectivityStatusChanged(LoggingContext loggingContext, MessageConnectivityStatus connectivityStatus, VaultServerState vaultServerState)
        {
            _connectivityStatus = connectivityStatus;
            _vaultServerState = vaultServerState;
            SendMessage(loggingContext);
        }

        public void OnVaultServerStateChanged(LoggingContext loggingContext, VaultServerState vaultServerState)
        {
            _vaultServerState = vaultServerState;
            SendMessage(loggingContext);
        }

        public void OnLocalDeviceStateChanged(LoggingContext loggingContext, LocalDeviceState localDeviceState)
        {
            _localDeviceState = localDeviceState;
            SendMessage(loggingContext);
        }

        public void OnDeviceLevelIssuesChanged(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues)
        {
            _deviceLevelIssues = deviceLevelIssues;
            SendMessage(loggingContext);
        }

        public void OnLastCompleteBackupTimeChanged(LoggingContext loggingContext)
        {
            // This handler and the two below take no value and read the current figure from the
            // service when the event arrives.
            _lastCompleteBackupTimeUtc = _protectionService.LastCompleteBackupTimeUtc;
            SendMessage(loggingContext);
        }

        public void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext)
        {
            _filesRemaining = _protectionService.NumberOfFilesRequiringProcessing;
            SendMessage(loggingContext);
        }

        public void OnUploadProcessingInformationChanged(LoggingContext loggingContext)
        {
            _upload = _protectionService.TransferProcessingInformation;
            SendMessage(loggingContext);
        }

        private void FinalizeState()
        {
            // Rereads everything except connectivity and vault state, and does not send.
            _localDeviceState = _protectionService.LocalDeviceState;
            _lastCompleteBackupTimeUtc = _protectionService.LastCompleteBackupTimeUtc;
            _filesRemaining = _protectionService.NumberOfFilesRequiringProcessing;
            _deviceLevelIssues = _protectionService.DeviceLevelIssues;
            _upload = _protectionService.TransferProcessingInformation;
        }
    }
}
