namespace ui.brain.Messages
{
    /// <summary>
    /// SET_SELECT_RESTORE_FOLDER_RESULT: The folder chosen to restore into, or why there is none.
    /// </summary>
    public class SetSelectRestoreFolderResultMessage : BaseBrainUIMessage
    {
        public SetSelectRestoreFolderResultMessage() : base(MessageType.SET_SELECT_RESTORE_FOLDER_RESULT)
        {
        }

        public SelectRestoreFolderResultType Result { get; set; }
        public string Folder { get; set; }
    }
}
