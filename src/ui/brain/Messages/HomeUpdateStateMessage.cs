/*
 * Carries one snapshot of the home page state; through the shared serializer its enums reach the
 * page as names and LastBackupTimeUtc as a JSON date string.
 */
using System;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Common.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// HOME_UPDATE_STATE: The connection, vault and protection state of the home page.
    /// </summary>
    public class HomeUpdateStateMessage : BaseBrainUIMessage
    {
        public HomeUpdateStateMessage() : base(MessageType.HOME_UPDATE_STATE)
        {
        }

        public MessageConnectivityStatus ConnectivityStatus { get; set; }
        public VaultServerState VaultServerState { get; set; }
        public LocalDeviceState ProtectionState { get; set; }
        public DateTime LastBackupTimeUtc { get; set; }
        public int FilesRemaining { get; set; }
        public DeviceLevelIssues DeviceLevelIssues { get; set; }
        public TransferProcessingInformation Upload { get; set; }
    }
}
