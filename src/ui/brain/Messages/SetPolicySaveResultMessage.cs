namespace ui.brain.Messages
{
    /// <summary>
    /// SET_POLICY_SAVE_RESULT: Whether the protect set was saved.
    /// </summary>
    public class SetPolicySaveResultMessage : BaseBrainUIMessage
    {
        public SetPolicySaveResultMessage() : base(MessageType.SET_POLICY_SAVE_RESULT)
        {
        }

        public bool Success { get; set; }
    }
}
