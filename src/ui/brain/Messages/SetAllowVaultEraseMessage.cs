namespace ui.brain.Messages
{
    /// <summary>
    /// SET_ALLOW_VAULT_ERASE: Whether the user settings allow a vault erase.
    /// </summary>
    public class SetAllowVaultEraseMessage : BaseBrainUIMessage
    {
        public SetAllowVaultEraseMessage() : base(MessageType.SET_ALLOW_VAULT_ERASE)
        {
        }

        public bool AllowVaultErase { get; set; }
    }
}
