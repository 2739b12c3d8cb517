namespace ui.brain.Messages
{
    /// <summary>
    /// SET_SAVE_PROXY_SETTINGS_RESULT: The outcome of saving the user proxy.
    /// </summary>
    public class SetSaveProxySettingsResultMessage : BaseBrainUIMessage
    {
        public SetSaveProxySettingsResultMessage() : base(MessageType.SET_SAVE_PROXY_SETTINGS_RESULT)
        {
        }

        public SaveProxyResult Result { get; set; }
    }
}
