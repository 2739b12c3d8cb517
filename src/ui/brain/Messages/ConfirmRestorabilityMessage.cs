namespace ui.brain.Messages
{
    /// <summary>
    /// CONFIRM_RESTORABILITY: Whether files can be restored now.
    /// </summary>
    public class ConfirmRestorabilityMessage : BaseBrainUIMessage
    {
        public ConfirmRestorabilityMessage() : base(MessageType.CONFIRM_RESTORABILITY)
        {
        }

        public RestorabilityConfirmationType Result { get; set; }
    }
}
