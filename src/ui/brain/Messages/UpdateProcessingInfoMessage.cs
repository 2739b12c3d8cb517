using Dalvabex.API;
using Dalvabex.Client.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_PROCESSING_INFO: The file being backed up, the files left and the upload.
    /// </summary>
    public class UpdateProcessingInfoMessage : BaseBrainUIMessage
    {
        public UpdateProcessingInfoMessage() : base(MessageType.UPDATE_PROCESSING_INFO)
        {
        }

        public ProcessingState State { get; set; }
        public int FilesRemaining { get; set; }
        public FileProcessingInformation CurrentFile { get; set; }
        public TransferProcessingInformation Upload { get; set; }
    }
}
