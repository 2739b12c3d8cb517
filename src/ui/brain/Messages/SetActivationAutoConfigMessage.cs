namespace ui.brain.Messages
{
    /// <summary>
    /// SET_ACTIVATION_AUTO_CONFIG: What the activation settings already give.
    /// </summary>
    public class SetActivationAutoConfigMessage : BaseBrainUIMessage
    {
        public SetActivationAutoConfigMessage() : base(MessageType.SET_ACTIVATION_AUTO_CONFIG)
        {
        }

        public string ActivationCode { get; set; }
        public bool UrlSetInAutoConfig { get; set; }
    }
}
