using System;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_START_VAULT_ERASE_RESULT: The outcome of asking for a vault erase; JobId is set once a job was submitted.
    /// </summary>
    public class SetStartVaultEraseResultMessage : BaseBrainUIMessage
    {
        public SetStartVaultEraseResultMessage() : base(MessageType.SET_START_VAULT_ERASE_RESULT)
        {
        }

        public StartVaultEraseResultType Result { get; set; }
        public Guid JobId { get; set; }
    }
}
