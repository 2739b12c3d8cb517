namespace ui.brain.Messages
{
    /// <summary>
    /// SELECT_FOLDER_ERROR: Why a chosen folder can't join the protect set; Error is a text key.
    /// </summary>
    public class SelectFolderMessageError : BaseBrainUIMessage
    {
        public SelectFolderMessageError(string error, string folder) : base(MessageType.SELECT_FOLDER_ERROR)
        {
            Error = error;
            Folder = folder;
        }

        public string Error { get; set; }
        public string Folder { get; set; }
    }
}
