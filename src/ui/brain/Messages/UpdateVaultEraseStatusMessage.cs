using System.Collections.Generic;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_VAULT_ERASE_STATUS: The progress of a vault erase, with the files of its job.
    /// </summary>
    public class UpdateVaultEraseStatusMessage : BaseBrainUIMessage
    {
        public UpdateVaultEraseStatusMessage() : base(MessageType.UPDATE_VAULT_ERASE_STATUS)
        {
        }

        public ProcessingState State { get; set; }
        public VaultEraseProcessingInformation Information { get; set; }
        public List<FileProcessingInformation> Files { get; set; }
    }
}
