namespace ui.brain.Messages
{
    /// <summary>
    /// SET_ACTIVATE_RESULT: The outcome of activating the device; Error is a text key.
    /// </summary>
    public class SetActivateResultMessage : BaseBrainUIMessage
    {
        public SetActivateResultMessage() : base(MessageType.SET_ACTIVATE_RESULT)
        {
        }

        public ActivateResult ActivateResult { get; set; }
        public bool IsReactivation { get; set; }
        public string Error { get; set; }
    }
}
