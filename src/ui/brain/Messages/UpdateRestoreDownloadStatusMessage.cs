/*
 * Carries the restore download's state and transfer figures to the page; both properties are plain
 * holders filled by the sender, and the class sets no defaults.
 */
using Dalvabex.Client.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_RESTORE_DOWNLOAD_STATUS: How far the restore's download is.
    /// </summary>
    public class UpdateRestoreDownloadStatusMessage : BaseBrainUIMessage
    {
        public UpdateRestoreDownloadStatusMessage() : base(MessageType.UPDATE_RESTORE_DOWNLOAD_STATUS)
        {
        }

        public RestoreDownloadState State { get; set; }
        public TransferProcessingInformation Download { get; set; }
    }
}
