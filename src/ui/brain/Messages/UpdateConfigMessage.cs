namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_CONFIG: Configuration the page adapts to.
    /// </summary>
    public class UpdateConfigMessage : BaseBrainUIMessage
    {
        public UpdateConfigMessage() : base(MessageType.UPDATE_CONFIG)
        {
        }

        public bool IsCentrallyManagedDevice { get; set; }
    }
}
