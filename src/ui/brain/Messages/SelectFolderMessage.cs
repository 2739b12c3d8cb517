namespace ui.brain.Messages
{
    /// <summary>
    /// SELECT_FOLDER: A folder chosen for the protect set that the rules would back up.
    /// </summary>
    public class SelectFolderMessage : BaseBrainUIMessage
    {
        public SelectFolderMessage(string folder) : base(MessageType.SELECT_FOLDER)
        {
            Folder = folder;
        }

        public string Folder { get; set; }
    }
}
