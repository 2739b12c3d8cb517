namespace ui.brain.Messages
{
    /// <summary>
    /// SET_ACTIVATION_INFO_RESULT: The next step of activation, or the text key of its error.
    /// </summary>
    public class SetActivationInfoResultMessage : BaseBrainUIMessage
    {
        public SetActivationInfoResultMessage() : base(MessageType.SET_ACTIVATION_INFO_RESULT)
        {
        }

        public ActivationInfoResultType ResultType { get; set; }
        public string ActivationInfoError { get; set; }
    }
}
