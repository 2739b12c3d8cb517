namespace ui.brain.Messages
{
    /// <summary>
    /// SET_SAVING_SETTINGS_RESULT: Whether the user settings were saved.
    /// </summary>
    public class SetSavingSettingsResultMessage : BaseBrainUIMessage
    {
        public SetSavingSettingsResultMessage() : base(MessageType.SET_SAVING_SETTINGS_RESULT)
        {
        }

        public bool Success { get; set; }
    }
}
